/*
 * Drives an AT-command modem on the serial port by writing commands and parsing the text result
 * lines it sends back. Open applies timeouts derived from ConnectTimeout, opens the port and
 * dials. Close hangs up before releasing the port. Every command goes through ModemCommand, which
 * flushes input, sends the command with a carriage return and returns the first recognised reply
 * line. The speed parsed from a CONNECT line is kept in connectRate, and Dial and Hangup read it
 * to judge success.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Garvevex.SerialComm {
  public class ModemException : ApplicationException {

    public ModemException() {
    }

    public ModemException(string message)
      : base(message) {
    }

    public ModemException(string message, Exception inner)
      : base(message, inner) {
    }
  }

  /// <summary>
  /// Dial-up modem connection on a serial port.
  /// </summary>
  [Serializable]
  public class Modem : SerialPort {
    public string PhoneNumber {
      get {
        return phoneNumber;
      }
      set {
        phoneNumber = value;
      }
    }

    public string InitString {
      get {
        return initString;
      }
      set {
        initString = value;
      }
    }

    public bool UseInitString {
      get {
        return useInitString;
      }
      set {
        useInitString = value;
      }
    }

    public int ConnectTimeout {
      get {
        return connectTimeout;
      }

      set {
        connectTimeout = value;
      }
    }

    public int ConnectRate {
      get {
        return connectRate;
      }
    }

    /// <summary>
    /// Polled by the ModemCommand wait loop, so setting it true ends the current wait. Only the
    /// constructor and deserialization clear it again.
    /// </summary>
    public bool Cancel {
      get {
        return cancel;
      }
      set {
        cancel = value;
      }
    }

    /// <summary>
    /// The base constructor has already run Init. The settings object it made is replaced here, and
    /// ConnectTimeout is counted in seconds.
    /// </summary>
    public Modem() {
      phoneNumber = "";
      initString = "AT&F";
      useInitString = false;
      connectTimeout = 60;
      connectRate = 0;
      cancel = false;
      portSettings = new HandshakeCtsRts();
    }

    /// <summary>
    /// connectRate and cancel are not serialized, so a deserialized modem starts unconnected and
    /// not cancelled.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context) {
      connectRate = 0;
      cancel = false;
    }

    /// <summary>
    /// opens the port and dials the modem
    /// </summary>
    public override void Open() {
      // set the comm timeouts
      SetCommTimeouts(1000, (uint)(connectTimeout * 1000), 10, (uint)(connectTimeout * 1000), 10);

      // open and init the device
      base.Open();

      // dial the modem
      Dial();
    }

    /// <summary>
    /// hangs up the modem and closes the device
    /// </summary>
    public override void Close() {
      // Hangup writes to the port, so it must run before base.Close.
      Hangup();
      base.Close();
    }

    /// <summary>
    /// dial the modem
    /// </summary>
    public void Dial() {
      string resp = "";

      // first check that the modem is there
      resp = ModemCommand("AT", 2000, 1);

      // An empty reply means nothing complete arrived within 2000 ms on either of the two
      // attempts.
      if (resp != "OK") {
        Close();
        if (resp.Length > 0) {
          throw new ModemException("AT response = \"" + resp + "\"");
        } else {
          throw new ModemException("Modem not available.");
        }
      }

      // send the initialization string if one is required
      if (UseInitString) {
        resp = ModemCommand(initString, 2000, 1);

        if (resp != "OK") {
          Close();
          throw new ModemException("Config response = \"" + resp + "\"");
        }
      }

      // dial the number
      connectRate = 0;
      // ATS7=240 sets the carrier wait register to 240 seconds, and DT tone-dials the number. The
      // reply is awaited for ConnectTimeout seconds, so 60 gives 60000 ms.
      resp = ModemCommand("ATS7=240DT" + phoneNumber, connectTimeout * 1000, 1);

      // ConnectRate is set by the CONNECT parsing in ModemCommand; zero covers NO CARRIER, BUSY,
      // NO DIALTONE, and a timeout with no reply, as it is cleared before the dial.
      if (ConnectRate > 0) {
        Thread.Sleep(1000);
      } else {
        Close();

        throw new ModemException("Dial response = \"" + resp + "\"");
      }
    }

    /// <summary>
    /// Resends while the reply is empty, ERROR or BUSY, for up to retries + 1 sends. With retries
    /// 1, retry_count passes 0 and 1 and stops at 2. Because of the &amp;&amp;, the counter only
    /// advances when a resend is needed.
    /// </summary>
    public string ModemCommand(string cmd, int timeout, int retries) {
      string rStr = "";
      int retry_count = 0;

      while ((rStr.Length == 0 || rStr == "ERROR" || rStr == "BUSY") && retry_count++ <= retries) {
        rStr = ModemCommand(cmd, timeout);
      }

      return rStr;
    }

    /// <summary>
    /// send a command to the modem
    /// </summary>
    public string ModemCommand(string cmd, int timeout) {
      Encoding enc = Encoding.ASCII;
      StringBuilder response = new StringBuilder();
      byte temp = 0;
      char char_temp;
      char last_char = ' ';

      // flush the input buffer
      FlushInput();

      // send the command
      Write(enc.GetBytes(cmd));
      Write((byte) '\r');

      // get a response.
      int timeStart = Environment.TickCount;


      while ((Environment.TickCount - timeStart < timeout) && !cancel) {
        if (KeyPressed() && !cancel) {
          Read(out temp);
          // The high bit is cleared, so only 7-bit text is parsed.
          temp &= 0x7F;
          char_temp = Convert.ToChar(temp);

          if (response.Length == 0) {
            // A line starts only with the first character after a line feed, which skips the
            // echoed command. A carriage return in that position is not kept.
            if (last_char == '\n' && char_temp != '\r') {
              response.Append(char_temp);
            } 
          } else {
            if (char_temp == '\n') {
              StringBuilder sb = new StringBuilder();
              if (response.Length > 0) {
                if (response.ToString() == "OK" || response.ToString() == "ERROR") {
                  break;
                } 
                if (response.ToString() == "NO DIALTONE" ||
                    response.ToString() == "NO CARRIER" ||
                    response.ToString() == "BUSY") {
                  connectRate = 0;
                  break;
                } 
                if (response.ToString() == "CONNECT") {
                  // A bare CONNECT carries no speed and is recorded as 300.
                  connectRate = 300;
                  break;
                }

                if (response.ToString().Contains("CONNECT ")) {
                  int i;

                  // Digits are read from index 8, just past "CONNECT ", and commas are dropped. So
                  // "CONNECT 14,400/ARQ" gives 14400, stopping at the slash.
                  for (i = 8, sb.Length = 0; 
                    i < response.Length && (('0' <= response[i] && response[i] <= '9') || response[i] == ','); 
                    i++) {
                    if (response[i] != ',') {
                      sb.Append(response[i]);
                    }
                  }

                  connectRate = Convert.ToInt32(sb.ToString());
                  break;
                } 
                Trace.WriteLine("Unexpected modem response: " + response.ToString());
                // An unknown line is traced and discarded, and the next line is collected in its
                // place.
                response = new StringBuilder();
              } else {
                Trace.WriteLine("LineFeed with no preceeding response.");
              }
            } else if (' ' <= char_temp && char_temp <= '~') {
              response.Append(char_temp);
            }
          }
          last_char = char_temp;
        } else {
          Thread.Sleep(100);
        }
      }
      Trace.WriteLine("Modem command: " + cmd + ", response: " + response.ToString());
      // On timeout or cancel, the partial or empty line is returned as it stands.
      return response.ToString();
    }

    /// <summary>
    /// hangup a modem
    /// </summary>
    public void Hangup() {
      Trace.WriteLine("Hanging up modem.");

      Encoding enc = Encoding.ASCII;
      int retry = 0;

      // Each pass drops DTR for 200 ms, then sends +++ between 1200 ms silent gaps to return the
      // modem to command mode, then sends ATH0. Passes repeat up to three times while connectRate
      // stays above zero, and one pass runs even when not connected.
      do {
        // tell modem to hangup
        DTREnable = false;
        Thread.Sleep(200);
        DTREnable = true;
        Thread.Sleep(1200);

        Write(enc.GetBytes("+++"));
        Thread.Sleep(1200);

        // OK to ATH0 means the line is hung up.
        if (ModemCommand("ATH0", 2000, 1) == "OK") {
          connectRate = 0;
        }
        retry++;
      } while (connectRate > 0 && retry < 3);
    }

    protected string phoneNumber;
    protected string initString;
    protected bool useInitString;
    protected int connectTimeout;
    [NonSerialized]
    protected int connectRate;
    [NonSerialized]
    protected bool cancel;

  }
}
