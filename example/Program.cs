/*
 * Sends each message to the server at IP:PORT through the control, logs each message that is sent,
 * then sends the first message once more with MultiSendPacket and closes the socket. The event
 * handlers are attached before the first send, so replies, errors and closes print, and they are
 * detached only after CloseSocket.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PeldaLia;

// A caller of the control: sends each message to IP:PORT, logs it, and prints the control's events.
static class Program
{
    static int Main(string[] args)
    {
        bool unicode = args.Contains("--unicode");
        string[] words = args.Where(arg => arg != "--unicode").ToArray();
        // At least one message must follow IP and PORT; exit code 2 marks a usage error.
        if (words.Length < 3)
        {
            Console.Error.WriteLine("usage: IP PORT MESSAGE... [--unicode]");
            return 2;
        }
        string ip = words[0];
        // A non-numeric PORT throws FormatException instead of printing the usage line.
        int port = int.Parse(words[1]);

        TorbevanClientSocket socket = new TorbevanClientSocket();
        // Under Mono the caller creates the event provider, as the .NET Framework runtime would.
        var attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_DTorbevanClientSocketEvents_Event), typeof(ComEventInterfaceAttribute));
        // The provider is built with the socket, so its events are subscribed on this control.
        var events = (_DTorbevanClientSocketEvents_Event)Activator.CreateInstance(attribute.EventProvider, socket);
        _DTorbevanClientSocketEvents_SocketRecieveEventHandler recieve = msg => Console.WriteLine("SocketRecieve: " + msg);
        _DTorbevanClientSocketEvents_SocketErrEventHandler err = msg => Console.WriteLine("SocketErr: " + msg);
        _DTorbevanClientSocketEvents_SocketCloseEventHandler close = () => Console.WriteLine("SocketClose");
        events.SocketRecieve += recieve;
        events.SocketErr += err;
        events.SocketClose += close;

        socket.AboutBox();
        // The encoding is chosen once, before any send, and applies to every message.
        if (unicode)
            socket.UseUnicode(true);
        else
            socket.UseAscii(true);
        foreach (string msg in words.Skip(2))
        {
            bool sent = socket.SendPacket(ip, port, msg);
            Console.WriteLine("SendPacket: " + sent);
            if (sent)
                socket.WriteLogFile("example.log", msg);
        }
        // words[2] is the first message.
        Console.WriteLine("MultiSendPacket: " + socket.MultiSendPacket(ip, port, words[2]));

        // Gives replies, which arrive as events, time to print before the socket closes.
        Thread.Sleep(1000);
        Console.WriteLine("CloseSocket: " + socket.CloseSocket());
        events.SocketRecieve -= recieve;
        events.SocketErr -= err;
        events.SocketClose -= close;
        return 0;
    }
}
