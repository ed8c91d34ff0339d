/*
 * Checks a login through a redirector and the fetching of its station list, with the redirector's
 * port taken from StandIn's FirstLine.
 */
using System;
using System.Text;
using Xunit;

namespace Garvevex.SerialComm.Tests {
  public class RedirectorTests {
    static SerialPortIP NewPort(string password) {
      SerialPortIP port = new SerialPortIP();
      port.RedirUserName = "operator";
      port.RedirPassword = password;
      port.RedirStationName = "north";
      return port;
    }

    [Fact]
    public void LogsInThroughTheRegistryRedirector() {
      using (StandIn redirector = new StandIn("redirector", "0 operator secret north south")) {
        // Only UseRedirector is set on the port itself; the redirector's address and port come
        // from APRegistry.
        APRegistry.RedirectorAddress = "127.0.0.1";
        APRegistry.RedirectorPort = int.Parse(redirector.FirstLine);

        SerialPortIP port = NewPort("secret");
        port.UseRedirector = true;
        port.Open();
        Assert.True(port.IsOpen);
        port.Write(Encoding.ASCII.GetBytes("to the station"));
        Assert.Equal("to the station", SerialPortTests.ReadAll(port));
        port.Close();

        SerialPortIP wrong = NewPort("guess");
        wrong.UseRedirector = true;
        SerialPortException e = Assert.Throws<SerialPortException>(() => wrong.Open());
        // A wrong password fails Open with this message and leaves the port closed.
        Assert.Equal("connect command failed", e.Message);
        Assert.False(wrong.IsOpen);
      }
    }

    [Fact]
    public void RetrievesTheStationList() {
      SerialPortIP port = NewPort("secret");
      port.IPAddress = "127.0.0.1";
      string[] stations = null;
      using (StandIn redirector = new StandIn("redirector", "0 operator secret north south")) {
        port.IPPort = int.Parse(redirector.FirstLine);
        Assert.True(port.RetrieveRedirectorStationList(ref stations));
        Assert.Equal(new[] { "north", "south" }, stations);
      }

      // Once the redirector's StandIn has been disposed, retrieval returns false and sets stations
      // to null.
      Assert.False(port.RetrieveRedirectorStationList(ref stations));
      Assert.Null(stations);
    }
  }
}
