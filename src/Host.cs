/*
 * Unpacks the embedded files, checks through the unpacked loader that the WebView2 runtime is
 * present, then runs the main window until it closes and returns 0. A failed unpack returns 1
 * after an error box, and a missing runtime returns 2 after pointing the user at its download
 * page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace LanteMex {
  internal static class Host {
    private const string RuntimeDownload = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    // This wrapper lets the main entry point install its assembly hook before
    // referencing WebView2, which is what the .NET Framework uses to load it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Run(SingleInstance instance) {
      string loaderFolder;
      try { loaderFolder = Embedded.Unpack(); }
      catch (Exception e) {
        Ui.Error("LanteMex could not prepare its files in " + Paths.RuntimeRoot + ".\n\n" + e.Message);
        return 1;
      }
      if (!RuntimeInstalled(loaderFolder)) {
        AskForRuntime();
        return 2;
      }
      using (var form = new MainForm(Path.Combine(loaderFolder, "web"), Paths.DataDir, instance)) {
        Application.Run(form);
      }
      return 0;
    }

    private static bool RuntimeInstalled(string loaderFolder) {
      // The loader path has to be set before any runtime query, because the loader DLL exists only
      // in the freshly unpacked folder.
      CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
      try {
        // An empty version string and a not-found exception both count as no runtime.
        return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
      } catch (WebView2RuntimeNotFoundException) {
        return false;
      }
    }

    private static void AskForRuntime() {
      Ui.Info("LanteMex needs the Microsoft Edge WebView2 Runtime, a free part of Windows from Microsoft.\n\nIts download page will open in your browser now. Install it, then open LanteMex again.");
      try {
        using (Process.Start(RuntimeDownload)) { }
      } catch (Exception) {
        // The page could not be opened, so the address is shown for the user to open by hand.
        Ui.Error("Please open this page yourself:\n" + RuntimeDownload);
      }
    }
  }
}
