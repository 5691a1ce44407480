using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LanteMex {
  internal static class Embedded {
    // Libraries are packed into this executable as lib/<name>.dll resources. If
    // the runtime asks for one, it is loaded from here.
    private static readonly Dictionary<string, Assembly> Loaded =
      new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called on every failed assembly lookup. Only the simple name is matched, so a request for
    /// any version or culture of a packed library gets the same copy.
    /// </summary>
    public static Assembly Resolve(object sender, ResolveEventArgs args) {
      string name = new AssemblyName(args.Name).Name;
      // Each Assembly.Load(bytes) creates a new, separate assembly. The lock and cache make each
      // library load once even when lookups race.
      lock (Loaded) {
        Assembly cached;
        if (Loaded.TryGetValue(name, out cached)) return cached;
        byte[] bytes = Bytes("lib/" + name + ".dll");
        // Null tells the runtime this library is not packed here, so the normal load failure
        // follows.
        if (bytes == null) return null;
        cached = Assembly.Load(bytes);
        Loaded[name] = cached;
        return cached;
      }
    }

    public static Stream Open(string name) {
      return typeof(Embedded).Assembly.GetManifestResourceStream(name);
    }

    public static byte[] Bytes(string name) {
      using (var input = Open(name)) {
        if (input == null) return null;
        using (var output = new MemoryStream()) {
          input.CopyTo(output);
          return output.ToArray();
        }
      }
    }

    // WebView2 loads web/... from disk. The native loader DLL stays beside
    // them because Windows requires a path.
    public static string Unpack() {
      string dir = Paths.RuntimeDir;
      foreach (string entry in typeof(Embedded).Assembly.GetManifestResourceNames()) {
        string rel;
        if (entry == "native/WebView2Loader.dll") rel = "WebView2Loader.dll";
        else if (entry.StartsWith("web/", StringComparison.Ordinal)) rel = entry;
        else continue;
        // Skips names that could point outside the runtime folder.
        if (rel.Contains("..") || rel.Contains(":")) continue;
        string target = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
        WriteIfChanged(target, Bytes(entry));
      }
      // This runs after unpacking so that the current folder, which is kept, already exists.
      RemoveOldBuilds(dir);
      return dir;
    }

    private static void WriteIfChanged(string path, byte[] bytes) {
      // Identical files are left untouched, so a relaunch rewrites nothing when contents match.
      if (File.Exists(path) && SameBytes(File.ReadAllBytes(path), bytes)) return;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // Writing to a temp file first means a half-written file never sits at the final path. The
      // old file is deleted because File.Move will not overwrite.
      string temp = path + ".tmp";
      File.WriteAllBytes(temp, bytes);
      if (File.Exists(path)) File.Delete(path);
      File.Move(temp, path);
    }

    private static bool SameBytes(byte[] a, byte[] b) {
      if (a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
      return true;
    }

    // Another window may still be using an older runtime folder. Leave those
    // locked directories alone; the next launch removes them after they close.
    private static void RemoveOldBuilds(string keep) {
      foreach (string dir in Directory.GetDirectories(Paths.RuntimeRoot)) {
        if (Paths.Same(dir, keep)) continue;
        try { Directory.Delete(dir, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
    }
  }
}
