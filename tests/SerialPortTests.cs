/*
 * Exercises SerialPort against a modem process started through StandIn, whose first output line is
 * the device path the port opens. Each test opens the port, works it inside try and closes it in
 * finally, so the port is released before the using block's Dispose kills the process. ReadAll and
 * IdleReadMilliseconds are shared helpers: one decodes whatever a single Read returns, and the
 * other times a Read that must come back empty, so read timeouts can be checked as elapsed-time
 * ranges. Stty asks the system which speed the device is actually set to.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

namespace Garvevex.SerialComm.Tests {
  public class SerialPortTests {
    internal static string ReadAll(SerialPort port) {
      byte[] buffer = new byte[256];
      // Read returns the count it filled, so only that many bytes of the 256-byte buffer are
      // decoded.
      return Encoding.ASCII.GetString(buffer, 0, port.Read(buffer));
    }

    /// <summary>
    /// Asserts that nothing arrives and returns how long the read waited, which is the effective
    /// read timeout.
    /// </summary>
    internal static long IdleReadMilliseconds(SerialPort port) {
      Stopwatch watch = Stopwatch.StartNew();
      Assert.Equal(0, port.Read(new byte[16]));
      return watch.ElapsedMilliseconds;
    }

    static string Stty(string path) {
      // stty -F names the device and prints its current speed; Trim drops the trailing newline
      // before callers compare it.
      ProcessStartInfo info = new ProcessStartInfo("stty", "-F " + path + " speed");
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      using (Process stty = Process.Start(info)) {
        string speed = stty.StandardOutput.ReadToEnd().Trim();
        // Output is read to the end before waiting, so the child cannot block on a full pipe.
        stty.WaitForExit();
        return speed;
      }
    }

    [Fact]
    public void WritesAndReadsWithinTheCommTimeouts() {
      using (StandIn modem = new StandIn("modem")) {
        SerialPort port = new SerialPort(modem.FirstLine, new HandshakeNone());
        port.Open();
        try {
          Assert.True(port.Write(Encoding.ASCII.GetBytes("AT\r")));
          Thread.Sleep(300);
          Assert.True(port.KeyPressed());
          // Nine bytes are the echoed "AT\r" (3) plus "\r\nOK\r\n" (6), matching the string read
          // next.
          Assert.Equal(9u, port.NumberBytesInputBuffer());
          Assert.Equal("AT\r\r\nOK\r\n", ReadAll(port));

          // The default timeouts end an idle read after a second.
          long idle = IdleReadMilliseconds(port);
          Assert.InRange(idle, 800, 3000);

          port.Write(Encoding.ASCII.GetBytes("XYZ\r"));
          Thread.Sleep(300);
          // The XYZ reply is discarded here, which is why KeyPressed then reports nothing waiting.
          port.FlushInput();
          Assert.False(port.KeyPressed());
          port.FlushOutput();
        } finally {
          port.Close();
        }
      }
    }

    [Fact]
    public void SettingsAndTimeoutsTakeEffectOnAnOpenPort() {
      using (StandIn modem = new StandIn("modem")) {
        SerialPort port = new SerialPort(modem.FirstLine, new BasicPortSettings());
        port.Open();
        try {
          Assert.True(port.SetBaudRate(BaudRates.CBR_19200));
          // SetBaudRate changes the open device itself, so stty sees the new speed.
          Assert.Equal("19200", Stty(modem.FirstLine));

          BasicPortSettings settings = new BasicPortSettings();
          settings.BaudRate = BaudRates.CBR_38400;
          // Assigning Settings keeps the port open and applies the new rate.
          port.Settings = settings;
          Assert.True(port.IsOpen);
          Assert.Equal("38400", Stty(modem.FirstLine));

          Assert.True(port.SetCommTimeouts(0, 200, 0, 0, 0));
          // With 200 passed as the second timeout value, an idle read must end between 100 and 700
          // ms.
          Assert.InRange(IdleReadMilliseconds(port), 100, 700);
          port.DetailedSettings.ReadTotalTimeoutConstant = 1500;
          // The edited constant is applied through UpdateCommTimeouts before the next read
          // measures it: 1500 ms, checked within 1300 to 3000.
          Assert.True(port.UpdateCommTimeouts());
          Assert.InRange(IdleReadMilliseconds(port), 1300, 3000);

          // DetailedSettings reopens the port with the new timeouts.
          HandshakeNone detailed = new HandshakeNone();
          detailed.ReadTotalTimeoutConstant = 300;
          port.DetailedSettings = detailed;
          Assert.True(port.IsOpen);
          Assert.InRange(IdleReadMilliseconds(port), 200, 900);

          port.Write(Encoding.ASCII.GetBytes("AT\r"));
          Thread.Sleep(300);
          // Only the ending is checked, since the echoed command comes before OK.
          Assert.EndsWith("OK\r\n", ReadAll(port));
        } finally {
          port.Close();
        }
      }
    }

    [Fact]
    public void LineSignalsFollowWhatTheDeviceAccepts() {
      using (StandIn modem = new StandIn("modem")) {
        SerialPort port = new SerialPort(modem.FirstLine, new HandshakeNone());
        // Break reads false before Open and again after Close.
        Assert.False(port.Break);
        port.Open();
        try {
          port.Break = true;
          Assert.True(port.Break);
          port.Break = false;
          Assert.False(port.Break);

          // A pty has no modem lines: DTR and RTS keep the state Open set, DSR and CTS read off.
          port.DTREnable = false;
          port.RTSEnable = false;
          Assert.True(port.DTREnable);
          Assert.True(port.RTSEnable);
          Assert.False(port.DSRState);
          Assert.False(port.CTSState);
        } finally {
          port.Close();
        }
        Assert.False(port.Break);
      }
    }

    [Fact]
    public void OpenReportsAPortInUseAndAMissingPort() {
      using (StandIn modem = new StandIn("modem")) {
        SerialPort first = new SerialPort(modem.FirstLine, new BasicPortSettings());
        first.Open();
        try {
          SerialPort second = new SerialPort(modem.FirstLine, new BasicPortSettings());
          // A second SerialPort on a path that is already open fails with a fixed message.
          SerialPortException inUse = Assert.Throws<SerialPortException>(() => second.Open());
          Assert.Equal("Port is in use.", inUse.Message);
        } finally {
          first.Close();
        }
      }

      SerialPort missing = new SerialPort("/dev/no-such-port", new BasicPortSettings());
      SerialPortException notFound = Assert.Throws<SerialPortException>(() => missing.Open());
      Assert.Equal("Failed opening port: ERROR_FILE_NOT_FOUND", notFound.Message);

      // /dev/null is not a directory, so this path fails with a different message from a plain
      // missing name.
      SerialPort underAFile = new SerialPort("/dev/null/ttyS0", new BasicPortSettings());
      SerialPortException pathNotFound = Assert.Throws<SerialPortException>(() => underAFile.Open());
      Assert.Equal("Failed opening port: error 3", pathNotFound.Message);
    }
  }
}
