using System;
using System.Diagnostics;
using System.IO;

namespace Garvevex.SerialComm.Tests {
  /// <summary>
  /// Runs a stand-in from stubs/ (copied beside the tests) and reads the first line it prints:
  /// the modem's port, or the redirector's TCP port.
  /// </summary>
  sealed class StandIn : IDisposable {
    public readonly Process Process;
    public readonly string FirstLine;

    public StandIn(string name, string arguments = "") {
      ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), arguments);
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      Process = Process.Start(info);
      FirstLine = Process.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Stops the stand-in and returns the rest of what it printed.
    /// </summary>
    public string Stop() {
      if (!Process.HasExited) {
        Process.Kill();
      }
      string rest = Process.StandardOutput.ReadToEnd();
      Process.WaitForExit();
      return rest;
    }

    public void Dispose() {
      Stop();
    }
  }
}
