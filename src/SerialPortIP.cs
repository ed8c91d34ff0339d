/*
 * Presents a TCP connection through the SerialPort interface, so serial-line code can talk to a
 * networked device or a redirector. Open resolves the host, connects an IPv4 socket and, when
 * UseRedirector is set, logs in and requests a station. OpenFromClient instead adopts an accepted
 * socket. Read emulates the port read timeouts by polling the socket's Available count. Read and
 * Write answer socket errors by reconnecting. The modem line properties just report the open
 * state.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Garvevex.SerialComm {
  [Serializable]
  public class SerialPortIP : SerialPort {
    private string ipAddress;
    private int ipPort;
    private bool keepAlive;
    [NonSerialized]
    Socket sckt;
    [NonSerialized]
    bool interruptRead;
    protected bool useRedirector;
    [OptionalField(VersionAdded = 3)]
    protected string redirUserName = "";
    protected string redirPassword = "";
    protected string redirStationName = "";

    public string IPAddress {
      get {
        return ipAddress;
      }
      set {
        ipAddress = value;
      }
    }

    public int IPPort {
      get {
        return ipPort;
      }
      set {
        ipPort = value;
      }
    }

    /// <summary>
    /// Seconds view of ReadTotalTimeoutConstant, which is stored in milliseconds. The 15000 default
    /// reads as 15, setting 30 stores 30000, and 15500 reads as 15 because integer division drops
    /// the remainder.
    /// </summary>
    public int Timeout {
      get {
        return (int)DetailedSettings.ReadTotalTimeoutConstant / 1000;
      }
      set {
        DetailedSettings.ReadTotalTimeoutConstant = (uint)(value * 1000);
      }
    }

       
    /// <summary>
    /// A socket has no line signals. Break is always false and writes to these properties are
    /// ignored, while DTR, RTS, DSR and CTS mirror the open state.
    /// </summary>
    public override bool Break {
      get {
        return false;
      }
      set  {
      }
    }

    public override bool DTREnable {
      get {
        return isOpen;
      }

      set {
      }
    }

    public override bool RTSEnable {
      get {
        return IsOpen;
      }
      set {
      }
    }

    public override bool DSRState {
      get {
        return isOpen;
      }
    }

    public override bool CTSState {
      get {
        return isOpen;
      }
    }

    /// <summary>
    /// Applied to a live socket at once, with any error ignored. Open also applies the stored value
    /// to each new socket.
    /// </summary>
    public bool KeepAlive {
      get {
        return keepAlive;
      }

      set {
        keepAlive = value;
        if (IsOpen) {
          try {
            sckt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
          } catch (Exception) {
          }
        }
      }
    }

    public string RedirUserName {
      get {
        return redirUserName;
      }
      set {
        redirUserName = value;
      }
    }

    public string RedirPassword {
      get {
        return redirPassword;
      }
      set {
        redirPassword = value;
      }
    }

    public string RedirStationName {
      get {
        return redirStationName;
      }
      set {
        redirStationName = value;
      }
    }

    public bool UseRedirector {
      get {
        return useRedirector;
      }
      set {
        useRedirector = value;
      }
    }

    /// <summary>
    /// Each read probes the socket through IsConnected, so this turns false after the peer closes
    /// even while isOpen is still set. Most code here tests the isOpen field instead.
    /// </summary>
    public override bool IsOpen {
      get {
        return base.IsOpen && IsConnected;
      }
    }

    public bool IsConnected {
      get {
        // A socket that polls readable with nothing to read was closed by the peer. A zero-length
        // non-blocking send detects a dropped connection without sending any data where the
        // runtime passes it to the system (Mono does not). WSAEWOULDBLOCK (10035) still counts as
        // connected.
        byte[] b = new byte[0];
        try {
          if (sckt.Poll(0, SelectMode.SelectRead) && sckt.Available == 0) {
            return false;
          }
          sckt.Blocking = false;
          sckt.Send(b);
          sckt.Blocking = true;
        } catch (SocketException se) {
                
          return se.ErrorCode == (int) SocketError.WouldBlock;  // this is a blocking failure - the socket is still ok, though
        }
       
        return true;
      }
    }
      
    public SerialPortIP() {
      ipAddress = "192.168.1.1";
      ipPort = 0;
      PortName = "TCP/IP";
      keepAlive = false;
      portSettings = new IPPortSettings();
      interruptRead = false;
      redirUserName = "";
      redirPassword = "";
      redirStationName = "";
    }

    public SerialPortIP(string ipAddress, int ipPort, int Timeout, string RedirUserName, string RedirPassword) {
      this.ipAddress = ipAddress;
      this.ipPort = ipPort;
      // portSettings must be replaced before Timeout is set, because Timeout writes into
      // DetailedSettings.
      portSettings = new IPPortSettings();
      this.Timeout = Timeout;
      PortName = "TCP/IP";
      keepAlive = false;
      interruptRead = false;
      this.RedirUserName = RedirUserName;
      this.RedirPassword = RedirPassword;
      useRedirector = false;
      redirStationName = "";
    }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context) {
      interruptRead = false;
    }

    public override void Open() {
      // Any current connection is closed first, so calling Open again reconnects.
      Close();
      if (!isOpen) {
        if (UseRedirector) {
          // The APRegistry address and port overwrite the stored target, so IPAddress and IPPort
          // keep them afterwards.
          ipAddress = APRegistry.RedirectorAddress;
          ipPort = APRegistry.RedirectorPort;
        }
        try {
          IPAddress[] addresses = Dns.GetHostAddresses(ipAddress);
          Trace.WriteLine("Found the following IP addresses for host " + ipAddress);
          foreach (IPAddress addr in addresses) {
            Trace.WriteLine("   " + addr.ToString());
          }

          // Only one address is used: the first IPv4 one, as the socket is IPv4, else the first.
          // If resolution returns no address, indexing throws and the error is wrapped below.
          IPAddress oneAddr = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
          Trace.WriteLine("Using IPAddress " + oneAddr.ToString());

          IPEndPoint ep = new IPEndPoint(oneAddr, ipPort);
          Trace.WriteLine("Using IPEndPoint " + ep.ToString());
          sckt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
          sckt.Connect(ep);
          isOpen = true;
          sckt.NoDelay = true;
          sckt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
          sckt.LingerState.Enabled = true;
          sckt.LingerState.LingerTime = 60;

        } catch (Exception e) {
          // Every resolve or connect failure reaches callers as SerialPortException with the cause
          // kept as the inner exception, and the new socket is closed.
          if (sckt != null) {
            sckt.Close();
          }
          isOpen = false;
          throw new SerialPortException(e.Message, e);
        }

        if (isOpen) {
          Thread.Sleep(500);

          if (UseRedirector) {
            // send redirector commands
            int nread = 0;
            // Username, password and a Connect request for the station, each ended by a carriage
            // return.
            string redirect_command = RedirUserName + "\r" + RedirPassword + "\r" + "Connect " + RedirStationName + "\r";
            Write(Encoding.ASCII.GetBytes(redirect_command));

            byte[] buff = new byte[256];
            string rstr = "";
            int start_time = Environment.TickCount;
            // Loops until a reply contains Connected or failed, or Timeout seconds pass. Each Read
            // can itself wait up to ReadTotalTimeoutConstant, and rstr holds only the latest read,
            // so the keyword must arrive within a single read.
            while (Environment.TickCount - start_time < Timeout * 1000) {
              nread = Read(buff);
              rstr = Encoding.ASCII.GetString(buff, 0, nread);
              if (rstr.Contains("Connected") || rstr.Contains("failed")) {
                break;
              } else {
                Thread.Sleep(250);
              }
            }

            // Without Connected, the socket is closed and the reason thrown: "connect command
            // failed" when the reply said failed, "no response" otherwise.
            if (!rstr.Contains("Connected")) {
              Close();

              if (rstr.Contains("failed")) {
                rstr = "connect command failed";
              } else {
                rstr = "no response";
              }
              throw new SerialPortException(rstr);
            }
          }
        }
      } 
    }

    public override void Close() {
      if (isOpen) {
        try {
          // Shutting down the send side tells the peer no more data follows. An error there is
          // ignored so the socket is still closed.
          sckt.Shutdown(SocketShutdown.Send); 
        } catch (Exception) { }
        sckt.Close();
        isOpen = false;
      }
    }

    public void OpenFromClient(TcpClient client) {
      if (isOpen) {
        Close();
      }
      try {
        sckt = client.Client;
        isOpen = true;
      } catch (Exception e) {
        throw new SerialPortException(e.Message, e);
      }
    }

    /// <summary>
    /// Only clears the flag; the socket stays with the TcpClient and is not closed here.
    /// </summary>
    public void CloseFromClient(TcpClient client) {
      isOpen = false;
    }

    public override bool SetBaudRate(BaudRates baudRate) {
      Settings.BaudRate = baudRate;
      return true;
    }

    /// <summary>
    /// Store the timeouts; they are applied by the socket read loop.
    /// </summary>
    /// <returns>True if successful.</returns>
    public override bool SetCommTimeouts(uint ReadIntervalTimeout,
                    uint ReadTotalTimeoutConstant,
                    uint ReadTotalTimeoutMultiplier,
                    uint WriteTotalTimeoutConstant,
                    uint WriteTotalTimeoutMultiplier) {
      // Only stored. Read takes ReadTotalTimeoutConstant and ReadIntervalTimeout from
      // DetailedSettings on each call, and the other three values are not read in this class.
      DetailedSettings.ReadIntervalTimeout = ReadIntervalTimeout;
      DetailedSettings.ReadTotalTimeoutConstant = ReadTotalTimeoutConstant;
      DetailedSettings.ReadTotalTimeoutMultiplier = ReadTotalTimeoutMultiplier;
      DetailedSettings.WriteTotalTimeoutConstant = WriteTotalTimeoutConstant;
      DetailedSettings.WriteTotalTimeoutMultiplier = WriteTotalTimeoutMultiplier;
      return true;
    }

    /// <summary>
    /// read a single byte
    /// </summary>
    public override bool Read(out byte by) {
      by = 0;
      if (!isOpen) {
        return false;
      }

      byte[] temp = new byte[1];

      if (Read(temp) == 1) {
        by = temp[0];
        return true;
      }
      return false;
    }

    /// <summary>
    /// read into a byte array
    /// </summary>
    public override int Read(byte[] buffer) {
      if (!isOpen) {
        return 0;
      }
      // Cleared on entry, so an InterruptRead made before this call has no effect.
      interruptRead = false;

      int nread = 0;

      try {
        int timeStart = Environment.TickCount;

        // first check how many bytes are available from input buffer
        while (IsConnected && NumberBytesInputBuffer() <= 0 && Environment.TickCount - timeStart < DetailedSettings.ReadTotalTimeoutConstant) {
          if (interruptRead) {
            break;
          }
          Thread.Sleep(10);
        }

        if (KeyPressed()) {
          nread = sckt.Receive(buffer);

          int timeStart2 = Environment.TickCount;

          // Phase two keeps filling while there is room, the gap since the last chunk is under
          // ReadIntervalTimeout and the call is within ReadTotalTimeoutConstant. With 1000 and
          // 15000, chunks at 200 ms and 900 ms followed by silence end the call near 1900 ms.
          while ((nread < buffer.Length) &&
                  (Environment.TickCount - timeStart2 < DetailedSettings.ReadIntervalTimeout) &&
                  (Environment.TickCount - timeStart < DetailedSettings.ReadTotalTimeoutConstant)) {
            if (IsConnected == false)
              break;
            if (KeyPressed()) {
              nread += sckt.Receive(buffer, nread, buffer.Length - nread, SocketFlags.None);

              timeStart2 = Environment.TickCount;
            } else {
              if (interruptRead) {
                interruptRead = false;
                break;
              }
              Thread.Sleep(10);
            }
          }
        }
      } catch (Exception) {
        // Any error reconnects and returns the count read so far. If the reconnect fails, Open's
        // SerialPortException reaches the caller.
        Close();
        Open();
      }
      return nread;
    }

    /// <summary>
    /// Stop the current Read
    /// </summary>
    public override bool InterruptRead(bool interrupt) {
      interruptRead = interrupt;
      return true;
    }

    /// <summary>
    /// write a byte array
    /// </summary>
    public override bool Write(byte[] buffer) {
      if (!isOpen) {
        return false;
      }
      // Connected reflects the last socket operation. When it shows a drop, the link is reopened
      // before sending.
      if (!sckt.Connected) {
        Close();
        Open();
      }

      try {
        sckt.Send(buffer);
        return true;
      } catch (ArgumentNullException) {
      } catch (SocketException) {
      } catch (Exception) {
      } 
      // After a failed send, the link is reopened and false returned; the buffer is not sent
      // again.
      Close();
      Open();
      return false;
    }

    public override uint NumberBytesInputBuffer() {
      if (isOpen) {
        return (uint) sckt.Available;
      } else {
        return 0;
      }
    }

    /// <summary>
    /// public method keyPressed.  Tells whether a key is pressed (input buffer non-zero)
    /// </summary>
    /// <returns>True if successful.</returns>
    public override bool KeyPressed() {
      return NumberBytesInputBuffer() != 0;
    }

    /// <summary>
    /// public method flushInput.  Flushes the input buffer.
    /// </summary>
    public override void FlushInput() {
      // Reads exactly the bytes buffered now in one call. Since they are already present, Read
      // skips its wait and a full buffer ends it, so later bytes are kept.
      int n = (int) NumberBytesInputBuffer();
      if (n > 0) {
        byte[] b = new byte[n];
        Read(b);       
      }
    }

    /// <summary>
    /// public method flushOutput.  Flushes the output buffer.
    /// </summary>
    public override void FlushOutput() {
    }

    /// <summary>
    /// Opens the link, which also sends the station login when UseRedirector is set, then sends
    /// username, password and !List and reads one reply of up to 10000 bytes. The text after
    /// "Command: " is trimmed and split on commas, so "Command: A,B" yields A and B. On error the
    /// failure is traced, strs stays null and false is returned; the port is closed in every case.
    /// </summary>
    public bool RetrieveRedirectorStationList(ref string[] strs) {
      bool success = false;
      strs = null;
      try {
        Open();

        string redirect_command = RedirUserName + "\r" + RedirPassword + "\r!List\r";
        Write(Encoding.ASCII.GetBytes(redirect_command));

        byte[] buff = new byte[10000];
        int nread = Read(buff);

        string result = Encoding.ASCII.GetString(buff, 0, nread);

        int startpos = result.IndexOf("Command: ");
        if (startpos > -1) {
          // Replace keeps the length, so startpos still marks the prefix.
          result = result.Replace('\x03', ' ');

          result = result.Substring(startpos + 9);   // Trim "Command: "

          strs = result.Trim().Split(new char[] {','});
          success = true;
        }               
      } catch (Exception ex) {
        Trace.WriteLine("Error retrieving station list: ");
        Trace.Indent();
        Trace.WriteLine(ex.Message);
        Trace.Unindent();
      } finally {
        Close();
      }
      return success;
    }

  }
}
