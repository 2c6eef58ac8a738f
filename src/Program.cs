/*
 * Runs a WebSocket server on port 80 at an IP address read from the console, and keeps every
 * connected session in a concurrent dictionary that all handlers share. The connect and close
 * handlers add and remove sessions. The text and binary handlers drop the first four characters of
 * each message and send the rest to every session in parallel, including the sender. After
 * starting, it prints a ws/wss address built from a local host address and keeps the process
 * running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace WebSocketServerSample
{
    class Program
    {
        static void Main()
        {
            string inputIpAddress = Console.ReadLine();
            using (var wsServer = new SuperWebSocket.WebSocketServer())
            {
                var rootConfig = new SuperSocket.SocketBase.Config.RootConfig();
                var serverConfig = new SuperSocket.SocketBase.Config.ServerConfig
                {
                    Port = 80,
                    Ip = inputIpAddress,
                    MaxConnectionNumber = 1024,
                    Mode = SuperSocket.SocketBase.SocketMode.Tcp,
                    Name = "Echo Server",
                };

                // Only the keys are read, so the dictionary serves as a thread-safe set of live
                // sessions.
                var clientSessions = new ConcurrentDictionary<SuperWebSocket.WebSocketSession, bool>();
                wsServer.NewSessionConnected += new SuperSocket.SocketBase.SessionHandler<SuperWebSocket.WebSocketSession>((s) =>
                {
                    Console.WriteLine(DateTime.Now.ToString() + " : New Session             : " + s.RemoteEndPoint.Address.ToString());
                    clientSessions.TryAdd(s, true);
                    // The count includes the new session, so a client joining after two others
                    // receives "3".
                    s.Send(clientSessions.Count.ToString());
                });
                wsServer.SessionClosed += new SuperSocket.SocketBase.SessionHandler<SuperWebSocket.WebSocketSession, SuperSocket.SocketBase.CloseReason>((SuperWebSocket.WebSocketSession s, SuperSocket.SocketBase.CloseReason r) =>
                {
                    Console.WriteLine(DateTime.Now.ToString() + " : Session Close           : " + s.RemoteEndPoint.Address.ToString());
                    clientSessions.TryRemove(s, out _);
                });
                wsServer.NewDataReceived += new SuperSocket.SocketBase.SessionHandler<SuperWebSocket.WebSocketSession, byte[]>((s, d) =>
                {
                    Console.WriteLine(DateTime.Now.ToString() + " : Binary(" + d.Length.ToString("000") + ") Recieved    : " + s.RemoteEndPoint.Address.ToString());
                    var str = System.Text.Encoding.UTF8.GetString(d);
                    // Four characters are skipped after UTF-8 decoding, not four bytes. A payload
                    // of four or fewer characters yields an empty string, which is still
                    // broadcast.
                    var msg = new string(str.Skip(4).ToArray());
                    // Keys returns a snapshot, so sessions that connect or close during the
                    // broadcast do not disturb the loop.
                    Parallel.ForEach(clientSessions.Keys, (p) =>
                    {
                        p.Send(msg);
                    });
                });
                wsServer.NewMessageReceived += new SuperSocket.SocketBase.SessionHandler<SuperWebSocket.WebSocketSession, string>((s, m) =>
                {
                    Console.WriteLine(DateTime.Now.ToString() + " : Message(" + m.Length.ToString("0000") + ") Recieved : " + s.RemoteEndPoint.Address.ToString());
                    var msg = new string(m.Skip(4).ToArray());

                    Parallel.ForEach(clientSessions.Keys, (p) =>
                    {
                        p.Send(msg);
                    });
                });

                // Setup has to run before Start. The four nulls leave the optional arguments
                // unset.
                wsServer.Setup(rootConfig, serverConfig,
                  new SuperSocket.SocketEngine.SocketServerFactory(),
                  null, null, null, null);
                wsServer.Start();
                Console.WriteLine(DateTime.Now.ToString() + " : Server start.");

                var num = 1;
                // Index 1 of the host's address list is used unless its text contains a colon, as
                // IPv6 addresses do, in which case index 3 is used. The list must be long enough
                // for the chosen index.
                if (Dns.GetHostAddresses(Dns.GetHostName())[num].ToString().Contains(":"))
                {
                    num = 3;
                }
                var urlPath = String.Format("{0}:{1}", Dns.GetHostAddresses(Dns.GetHostName())[num].ToString(), serverConfig.Port);
                Console.WriteLine(" ws://" + urlPath + " or");
                Console.WriteLine("wss://" + urlPath);

                // Spinning here keeps the using block open, so the server is not disposed.
                while (true) { }
            }
        }
    }
}
