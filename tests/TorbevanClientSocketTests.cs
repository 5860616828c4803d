/*
 * Runs the control against loopback TCP listeners and a UDP client, checking the bytes, return
 * values and events seen on the other end. Each test builds a fresh control. The helpers bind to
 * port 0, read exact byte counts and create the event provider as the example does. The tests show
 * ASCII as the default encoding, with non-ASCII characters becoming '?', and UTF-16 little-endian
 * after UseUnicode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PeldaLia;
using Xunit;

public class TorbevanClientSocketTests
{
    const string Loopback = "127.0.0.1";

    static TcpListener Listen()
    {
        // Port 0 lets the OS pick a free port; Port reads the chosen one back.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        return server;
    }

    static int Port(TcpListener server) => ((IPEndPoint)server.LocalEndpoint).Port;

    /// <summary>
    /// The listener is bound and then stopped, so connecting to the returned port should be
    /// refused, which drives the error paths.
    /// </summary>
    static int DeadPort()
    {
        var server = Listen();
        server.Stop();
        return Port(server);
    }

    static byte[] Read(Stream stream, int count)
    {
        var bytes = new byte[count];
        // Stream.Read may return fewer bytes than requested, so the loop keeps reading until count
        // bytes have arrived.
        for (int done = 0; done < count;)
            done += stream.Read(bytes, done, count - done);
        return bytes;
    }

    // Under Mono the caller creates the event provider, as the .NET Framework runtime would.
    static _DTorbevanClientSocketEvents_Event Events(TorbevanClientSocket socket)
    {
        var attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_DTorbevanClientSocketEvents_Event), typeof(ComEventInterfaceAttribute));
        return (_DTorbevanClientSocketEvents_Event)Activator.CreateInstance(attribute.EventProvider, socket);
    }

    [Fact]
    public void SendPacketSendsAsciiUtf16AfterUseUnicodeAndAsciiAfterUseAscii()
    {
        var server = Listen();
        TorbevanClientSocket socket = new TorbevanClientSocket();
        // Under the default ASCII encoding, "hé" becomes two bytes, with é sent as '?'.
        Assert.True(socket.SendPacket(Loopback, Port(server), "hé"));
        // Accepting after SendPacket works because the connection waits in the listener's backlog.
        var stream = server.AcceptTcpClient().GetStream();
        Assert.Equal(new byte[] { (byte)'h', (byte)'?' }, Read(stream, 2));
        Assert.True(socket.UseUnicode(true));
        // This send arrives on the same accepted stream; "hé" in UTF-16LE is 4 bytes (68 00 E9
        // 00).
        Assert.True(socket.SendPacket(Loopback, Port(server), "hé"));
        Assert.Equal(Encoding.Unicode.GetBytes("hé"), Read(stream, 4));
        Assert.True(socket.UseAscii(true));
        Assert.True(socket.SendPacket(Loopback, Port(server), "ok"));
        Assert.Equal(Encoding.ASCII.GetBytes("ok"), Read(stream, 2));
        server.Stop();
    }

    [Fact]
    public void SendPacketToNoListenerReturnsFalseAndRaisesSocketErr()
    {
        TorbevanClientSocket socket = new TorbevanClientSocket();
        var errors = new List<string>();
        Events(socket).SocketErr += errors.Add;
        Assert.False(socket.SendPacket(Loopback, DeadPort(), "x"));
        // Exactly one SocketErr is raised, and its message is non-empty.
        Assert.NotEmpty(Assert.Single(errors));
    }

    [Fact]
    public void MultiSendPacketSendsOneDatagramAndReturnsItsLength()
    {
        using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // The timeout keeps Receive from blocking forever if no datagram arrives.
            client.Client.ReceiveTimeout = 5000;
            TorbevanClientSocket socket = new TorbevanClientSocket();
            // The return value 5 is the byte count of "hello".
            Assert.Equal(5, socket.MultiSendPacket(Loopback, ((IPEndPoint)client.Client.LocalEndPoint).Port, "hello"));
            IPEndPoint from = null;
            Assert.Equal(Encoding.ASCII.GetBytes("hello"), client.Receive(ref from));
        }
    }

    [Fact]
    public void WriteLogFileAppendsLinesAndFailsInAMissingFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        TorbevanClientSocket socket = new TorbevanClientSocket();
        Assert.True(socket.WriteLogFile(path, "first"));
        Assert.True(socket.WriteLogFile(path, "second ü"));
        // Each call appends one line, and the non-ASCII "ü" reads back unchanged.
        Assert.Equal(new[] { "first", "second ü" }, File.ReadAllLines(path));
        File.Delete(path);
        // The deleted file's path is used as a folder, so the target folder does not exist and the
        // write returns false.
        Assert.False(socket.WriteLogFile(Path.Combine(path, "missing.log"), "x"));
    }

    [Fact]
    public void CloseSocketEndsTheConnectionOnce()
    {
        var server = Listen();
        TorbevanClientSocket socket = new TorbevanClientSocket();
        Assert.True(socket.SendPacket(Loopback, Port(server), "x"));
        var stream = server.AcceptTcpClient().GetStream();
        Read(stream, 1);
        Assert.True(socket.CloseSocket());
        // A Read that returns 0 means the control shut the connection.
        Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        // With no connection left open, a second close returns false.
        Assert.False(socket.CloseSocket());
        server.Stop();
    }

    /// <summary>
    /// dup and dup2 come from libc, so this test needs a platform where libc resolves.
    /// </summary>
    [DllImport("libc")]
    static extern int dup(int fd);

    [DllImport("libc")]
    static extern int dup2(int fd, int fd2);

    [Fact]
    public void AboutBoxWritesTheControlsNameToStandardError()
    {
        string path = Path.GetTempFileName();
        using (var file = File.OpenWrite(path))
        {
            int saved = dup(2);
            // Points fd 2 at the temp file so that AboutBox's standard-error output lands there;
            // saved restores it afterwards.
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
            new TorbevanClientSocket().AboutBox();
            dup2(saved, 2);
        }
        Assert.Contains("TorbevanClientSocket", File.ReadAllText(path));
    }

    [Fact]
    public void ServerRepliesReachSocketRecieveInAsciiThenUtf16()
    {
        var server = Listen();
        TorbevanClientSocket socket = new TorbevanClientSocket();
        var replies = new BlockingCollection<string>();
        Events(socket).SocketRecieve += replies.Add;
        Assert.True(socket.SendPacket(Loopback, Port(server), "x"));
        var stream = server.AcceptTcpClient().GetStream();
        // 0xE9 is outside ASCII, so under the default encoding the reply decodes to "h?".
        stream.Write(new byte[] { (byte)'h', 0xE9 }, 0, 2);
        Assert.True(replies.TryTake(out string reply, 5000));
        Assert.Equal("h?", reply);
        // Switching the encoding also changes how later replies on the open connection are
        // decoded.
        socket.UseUnicode(true);
        stream.Write(Encoding.Unicode.GetBytes("hé"), 0, 4);
        Assert.True(replies.TryTake(out reply, 5000));
        Assert.Equal("hé", reply);
        server.Stop();
    }

    [Fact]
    public void ServerClosingRaisesSocketClose()
    {
        var server = Listen();
        TorbevanClientSocket socket = new TorbevanClientSocket();
        var closed = new ManualResetEventSlim();
        Events(socket).SocketClose += closed.Set;
        Assert.True(socket.SendPacket(Loopback, Port(server), "x"));
        // Closing the accepted end lets the control see the remote close and raise SocketClose.
        server.AcceptTcpClient().Close();
        Assert.True(closed.Wait(5000));
        server.Stop();
    }

    [Fact]
    public void EventProviderAddsRemovesAndDisposesHandlersOnOneConnectionPoint()
    {
        TorbevanClientSocket socket = new TorbevanClientSocket();
        var events = Events(socket);
        int port = DeadPort();
        // Each slot counts the calls to one handler: index 0 for first, 1 for second.
        var calls = new int[2];
        _DTorbevanClientSocketEvents_SocketErrEventHandler first = m => calls[0]++, second = m => calls[1]++;
        // Removing a handler that was never added changes nothing, so the first send still counts
        // once for each handler.
        events.SocketErr -= first;
        events.SocketErr += first;
        events.SocketErr += second;
        socket.SendPacket(Loopback, port, "x");
        Assert.Equal(new[] { 1, 1 }, calls);
        // The second removal finds nothing to remove; afterwards only second fires, giving [1, 2].
        events.SocketErr -= first;
        events.SocketErr -= first;
        socket.SendPacket(Loopback, port, "x");
        Assert.Equal(new[] { 1, 2 }, calls);
        events.SocketErr -= second;
        socket.SendPacket(Loopback, port, "x");
        // With no handlers left, the send changes no count.
        Assert.Equal(new[] { 1, 2 }, calls);
        events.SocketErr += first;
        socket.SendPacket(Loopback, port, "x");
        Assert.Equal(new[] { 2, 2 }, calls);
        ((IDisposable)events).Dispose();
        socket.SendPacket(Loopback, port, "x");
        Assert.Equal(new[] { 2, 2 }, calls);
    }
}
