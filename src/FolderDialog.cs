/*
 * Shows the shell's folder picker through its COM interfaces and returns the chosen folder's file
 * system path. Ask creates the dialog, adds folder mode to its default options, opens it at a
 * starting folder when one exists, shows it modally over the owner and reads the result back as a
 * path. The dialog object is released whether Ask returns a path, returns null or throws.
 */
using System;
using System.Runtime.InteropServices;

namespace LanteMex {
  // The Vista folder picker on its own, without the rest of a file dialog: there
  // is no file in it to choose.
  internal static partial class FolderDialog {
    /// <summary>
    /// Methods are called by position in the native table, so each one is declared in exactly this
    /// order, used or not; dropping or reordering one would call the wrong slot. Only Show keeps
    /// its HRESULT, and the others throw when it signals failure.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog {
      [PreserveSig] int Show(IntPtr parent);
      void SetFileTypes(uint count, IntPtr filters);
      void SetFileTypeIndex(uint index);
      void GetFileTypeIndex(out uint index);
      void Advise(IntPtr events, out uint cookie);
      void Unadvise(uint cookie);
      void SetOptions(uint options);
      void GetOptions(out uint options);
      void SetDefaultFolder(IShellItem item);
      void SetFolder(IShellItem item);
      void GetFolder(out IShellItem item);
      void GetCurrentSelection(out IShellItem item);
      void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
      void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
      void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
      void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
      void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
      void GetResult(out IShellItem item);
      void AddPlace(IShellItem item, int where);
      void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
      void Close(int hr);
      void SetClientGuid(ref Guid guid);
      void ClearClientData();
      void SetFilter(IntPtr filter);
    }
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
      void BindToHandler(IntPtr bc, ref Guid handler, ref Guid riid, out IntPtr result);
      void GetParent(out IShellItem parent);
      void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
      void GetAttributes(uint mask, out uint attributes);
      void Compare(IShellItem other, uint hint, out int order);
    }
    /// <summary>
    /// A failure HRESULT becomes an exception here, which Ask catches so that a starting folder the
    /// shell cannot parse is simply ignored.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
      [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr bc,
      ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    private const uint FOS_NOCHANGEDIR = 0x8;
    private const uint FOS_PICKFOLDERS = 0x20;
    private const uint FOS_FORCEFILESYSTEM = 0x40;
    private const uint FOS_PATHMUSTEXIST = 0x800;
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    // The folder picked, or null if the box was closed.
    public static string Ask(IntPtr owner, string title, string start) {
      var dlg = (IFileDialog)new FileOpenDialogCoClass();
      try {
        // The existing options are read first and the new flags ORed in, so the dialog's defaults
        // are kept; FORCEFILESYSTEM together with SIGDN_FILESYSPATH makes the result a real path
        // rather than a virtual shell location.
        uint o; dlg.GetOptions(out o);
        dlg.SetOptions(o | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST | FOS_NOCHANGEDIR);
        if (!string.IsNullOrEmpty(title)) dlg.SetTitle(title);
        if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start)) {
          try {
            Guid riid = typeof(IShellItem).GUID;
            IShellItem item; SHCreateItemFromParsingName(start, IntPtr.Zero, ref riid, out item);
            dlg.SetFolder(item);
          } catch (Exception) { }
        }
        // Any nonzero HRESULT, cancel included, gives null, and GetResult is only reached after a
        // successful Show.
        if (dlg.Show(owner) != 0) return null;
        IShellItem result; dlg.GetResult(out result);
        string path; result.GetDisplayName(SIGDN_FILESYSPATH, out path);
        return path;
      } finally { Marshal.ReleaseComObject(dlg); }
    }
  }
}
