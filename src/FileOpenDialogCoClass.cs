using System.Runtime.InteropServices;

namespace LanteMex {
  internal static partial class FolderDialog {
    // The Windows shell's File Open Dialog, which Ask opens as a folder picker.
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogCoClass { }
  }
}
