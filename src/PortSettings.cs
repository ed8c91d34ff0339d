using System;

namespace Garvevex.SerialComm {
  /// <summary>
  /// Baud rates; each value is the rate itself.
  /// </summary>
  public enum BaudRates : uint {
    CBR_110 = 110,
    CBR_300 = 300,
    CBR_600 = 600,
    CBR_1200 = 1200,
    CBR_2400 = 2400,
    CBR_4800 = 4800,
    CBR_9600 = 9600,
    CBR_14400 = 14400,
    CBR_19200 = 19200,
    CBR_38400 = 38400,
    CBR_56000 = 56000,
    CBR_57600 = 57600,
    CBR_115200 = 115200,
    CBR_128000 = 128000,
    CBR_256000 = 256000
  }

  /// <summary>
  /// Parity, with the Win32 values.
  /// </summary>
  public enum Parity : byte {
    None = 0,
    Odd = 1,
    Even = 2,
    Mark = 3,
    Space = 4
  }

  /// <summary>
  /// Stop bits, with the Win32 values.
  /// </summary>
  public enum StopBits : byte {
    One = 0,
    OnePointFive = 1,
    Two = 2
  }

  /// <summary>
  /// DTR line control, with the values of DCB.DtrControlFlags.
  /// </summary>
  public enum DTRControlFlows {
    Disable = 0,
    Enable = 1,
    Handshake = 2
  }

  /// <summary>
  /// RTS line control, with the values of DCB.RtsControlFlags.
  /// </summary>
  public enum RTSControlFlows {
    Disable = 0,
    Enable = 1,
    Handshake = 2,
    Toggle = 3
  }

  /// <summary>
  /// The settings of the standard Windows serial utility: 9600 baud, 8 data bits, no parity, one stop bit.
  /// </summary>
  [Serializable]
  public class BasicPortSettings {
    public BaudRates BaudRate = BaudRates.CBR_9600;
    public byte ByteSize = 8;
    public Parity Parity = Parity.None;
    public StopBits StopBits = StopBits.One;
  }

  /// <summary>
  /// Basic settings with the handshake and timeout members that SerialPort.Open copies to the
  /// device. The defaults have no flow control and the DTR and RTS lines off.
  /// </summary>
  [Serializable]
  public class DetailedPortSettings {
    public BasicPortSettings BasicSettings;
    public bool OutCTS;
    public bool OutDSR;
    public DTRControlFlows DTRControl;
    public bool DSRSensitive;
    public bool TxContinueOnXOff;
    public bool OutX;
    public bool InX;
    public bool ReplaceErrorChar;
    public char ErrorChar;
    public bool DiscardNulls;
    public RTSControlFlows RTSControl;
    public bool AbortOnError;
    public char XonChar;
    public char XoffChar;
    public char EOFChar;
    public char EVTChar;
    // COMMTIMEOUTS, in milliseconds.
    public uint ReadIntervalTimeout;
    public uint ReadTotalTimeoutConstant;
    public uint ReadTotalTimeoutMultiplier;
    public uint WriteTotalTimeoutConstant;
    public uint WriteTotalTimeoutMultiplier;

    public DetailedPortSettings() {
      Init();
    }

    protected virtual void Init() {
      BasicSettings = new BasicPortSettings();
      OutCTS = false;
      OutDSR = false;
      DTRControl = DTRControlFlows.Disable;
      DSRSensitive = false;
      TxContinueOnXOff = true;
      OutX = false;
      InX = false;
      ReplaceErrorChar = false;
      ErrorChar = '\0';
      DiscardNulls = false;
      RTSControl = RTSControlFlows.Disable;
      AbortOnError = false;
      XonChar = (char) 0x11;
      XoffChar = (char) 0x13;
      EOFChar = '\0';
      EVTChar = '\0';
      // A read ends 100 ms after the last byte, and an idle read after 1 s.
      ReadIntervalTimeout = 100;
      ReadTotalTimeoutConstant = 1000;
      ReadTotalTimeoutMultiplier = 0;
      WriteTotalTimeoutConstant = 0;
      WriteTotalTimeoutMultiplier = 0;
    }
  }

  /// <summary>
  /// No flow control, with DTR and RTS on.
  /// </summary>
  [Serializable]
  public class HandshakeNone : DetailedPortSettings {
    protected override void Init() {
      base.Init();
      DTRControl = DTRControlFlows.Enable;
      RTSControl = RTSControlFlows.Enable;
    }
  }

  /// <summary>
  /// CTS/RTS hardware flow control, with DTR on.
  /// </summary>
  [Serializable]
  public class HandshakeCtsRts : DetailedPortSettings {
    protected override void Init() {
      base.Init();
      OutCTS = true;
      DTRControl = DTRControlFlows.Enable;
      RTSControl = RTSControlFlows.Handshake;
    }
  }
}
