/*
 * Tests SerialPortIP against a loopback TcpListener that each test instance starts and stops. The
 * tests cover reads ended by a gap or idle timeout, interrupting a read, reconnecting after a
 * reset, a failed connect, and adopting a client that was already accepted. The peer side writes
 * and reads the raw stream through Send and Receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Garvevex.SerialComm.Tests {
  public class SerialPortIPTests : IDisposable {
    /// <summary>
    /// Port 0 lets the system pick a free port, and ListenerPort reads back the one it chose after
    /// Start.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public SerialPortIPTests() {
      listener.Start();
    }

    public void Dispose() {
      listener.Stop();
    }

    int ListenerPort {
      get { return ((IPEndPoint) listener.LocalEndpoint).Port; }
    }

    static void Send(TcpClient peer, string text) {
      byte[] bytes = Encoding.ASCII.GetBytes(text);
      peer.GetStream().Write(bytes, 0, bytes.Length);
    }

    static string Receive(TcpClient peer) {
      byte[] buffer = new byte[256];
      // One stream Read can return fewer bytes than were sent; the short strings here are expected
      // to arrive in one piece.
      return Encoding.ASCII.GetString(buffer, 0, peer.GetStream().Read(buffer, 0, buffer.Length));
    }

    [Fact]
    public void ReadsWithTheFirstByteAndGapTimeouts() {
      SerialPortIP port = new SerialPortIP("127.0.0.1", ListenerPort, 2, "", "");
      port.Open();
      using (TcpClient peer = listener.AcceptTcpClient()) {
        Assert.True(port.IsOpen);
        Assert.True(port.Write(Encoding.ASCII.GetBytes("ping")));
        Assert.Equal("ping", Receive(peer));

        // The 300 ms pause is under the 1 s gap, so "ab" and "cd" join into one read. The 1600 ms
        // pause exceeds the gap and leaves "ef" for the next read.
        Thread sender = new Thread(() => {
          Send(peer, "ab");
          Thread.Sleep(300);
          Send(peer, "cd");
          Thread.Sleep(1600);
          Send(peer, "ef");
        });
        sender.Start();
        // A 1 s gap ends the first read.
        Assert.Equal("abcd", SerialPortTests.ReadAll(port));
        Assert.Equal("ef", SerialPortTests.ReadAll(port));
        sender.Join();

        // Nothing comes: the read gives up after Timeout seconds.
        Assert.InRange(SerialPortTests.IdleReadMilliseconds(port), 1800, 3500);

        // The bytes get 200 ms to arrive before FlushInput, so the zero count shows they were
        // discarded rather than not yet received.
        Send(peer, "stale");
        Thread.Sleep(200);
        port.FlushInput();
        Assert.Equal(0u, port.NumberBytesInputBuffer());
      }
      // The peer has been disposed; this wait lets the port notice the closed connection before
      // IsOpen is checked.
      Thread.Sleep(200);
      Assert.False(port.IsOpen);
      port.Close();
    }

    [Fact]
    public void InterruptReadEndsAWaitingRead() {
      SerialPortIP port = new SerialPortIP();
      port.IPAddress = "127.0.0.1";
      port.IPPort = ListenerPort;
      port.Open();
      using (TcpClient peer = listener.AcceptTcpClient()) {
        // Fires after 500 ms on a timer thread, and the read must then end between 400 and 3000
        // ms.
        Timer interrupt = new Timer(state => port.InterruptRead(true), null, 500, Timeout.Infinite);
        Assert.InRange(SerialPortTests.IdleReadMilliseconds(port), 400, 3000);
        interrupt.Dispose();
        port.Close();
      }
    }

    [Fact]
    public void ConnectFailuresAndSocketErrors() {
      SerialPortIP port = new SerialPortIP("127.0.0.1", ListenerPort, 2, "", "");
      port.Open();
      TcpClient first = listener.AcceptTcpClient();
      // A zero linger time makes Close send a reset instead of a normal shutdown.
      first.Client.LingerState = new LingerOption(true, 0);
      first.Close();
      Thread.Sleep(200);

      // The send that meets the reset reconnects; the next one reaches the new connection.
      port.Write(Encoding.ASCII.GetBytes("lost"));
      using (TcpClient second = listener.AcceptTcpClient()) {
        Assert.True(port.Write(Encoding.ASCII.GetBytes("again")));
        Assert.Equal("again", Receive(second));
        port.Close();
      }

      // With the listener stopped, the connect is refused, and Open passes on that SocketException
      // as the inner exception.
      listener.Stop();
      SerialPortException e = Assert.Throws<SerialPortException>(() => port.Open());
      Assert.IsType<SocketException>(e.InnerException);
    }

    [Fact]
    public void AdoptsAnAcceptedClient() {
      using (TcpClient caller = new TcpClient()) {
        caller.Connect(IPAddress.Loopback, ListenerPort);
        TcpClient accepted = listener.AcceptTcpClient();
        SerialPortIP port = new SerialPortIP();
        port.OpenFromClient(accepted);
        Assert.True(port.IsOpen);

        Send(caller, "hello");
        Assert.Equal("hello", SerialPortTests.ReadAll(port));
        Assert.True(port.Write(Encoding.ASCII.GetBytes("welcome")));
        Assert.Equal("welcome", Receive(caller));

        port.CloseFromClient(accepted);
        Assert.False(port.IsOpen);
        // CloseFromClient leaves the accepted connection open, so the test closes it itself.
        Assert.True(accepted.Connected);
        accepted.Close();
      }
    }
  }
}
