using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

class DalveLin {
    delegate bool WindowCallback(IntPtr window, IntPtr data);
    [DllImport("user32.dll")]
    static extern bool EnumThreadWindows(uint id, WindowCallback callback, IntPtr data);
    [DllImport("user32.dll")]
    static extern bool PostThreadMessage(uint id, uint message, IntPtr w, IntPtr l);
    [DllImport("user32.dll")]
    static extern IntPtr GetThreadDesktop(uint id);
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern bool GetUserObjectInformation(IntPtr handle, int index,
      StringBuilder value, int length, out int needed);
    /// <summary>
    /// Index 2 asks for the object's name. The 512-byte length matches 256 UTF-16 characters. A
    /// failure returns an empty string, which Main treats as exit code 20.
    /// </summary>
    static string Desktop(uint thread) {
      var value = new StringBuilder(256);
      int needed;
      if (!GetUserObjectInformation(GetThreadDesktop(thread), 2,
          value, 512, out needed)) {
        return "";
      }
      return value.ToString();
    }
    /// <summary>
    /// Any exception, such as being denied access to another process's main module, counts as no
    /// match.
    /// </summary>
    static bool Own(Process process, string desktop, int session) {
      try {
        if (process.Id == Process.GetCurrentProcess().Id ||
            process.SessionId != session) return false;
        if (process.ProcessName != "数智邦远程协作" &&
            process.ProcessName != "eltevex_remote") return false;
        string product = process.MainModule.FileVersionInfo.ProductName;
        if (product != "数智邦远程协作") return false;
        foreach (ProcessThread thread in process.Threads) {
          // A single thread on the same desktop is enough for a match.
          if (Desktop((uint)thread.Id) == desktop) return true;
        }
      } catch {}
      return false;
    }
    static int Main(string[] args) {
      try {
      string desktop = Desktop(GetCurrentThreadId());
      if (desktop.Length == 0) return 20;
      int session = Process.GetCurrentProcess().SessionId;
      bool locate = args.Length == 2 && args[0] == "/locate";
      foreach (var candidate in Process.GetProcesses()) {
        using (candidate) {
          if (!Own(candidate, desktop, session)) continue;
          if (locate) {
            // The text is UTF-16 little-endian with a byte order mark. If nothing matches, no file
            // is written, yet the program still returns 0.
            File.WriteAllText(args[1], "[install]\r\npath=" +
              Path.GetDirectoryName(candidate.MainModule.FileName) + "\r\n",
              new UnicodeEncoding(false, true));
            return 0;
          }
          // InvalidOperationException, which is raised when the process has already exited, is
          // ignored.
          try {
            foreach (ProcessThread thread in candidate.Threads) {
              bool hasWindow = false;
              // The callback returns false so enumeration stops at the first window. 0x12 is
              // WM_QUIT, posted only to threads that own windows.
              EnumThreadWindows((uint)thread.Id, delegate(IntPtr window,
                  IntPtr data) { hasWindow = true; return false; },
                  IntPtr.Zero);
              if (hasWindow) {
                PostThreadMessage((uint)thread.Id, 0x12, IntPtr.Zero,
                    IntPtr.Zero);
              }
            }
            if (!candidate.WaitForExit(3000)) {
              candidate.Kill();
              if (!candidate.WaitForExit(3000)) return 21;
            }
          } catch(InvalidOperationException) {}
        }
      }
      if (locate) return 0;
      // Kills matches that outlived the first pass or started during it.
      foreach (var candidate in Process.GetProcesses()) {
        using (candidate) {
          if (!Own(candidate, desktop, session)) continue;
          try {
            candidate.Kill();
            if (!candidate.WaitForExit(3000)) return 21;
          } catch(InvalidOperationException) {}
        }
      }
      return 0;
      } catch { return 22; }
    }
}
