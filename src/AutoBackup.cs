using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace LanteMex {
  // The automatic backups: the folder they go into, what may be written there
  // and the clean-up afterwards.
  internal static class AutoBackup {
    /// <summary>
    /// With twelve own backups in the folder, the two oldest go to the recycle bin. With ten or
    /// fewer, nothing does.
    /// </summary>
    public const int Keep = 10;

    // The backup saves under its own name with a timestamp on it, and nothing
    // may ever go into the folder under one it would clean away after.
    private static readonly Regex OwnName = new Regex(
      @"^lantemex-auto-backup-\d{4}-\d{2}-\d{2}-\d{6}\.json$");

    public static bool IsOwnName(string name) { return name != null && OwnName.IsMatch(name); }

    // Sealed only: the right kind and version, sealed with a master password and
    // with no device or finger wrap, and with encrypted data in it.
    public static bool IsSealedBackup(string text) {
      // 33554432 characters is 32 Mi. The parser's 64 Mi limit sits above it, so this length test
      // is what turns large text away.
      if (string.IsNullOrEmpty(text) || text.Length > 33554432) return false;
      try {
        var s = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        var d = s.Deserialize<Dictionary<string, object>>(text);
        if (d == null || !Is(d, "kind", "lantemex-backup") || !Is(d, "app", "lantemex")) return false;
        // v must be the JSON number 2. A string "2" fails the int test.
        object v; if (!d.TryGetValue("v", out v) || !(v is int) || (int)v != 2) return false;
        var wraps = Get(d, "wraps"); var data = Get(d, "data"); if (wraps == null || data == null) return false;
        if (Get(wraps, "password") == null) return false;
        if (wraps.ContainsKey("device") || wraps.ContainsKey("finger")) return false;
        return data.ContainsKey("ct") && data["ct"] is string && data.ContainsKey("iv") && data["iv"] is string;
      } catch (Exception) { return false; }
    }

    private static bool Is(Dictionary<string, object> d, string key, string want) {
      object v; return d.TryGetValue(key, out v) && v is string && (string)v == want;
    }
    private static Dictionary<string, object> Get(Dictionary<string, object> d, string key) {
      object v; if (!d.TryGetValue(key, out v)) return null; return v as Dictionary<string, object>;
    }

    // The chosen folder is remembered in a file in the data folder; only a
    // rooted path counts.
    public static string Folder(string dataDir) {
      try {
        string path = Path.Combine(dataDir, Paths.BackupFolderFileName);
        if (!File.Exists(path)) return null;
        string f = File.ReadAllText(path).Trim();
        // Blank or relative contents count as no folder chosen.
        return f.Length > 0 && Path.IsPathRooted(f) ? f : null;
      } catch (Exception) { return null; }
    }
    public static void Remember(string dataDir, string folder) {
      Directory.CreateDirectory(dataDir);
      File.WriteAllText(Path.Combine(dataDir, Paths.BackupFolderFileName), folder);
    }
    public static void Forget(string dataDir) {
      string path = Path.Combine(dataDir, Paths.BackupFolderFileName);
      if (File.Exists(path)) File.Delete(path);
    }

    // False when there is no folder to write to, or the name or text is not an
    // automatic backup. A failed clean-up does not fail the write.
    public static bool Write(string dataDir, string name, string text, Action<string, string> writeWhole) {
      string folder = Folder(dataDir);
      // Every check runs before writeWhole. A name KeepNewest would later clean away, or text that
      // is not a sealed backup, never reaches the folder.
      if (folder == null || !Directory.Exists(folder) || !IsOwnName(name) || !IsSealedBackup(text)) return false;
      writeWhole(Path.Combine(folder, name), text);
      // Clean-up runs after the write, so the new file is among those counted and kept.
      try { KeepNewest(folder); } catch (Exception) { }
      return true;
    }

    // The newest Keep backups are kept; the rest go into the recycle bin. Our own
    // names sort oldest to newest, so there is nothing to parse and nothing else in
    // the folder to catch, whatever is in it.
    public static void KeepNewest(string folder) {
      var ours = new List<string>();
      // The wildcard also matches names such as "lantemex-auto-backup-old.json". Each file is
      // checked against OwnName again, and only those that match are ever recycled.
      foreach (string path in Directory.GetFiles(folder, "lantemex-auto-backup-*.json"))
        if (IsOwnName(Path.GetFileName(path))) ours.Add(path);
      // The digit groups are fixed width, so ordinal order is oldest to newest.
      ours.Sort(StringComparer.Ordinal);
      for (int i = 0; i < ours.Count - Keep; i++) Recycle(ours[i]);
    }

    // Tests stand in for the recycle bin with a folder in the test root, so
    // what was "deleted" can be looked at afterwards.
    private static void Recycle(string path) {
      string test = Paths.TestRoot;
      if (test != null) {
        string bin = Path.Combine(test, "Recycle Bin");
        Directory.CreateDirectory(bin);
        // File.Move throws when the bin already holds that name. Write's catch around the clean-up
        // swallows it.
        File.Move(path, Path.Combine(bin, Path.GetFileName(path)));
        return;
      }
      var op = new Native.SHFILEOPSTRUCT();
      op.wFunc = Native.FO_DELETE;
      // pFrom is a list ended by two nulls: the one added here and the terminator the marshaller
      // appends.
      op.pFrom = Path.GetFullPath(path) + "\0";
      // ALLOWUNDO sends the file to the recycle bin instead of deleting it. The other flags keep
      // any prompt, progress or error dialog from showing.
      op.fFlags = (ushort)(Native.FOF_NOCONFIRMATION | Native.FOF_SILENT | Native.FOF_ALLOWUNDO | Native.FOF_NOERRORUI);
      Native.SHFileOperation(ref op);
    }
  }
}
