// Stand-in for the SuperWebSocket and SuperSocket libraries, which no package registry here
// serves: only what src/Program.cs uses, with the framework's HttpListener doing the WebSocket
// handshake and framing.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketEngine;

namespace SuperSocket.SocketBase
{
    public delegate void SessionHandler<TSession>(TSession session);
    public delegate void SessionHandler<TSession, TParam>(TSession session, TParam value);
    public enum SocketMode { Tcp }
    public enum CloseReason { ConnectionClosed }
}

namespace SuperSocket.SocketBase.Config
{
    public class RootConfig { }

    public class ServerConfig
    {
        public int Port { get; set; }
        public string Ip { get; set; }
        public int MaxConnectionNumber { get; set; }
        public SocketMode Mode { get; set; }
        public string Name { get; set; }
    }
}

namespace SuperSocket.SocketEngine
{
    public class SocketServerFactory { }
}

namespace SuperWebSocket
{
    public class WebSocketSession
    {
        internal WebSocket Socket;
        public IPEndPoint RemoteEndPoint { get; internal set; }

        public void Send(string message)
        {
            lock (this)
            {
                try { Socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default).Wait(); }
                catch (AggregateException) { }
            }
        }
    }

    public class WebSocketServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public event SessionHandler<WebSocketSession> NewSessionConnected;
        public event SessionHandler<WebSocketSession, CloseReason> SessionClosed;
        public event SessionHandler<WebSocketSession, byte[]> NewDataReceived;
        public event SessionHandler<WebSocketSession, string> NewMessageReceived;

        /// <summary>
        /// Only Ip and Port are read; the other configuration values and arguments are ignored and
        /// nothing is returned, unlike SuperSocket's Setup, which returns whether setup succeeded.
        /// </summary>
        public void Setup(RootConfig rootConfig, ServerConfig config, SocketServerFactory socketServerFactory, params object[] unusedOptions)
        {
            listener.Prefixes.Add("http://" + (config.Ip == "Any" ? "+" : config.Ip) + ":" + config.Port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    _ = Serve(await listener.GetContextAsync());
                }
            });
        }

        async Task Serve(HttpListenerContext context)
        {
            WebSocketSession session = null;
            try
            {
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                session = new WebSocketSession { Socket = socket, RemoteEndPoint = context.Request.RemoteEndPoint };
                NewSessionConnected?.Invoke(session);
                var buffer = new byte[4096];
                var message = new MemoryStream();
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, default);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var data = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        NewMessageReceived?.Invoke(session, Encoding.UTF8.GetString(data));
                    }
                    else
                    {
                        NewDataReceived?.Invoke(session, data);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (session != null)
                {
                    session.Socket.Dispose();
                    SessionClosed?.Invoke(session, CloseReason.ConnectionClosed);
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
