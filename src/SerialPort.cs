using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;        

namespace Garvevex.SerialComm {
  /// <summary>
  /// Raised when a port cannot be opened or connected.
  /// </summary>
  public class SerialPortException : ApplicationException {

    public SerialPortException(string message)
      : base(message) {
    }

    public SerialPortException(string message, Exception inner)
      : base(message, inner) {
    }
  }

  /// <summary>
  /// Serial port accessed through the Win32 communications API.
  /// </summary>
  [Serializable]
  public class SerialPort {
    /// <summary>
    /// Port name (ex. COM1) .
    /// </summary>
    public string PortName {
      get {
        return portName;
      }
      set {
        portName = value;
      }
    }

    /// <summary>
    /// Getter/setter to manipulate the Break signal on the handle.
    /// If the port is not open or no Break signaling is able to be generated, setting this property does nothing.
    /// </summary>
    /// <value>True or False</value> 
    public virtual bool Break {
      // The getter reads false while closed, and also before the first Open, because brk is -1
      // until then.
      get {
        if (!isOpen) {
          return false;
        } else {
          return brk == 1;
        }
      }

      set {
        if (!isOpen) {
          return;
        }

        // brk is -1 until Open sets it to 0, so Break cannot be set on a port that has never been
        // opened.
        if (brk < 0) {
          return;
        } else if (hPort == (IntPtr) HANDLE_VALUE.INVALID) {
          return;
        } else {
          if (value) {
            // The cached state changes only when the driver accepts the escape, so the getter
            // reports the last successful change, not the line itself.
            if (CommAPI.EscapeCommFunction(hPort, CommEscapes.SETBREAK)) {
              brk = 1;
            }
          } else {
            if (CommAPI.EscapeCommFunction(hPort, CommEscapes.CLRBREAK)) {
              brk = 0;
            }
          }
        }
      }
    }

    /// <summary>
    /// Getter/setter to manipulate the DTR signal on the handle.
    /// If no DTR signaling is able to be generated, setting this property does nothing.
    /// </summary>
    /// <value>True or False</value> 
    public virtual bool DTREnable {
      // The getter returns the cached value, not the line state; it is false until Open has run
      // because dtr starts at -1.
      get {
        return dtr == 1;
      }

      set {
        // After Close, hPort is INVALID and the setter does nothing, but dtr keeps its last value.
        if (dtr < 0) {
          return;
        } else if (hPort == (IntPtr) HANDLE_VALUE.INVALID) {
          return;
        } else {
          if (value) {
            if (CommAPI.EscapeCommFunction(hPort, CommEscapes.SETDTR)) {
              dtr = 1;
            }
          } else {
            if (CommAPI.EscapeCommFunction(hPort, CommEscapes.CLRDTR)) {
              dtr = 0;
            }
          }
        }
      }
    }

    /// <summary>
    /// Getter/setter to manipulate the RTS signal on the handle.
    /// If no RTS signaling is able to be generated, setting this property does nothing.
    /// </summary>
    /// <value>True or False</value> 
    public virtual bool RTSEnable {
      get {
        return rts == 1;
      }

      set {
        if (rts < 0) {
          return;
        } else if (hPort == (IntPtr) HANDLE_VALUE.INVALID) {
          return;
        } else {
          if (value) {
            if (CommAPI.EscapeCommFunction(hPort, CommEscapes.SETRTS)) {
              rts = 1;
            }
          } else {
            if (CommAPI.EscapeCommFunction(hPort, CommEscapes.CLRRTS)) {
              rts = 0;
            }
          }
        }
      }
    }

    public virtual bool DSRState {
      get {
        // The lock keeps Close from releasing the handle during the query. If GetCommModemStatus
        // fails, portState stays 0 and the property reads false.
        lock (thisLock) {
          if (isOpen) {
            uint portState = 0;

            CommAPI.GetCommModemStatus(hPort, ref portState);
            if ((portState & 0x20) == 0)   // MS_DSR_ON
              return false;
            else
              return true;
          } else {
            return false;
          }
        }
      }
    }

    public virtual bool CTSState {
      get {
        lock (thisLock) {
          if (isOpen) {
            uint portState = 0;

            CommAPI.GetCommModemStatus(hPort, ref portState);
            if ((portState & 0x10) == 0)   // MS_CTS_ON
              return false;
            else
              return true;
          } else {
            return false;
          }
        }
      }
    }

    /// <summary>
    /// Returns a <see cref="Garvevex.SerialComm.DetailedPortSettings">DetailedPortSettings</see> that represents the
    /// handshake settings for this SerialPort.  If the port is open, and DetailedSettings are assigned, the port is closed,
    /// then opened on this method.
    /// </summary>
    /// <value>See <see cref="Garvevex.SerialComm.DetailedPortSettings">DetailedPortSettings</see></value>
    public virtual DetailedPortSettings DetailedSettings {
      get {
        return portSettings;
      }

      set {
        // Open returns early while the port is open, so Close and Open are needed to apply the new
        // DCB and timeouts.
        portSettings = value;

        // argh!  Need to close the port, then reopen it for the settings to take effect.  Crap.
        if (isOpen) {
          Close();
          Open();
        }
      }
    }

    /// <summary>
    /// Settings member. Quick getter/setter for settings that represent
    /// those used by the standard Windows Serial Utility.
    /// </summary>
    public virtual BasicPortSettings Settings {
      get {
        return portSettings.BasicSettings;
      }

      set {
        // This replaces BasicSettings inside the current DetailedPortSettings object; the other
        // handshake fields are kept.
        portSettings.BasicSettings = value;

        // argh!  Need to close the port, then reopen it for the settings to take effect.  Crap.
        if (isOpen) {
          Close();
          Open();
        }
      }
    }

    /// <summary>
    /// isOpen member. This property tells you whether we are open or not.
    /// </summary>
    public virtual bool IsOpen {
      get {
        return isOpen;
      }
    }


    /// <summary>
    /// public method open.  Opens the serial port.
    /// </summary>
    public virtual void Open() {
      // Open and Close share thisLock, and a second Open on an open port does nothing.
      lock (thisLock) {
        if (isOpen) {
          return;
        }

        // C# seems to chomp backslashes in strings, so intead of
        // requiring two backslashes, which makes it distinct from the Win32 API, I check for the bounds (screw).
        string tempPortName = portName;
        // Names longer than four characters get the device prefix and lose any colon. For example,
        // "COM12:" becomes "\\.\COM12", and "COM3" is passed unchanged.
        if (tempPortName.StartsWith("COM") && tempPortName.Length > 4) {
          tempPortName = @"\\.\" + tempPortName;
          tempPortName = tempPortName.Replace(":", "");  // for Win2K Arcade users.
        }

        hPort = CommAPI.CreateFile(tempPortName);

        if (hPort == (IntPtr) HANDLE_VALUE.INVALID) {
          int Win32Error = Marshal.GetLastWin32Error();
          // An access-denied error means another handle already holds the port.
          if (Win32Error == (int) APIErrors.ERROR_ACCESS_DENIED) {
            throw new SerialPortException("Port is in use.");
          } else {
            if (Enum.IsDefined(typeof(APIErrors), Win32Error)) {
              APIErrors error = (APIErrors) Win32Error;

              throw new SerialPortException("Failed opening port: " + error.ToString());
            } else {
              throw new SerialPortException("Failed opening port: error " + Win32Error);
            }
          }
        }
        isOpen = true;

        // rxBufferSize is used here and for the XON/XOFF limits below, so both follow the same
        // value.
        CommAPI.SetupComm(hPort, rxBufferSize, txBufferSize);

        // setup the initialized device control block
        dcb.BaudRate = (uint) portSettings.BasicSettings.BaudRate;
        dcb.ByteSize = portSettings.BasicSettings.ByteSize;
        dcb.EofChar = (sbyte) portSettings.EOFChar;
        dcb.ErrorChar = (sbyte) portSettings.ErrorChar;
        dcb.EvtChar = (sbyte) portSettings.EVTChar;
        dcb.fAbortOnError = portSettings.AbortOnError;
        dcb.fBinary = true;   // non-binary transfers not supported
        dcb.fDsrSensitivity = portSettings.DSRSensitive;
        dcb.fDtrControl = (DCB.DtrControlFlags) portSettings.DTRControl;
        dcb.fErrorChar = portSettings.ReplaceErrorChar;
        dcb.fInX = portSettings.InX;
        dcb.fNull = portSettings.DiscardNulls;
        dcb.fOutX = portSettings.OutX;
        dcb.fOutxCtsFlow = portSettings.OutCTS;
        dcb.fOutxDsrFlow = portSettings.OutDSR;
        // Parity checking is enabled for every parity except None.
        dcb.fParity = portSettings.BasicSettings.Parity == Parity.None ? false : true;
        dcb.fRtsControl = (DCB.RtsControlFlags) portSettings.RTSControl;
        dcb.fTXContinueOnXoff = portSettings.TxContinueOnXOff;
        dcb.Parity = (byte) portSettings.BasicSettings.Parity;
        dcb.StopBits = (byte) portSettings.BasicSettings.StopBits;
        dcb.XoffChar = (sbyte) portSettings.XoffChar;
        dcb.XonChar = (sbyte) portSettings.XonChar;
        // Both limits are a tenth of the receive buffer; with the default 32768 they are 3276. The
        // ushort cast wraps when rxBufferSize is 655360 or more.
        dcb.XonLim = dcb.XoffLim = (ushort) (rxBufferSize / 10);

        // set the state for the device
        CommAPI.SetCommState(hPort, dcb);

        // rts, dtr and brk leave -1 here, which enables their setters. dtr and rts read 1 only in
        // Enable mode; handshake or other modes record 0.
        brk = 0;
        dtr = dcb.fDtrControl == DCB.DtrControlFlags.Enable ? 1 : 0;
        rts = dcb.fRtsControl == DCB.RtsControlFlags.Enable ? 1 : 0;

        // setup the timeouts for the device
        CommTimeouts cto = new CommTimeouts();

        // Timeouts come from DetailedSettings, so values stored by SetCommTimeouts while closed
        // take effect here.
        cto.ReadIntervalTimeout = DetailedSettings.ReadIntervalTimeout;
        cto.ReadTotalTimeoutConstant = DetailedSettings.ReadTotalTimeoutConstant;
        cto.ReadTotalTimeoutMultiplier = DetailedSettings.ReadTotalTimeoutMultiplier;
        cto.WriteTotalTimeoutConstant = DetailedSettings.WriteTotalTimeoutConstant;
        cto.WriteTotalTimeoutMultiplier = DetailedSettings.WriteTotalTimeoutMultiplier;
        CommAPI.SetCommTimeouts(hPort, cto);
        // Every Open blocks for at least 500 ms while holding the lock, including the reopen from
        // the settings setters.
        Thread.Sleep(500);
      }
    }


    /// <summary>
    /// public method close.  Closes the open serial port.
    /// </summary>
    public virtual void Close() {
      lock (thisLock) {
        if (isOpen) {
          CommAPI.CloseHandle(hPort);
          isOpen = false;
          // Resetting the handle makes the DTR, RTS and Break setters return early until the next
          // Open.
          hPort = (IntPtr) HANDLE_VALUE.INVALID;
        }
      }
    }


    /// <summary>
    /// public method setBaudRate.  Sets the baud rate for the port.
    /// </summary>
    /// <returns>True if successful.</returns>
    public virtual bool SetBaudRate(BaudRates baudRate) {
      // The rate is stored in settings, so a later Open uses it. While open, the whole cached DCB
      // is sent again.
      portSettings.BasicSettings.BaudRate = baudRate;
      dcb.BaudRate = (uint) baudRate;

      if (isOpen) {
        return CommAPI.SetCommState(hPort, dcb);
      } else {
        return true;
      }
    }


    /// <summary>
    /// Send arbitrary commands to the driver.
    /// </summary>
    /// <returns>True if successful.</returns>
    public virtual bool SetCommTimeouts(uint ReadIntervalTimeout,
                    uint ReadTotalTimeoutConstant,
                    uint ReadTotalTimeoutMultiplier,
                    uint WriteTotalTimeoutConstant,
                    uint WriteTotalTimeoutMultiplier) {
      // The values are stored first, so they survive Close and Open. While closed, the method
      // returns true and the values are applied by the next Open.
      DetailedSettings.ReadIntervalTimeout = ReadIntervalTimeout;
      DetailedSettings.ReadTotalTimeoutConstant = ReadTotalTimeoutConstant;
      DetailedSettings.ReadTotalTimeoutMultiplier = ReadTotalTimeoutMultiplier;
      DetailedSettings.WriteTotalTimeoutConstant = WriteTotalTimeoutConstant;
      DetailedSettings.WriteTotalTimeoutMultiplier = WriteTotalTimeoutMultiplier;

      if (isOpen) {
        CommTimeouts cto = new CommTimeouts();

        cto.ReadIntervalTimeout = DetailedSettings.ReadIntervalTimeout;
        cto.ReadTotalTimeoutConstant = DetailedSettings.ReadTotalTimeoutConstant;
        cto.ReadTotalTimeoutMultiplier = DetailedSettings.ReadTotalTimeoutMultiplier;
        cto.WriteTotalTimeoutConstant = DetailedSettings.WriteTotalTimeoutConstant;
        cto.WriteTotalTimeoutMultiplier = DetailedSettings.WriteTotalTimeoutMultiplier;
        return CommAPI.SetCommTimeouts(hPort, cto);
      } else {
        return true;
      }
    }

    /// <summary>
    /// Set the CommTimeouts of the open port.
    /// </summary>
    /// <returns>True if successful.</returns>
    public virtual bool UpdateCommTimeouts() {
      // This applies the current DetailedSettings again, for callers that changed the timeout
      // fields directly.
      if (isOpen) {
        CommTimeouts cto = new CommTimeouts();

        cto.ReadIntervalTimeout = DetailedSettings.ReadIntervalTimeout;
        cto.ReadTotalTimeoutConstant = DetailedSettings.ReadTotalTimeoutConstant;
        cto.ReadTotalTimeoutMultiplier = DetailedSettings.ReadTotalTimeoutMultiplier;
        cto.WriteTotalTimeoutConstant = DetailedSettings.WriteTotalTimeoutConstant;
        cto.WriteTotalTimeoutMultiplier = DetailedSettings.WriteTotalTimeoutMultiplier;
        return CommAPI.SetCommTimeouts(hPort, cto);
      } else {
        return true;
      }
    }

    /// <summary>
    /// read a single byte
    /// </summary>
    public virtual bool Read(out byte by) {
      by = 0;
      // Returns false, with by left at 0, when the port is closed or no byte arrives before the
      // comm timeouts expire.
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
    public virtual int Read(byte[] buffer) {
      if (!isOpen) {
        return 0;
      }

      int nread = 0;
      // With a null overlapped pointer this is a blocking read that ends when the comm timeouts
      // expire. It may return fewer bytes than buffer.Length, and a failed call also returns 0.
      if (CommAPI.ReadFile(hPort, buffer, buffer.Length, ref nread, IntPtr.Zero)) {
        return nread;
      } else {
        return 0;
      }
    }

    /// <summary>
    /// Stop the current reading procedure - not implemented for serial port
    /// </summary>
    public virtual bool InterruptRead(bool interrupt) {
      // A serial read ends only through the comm timeouts, so this always reports false.
      return false;
    }

    /// <summary>
    /// write a single byte
    /// </summary>
    public virtual bool Write(byte by) {
      if (!isOpen) {
        return false;
      }

      byte[] temp = new byte[1];
      temp[0] = by;

      return Write(temp);
    }

    /// <summary>
    /// write a byte array
    /// </summary>
    public virtual bool Write(byte[] buffer) {
      if (!isOpen) {
        return false;
      }

      int written = 0;
      if (CommAPI.WriteFile(hPort, buffer, buffer.Length, ref written, IntPtr.Zero)) {
        // A partial write (the write timeout expired) counts as failure; the rest is not resent.
        if (written == buffer.Length) {
          return true;
        }
      }

      return false;
    }


    /// <summary>
    /// public method NumberBytesInputBuffer.  Returns the number of bytes waiting in the input buffer.
    /// </summary>
    /// <returns>Number of bytes in the input buffer, 0 on failure.</returns>
    public virtual uint NumberBytesInputBuffer() {
      if (isOpen) {
        CommErrorFlags ce = 0;
        CommStat       cs = new CommStat();

        // ClearCommError also clears the device error flags; cbInQue is the count of received
        // bytes not yet read.
        if (CommAPI.ClearCommError(hPort, ref ce, cs)) {
          return cs.cbInQue;
        } else {
          return 0;
        }
      } else {
        return 0;
      }
    }

    /// <summary>
    /// public method keyPressed.  Tells whether a key is pressed (input buffer non-zero)
    /// </summary>
    /// <returns>True if successful.</returns>
    public virtual bool KeyPressed() {
      // This is true when at least one byte is waiting. It is false when the port is closed or the
      // status query fails.
      return NumberBytesInputBuffer() != 0;
    }

    /// <summary>
    /// public method flushInput.  Flushes the input buffer.
    /// </summary>
    public virtual void FlushInput() {
      byte temp = 0;

      // This drains one byte per ReadFile call, including bytes that arrive while the loop runs.
      while (KeyPressed()) {
        Read(out temp);
      }
    }

    /// <summary>
    /// public method flushOutput.  Flushes the output buffer.
    /// </summary>
    public virtual void FlushOutput() {
      if (isOpen) {
        // FlushFileBuffers waits until buffered output is sent; it does not discard it.
        CommAPI.FlushFileBuffers(hPort);
      }
    }

    /// <summary>
    /// Instantiates a new instance of the <see cref="Garvevex.SerialComm.SerialPort">SerialPort</see> class using the
    /// default port "COM1" and default settings.
    /// </summary>
    public SerialPort() {
      Init();
    }

    /// <summary>
    /// Instantiates a new instance of the <see cref="Garvevex.SerialComm.SerialPort">SerialPort</see> class given in named port
    /// and InitialSettings.
    /// </summary>
    public SerialPort(string PortName, BasicPortSettings InitialSettings) {
      // Init runs first so the assignments below override its defaults.
      Init();
      portName = PortName;
      portSettings.BasicSettings = InitialSettings;
    }

    /// <summary>
    /// Instantiates a new instance of the <see cref="Garvevex.SerialComm.SerialPort">SerialPort</see> class given in named port
    /// and InitialSettings.
    /// </summary>
    public SerialPort(string PortName, DetailedPortSettings InitialSettings) {
      Init();
      portName = PortName;
      portSettings = InitialSettings;
    }

    public SerialPort(string PortName, int RxBufferSize, int TxBufferSize) {
      Init();
      portName = PortName;
      // Buffer sizes take effect only at the next Open, through SetupComm and the XON/XOFF limits.
      rxBufferSize = RxBufferSize;
      txBufferSize = TxBufferSize;
    }

    public SerialPort(string PortName, BasicPortSettings InitialSettings, int RxBufferSize, int TxBufferSize) {
      Init();
      portName = PortName;
      portSettings.BasicSettings = InitialSettings;
      rxBufferSize = RxBufferSize;
      txBufferSize = TxBufferSize;
    }

    public SerialPort(string PortName, DetailedPortSettings InitialSettings, int RxBufferSize, int TxBufferSize) {
      Init();
      portName = PortName;
      portSettings = InitialSettings;
      rxBufferSize = RxBufferSize;
      txBufferSize = TxBufferSize;
    }

    /// <summary>
    /// The finalizer releases the handle if the object is collected while still open.
    /// </summary>
    ~SerialPort() {
      if (isOpen) {
        Close();
      }
    }

    protected void Init() {
      isOpen = false;
      hPort = (IntPtr) HANDLE_VALUE.INVALID;
      portName = "COM1";
      dcb = new DCB();
      portSettings = new DetailedPortSettings();
      rxBufferSize = 32768;
      txBufferSize = 32768;
      // -1 means the line state is unknown until Open; the setters ignore changes while a value is
      // -1.
      rts = -1;
      dtr = -1;
      brk = -1;
      thisLock = new object();
    }

    /// <summary>
    /// NonSerialized fields come back zeroed, so they are rebuilt here. hPort would be IntPtr.Zero
    /// instead of INVALID, and a null thisLock would make lock throw ArgumentNullException.
    /// </summary>
    [OnDeserialized]
    private void OnDeserialized(StreamingContext context) {
      isOpen = false;
      hPort = (IntPtr) HANDLE_VALUE.INVALID;
      rts = -1;
      dtr = -1;
      brk = -1;
      thisLock = new object();
      dcb = new DCB();
    }

    [NonSerialized]
    protected bool isOpen;
    [NonSerialized]
    protected IntPtr hPort;
    protected string portName;
    protected DetailedPortSettings portSettings;
    protected int rxBufferSize;
    protected int txBufferSize;
    [NonSerialized]
    internal DCB dcb;
    [NonSerialized]
    protected int rts;
    [NonSerialized]
    protected int dtr;
    [NonSerialized]
    protected int brk;
    [NonSerialized]
    protected object thisLock;
  }
}
