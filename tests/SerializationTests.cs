/*
 * Checks that Modem and SerialPortIP come back from a BinaryFormatter round trip in memory with
 * their configuration intact but not open.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace Garvevex.SerialComm.Tests {
  public class SerializationTests {
    static T RoundTrip<T>(T value) {
      BinaryFormatter formatter = new BinaryFormatter();
      using (MemoryStream stream = new MemoryStream()) {
        formatter.Serialize(stream, value);
        // The stream is rewound to position 0 so that Deserialize reads from the start of what
        // Serialize wrote.
        stream.Position = 0;
        return (T) formatter.Deserialize(stream);
      }
    }

    [Fact]
    public void ConfiguredPortsComeBackClosedWithTheirSettings() {
      Modem modem = new Modem();
      modem.PortName = "/dev/ttyS1";
      modem.PhoneNumber = "5551234";
      modem.InitString = "ATZ";
      modem.UseInitString = true;
      modem.ConnectTimeout = 30;
      modem.Settings.BaudRate = BaudRates.CBR_57600;

      Modem modemBack = RoundTrip(modem);
      Assert.Equal("/dev/ttyS1", modemBack.PortName);
      Assert.Equal("5551234", modemBack.PhoneNumber);
      Assert.Equal("ATZ", modemBack.InitString);
      Assert.True(modemBack.UseInitString);
      Assert.Equal(30, modemBack.ConnectTimeout);
      Assert.Equal(BaudRates.CBR_57600, modemBack.Settings.BaudRate);
      // Only Settings was changed, yet DetailedSettings must come back as HandshakeCtsRts.
      Assert.IsType<HandshakeCtsRts>(modemBack.DetailedSettings);
      Assert.False(modemBack.IsOpen);

      // The constructor's arguments map, in order, to IPAddress, IPPort, Timeout, RedirUserName
      // and RedirPassword, as the asserts below check.
      SerialPortIP ip = new SerialPortIP("127.0.0.1", 4001, 7, "user", "secret");
      ip.RedirStationName = "north";
      ip.UseRedirector = true;
      ip.KeepAlive = true;

      SerialPortIP ipBack = RoundTrip(ip);
      Assert.Equal("127.0.0.1", ipBack.IPAddress);
      Assert.Equal(4001, ipBack.IPPort);
      Assert.Equal(7, ipBack.Timeout);
      Assert.Equal("user", ipBack.RedirUserName);
      Assert.Equal("secret", ipBack.RedirPassword);
      Assert.Equal("north", ipBack.RedirStationName);
      Assert.True(ipBack.UseRedirector);
      Assert.True(ipBack.KeepAlive);
      Assert.False(ipBack.IsOpen);
    }
  }
}
