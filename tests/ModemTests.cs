/*
 * Opens Modem on the port named by each StandIn's FirstLine. The tests check the connect rate, the
 * data passed through, the command log returned by Stop, and the message of each kind of dial
 * failure. A 5 s ConnectTimeout bounds each dial unless a test lowers it.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

namespace Garvevex.SerialComm.Tests {
  public class ModemTests {
    static Modem NewModem(StandIn standIn, string phoneNumber) {
      Modem modem = new Modem();
      modem.PortName = standIn.FirstLine;
      modem.PhoneNumber = phoneNumber;
      modem.ConnectTimeout = 5;
      return modem;
    }

    [Fact]
    public void DialsWithTheInitStringPassesDataAndHangsUp() {
      using (StandIn standIn = new StandIn("modem", "-r 28800")) {
        Modem modem = NewModem(standIn, "5551234");
        modem.UseInitString = true;
        modem.InitString = "AT&F";
        modem.Open();
        Assert.Equal(28800, modem.ConnectRate);

        modem.Write(Encoding.ASCII.GetBytes("hello"));
        Assert.Equal("hello", SerialPortTests.ReadAll(modem));

        modem.Close();
        Assert.False(modem.IsOpen);
        string seen = standIn.Stop();
        // The log must start with AT, the init string and the dial line for the number, followed
        // by the +++ escape, and must later contain ATH0.
        Assert.Matches(@"^AT\nAT&F\nATS7=240DT5551234\n\+\+\+\n(.*\n)*ATH0\n", seen);
      }
    }

    [Fact]
    public void DialFailuresRaiseModemExceptionAndClose() {
      using (StandIn standIn = new StandIn("modem", "-b 5550000 -s 5559999")) {
        Modem busy = NewModem(standIn, "5550000");
        ModemException e = Assert.Throws<ModemException>(() => busy.Open());
        // The quoted text is the reply to the step that failed, which here is the dial.
        Assert.Equal("Dial response = \"BUSY\"", e.Message);
        Assert.False(busy.IsOpen);

        Modem badConfig = NewModem(standIn, "5551234");
        badConfig.UseInitString = true;
        badConfig.InitString = "XYZ";
        e = Assert.Throws<ModemException>(() => badConfig.Open());
        Assert.Equal("Config response = \"ERROR\"", e.Message);
        Assert.False(badConfig.IsOpen);

        // A redial that gets no reply fails, though the call before it connected.
        Modem redial = NewModem(standIn, "5551234");
        redial.Open();
        redial.Write(Encoding.ASCII.GetBytes("+++"));
        Thread.Sleep(1500);
        redial.PhoneNumber = "5559999";
        redial.ConnectTimeout = 1;
        e = Assert.Throws<ModemException>(() => redial.Dial());
        // With no reply within the 1 s ConnectTimeout, the quoted response is empty.
        Assert.Equal("Dial response = \"\"", e.Message);
        Assert.False(redial.IsOpen);
      }

      // Cancel ends the wait for a modem that never answers.
      using (StandIn standIn = new StandIn("modem", "-q")) {
        Modem silent = NewModem(standIn, "5551234");
        // A timer thread sets Cancel after 1 s, while Open is still waiting.
        Timer cancel = new Timer(state => silent.Cancel = true, null, 1000, Timeout.Infinite);
        Stopwatch watch = Stopwatch.StartNew();
        ModemException e = Assert.Throws<ModemException>(() => silent.Open());
        Assert.Equal("Modem not available.", e.Message);
        // The 4000 ms bound is below the 5 s ConnectTimeout, so only Cancel can end the wait in
        // time.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 4000);
        cancel.Dispose();
      }
    }
  }
}
