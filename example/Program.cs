/*
 * Builds either a dialing Modem or a TCP SerialPortIP from three command-line arguments, opens it,
 * sends one ASCII line and prints the one reply it reads. Exit code 2 means bad usage, 1 a failed
 * open and 0 success.
 */
using System;
using System.Text;

namespace Garvevex.SerialComm.Example {
  /// <summary>
  /// Dials a modem, or opens a TCP/IP connection as a serial port, writes a line and prints what
  /// comes back.
  /// </summary>
  static class Program {
    static int Main(string[] args) {
      SerialPort port;

      if (args.Length == 3 && args[0] == "modem") {
        Modem modem = new Modem();
        modem.PortName = args[1];
        modem.PhoneNumber = args[2];
        port = modem;
      } else if (args.Length == 3 && args[0] == "tcp") {
        SerialPortIP ip = new SerialPortIP();
        ip.IPAddress = args[1];
        ip.IPPort = int.Parse(args[2]);
        port = ip;
      } else {
        Console.Error.WriteLine("usage: Example.exe modem <serial port> <phone number>");
        Console.Error.WriteLine("       Example.exe tcp <host> <port>");
        return 2;
      }

      try {
        port.Open();
      } catch (Exception e) when (e is ModemException || e is SerialPortException) {
        Console.Error.WriteLine("Open failed: " + e.Message);
        return 1;
      }

      if (port is Modem) {
        Console.WriteLine("Connected at " + ((Modem) port).ConnectRate + " bps");
      }
      port.Write(Encoding.ASCII.GetBytes("Hello from Garvevex.SerialComm\r\n"));

      byte[] buffer = new byte[256];
      // A single Read call: only the first nread bytes of the 256-byte buffer are decoded, and
      // TrimEnd drops the trailing line ending.
      int nread = port.Read(buffer);
      Console.WriteLine("Received: " + Encoding.ASCII.GetString(buffer, 0, nread).TrimEnd());

      port.Close();
      return 0;
    }
  }
}
