using System;

namespace Garvevex.SerialComm {
  /// <summary>
  /// Port settings with the default read timeouts for TCP/IP connections.
  /// </summary>
  [Serializable]
  public class IPPortSettings : HandshakeNone  {
    protected override void Init() {
      base.Init();
      // A 1 s gap ends a read; the first byte may take up to 15 s.
      ReadIntervalTimeout = 1000;
      ReadTotalTimeoutConstant = 15000;

      ReadTotalTimeoutMultiplier = 1;
    }       
  }
}
