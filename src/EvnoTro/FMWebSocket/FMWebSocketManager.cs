using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace EvnoTro.FMWebSocket
{
    /// <summary>
    /// Joins (or creates) a room on the websocket relay at ws://IP:port and sends bytes to the room's
    /// other clients. Until Action_Close it keeps reconnecting and rejoining whenever the relay is
    /// not there. Relay protocol: text "join ROOM", answered "joined ROOM COUNT"; a binary message
    /// goes to every other client of the room (FMWebSocketSendType.Others).
    /// </summary>
    public class FMWebSocketManager : MonoBehaviour
    {
        [SerializeField]
        private string _ip = "127.0.0.1";

        [SerializeField]
        private int _port = 3000;

        [SerializeField]
        private string _roomName = "Room";

        private ClientWebSocket _webSocket;
        private CancellationTokenSource _cancellation;
        private Task _sending = Task.CompletedTask;

        public FMWebSocketConnectionStatus ConnectionStatus { get; private set; }

        public void Action_SetIP(string ip)
        {
            _ip = ip;
        }

        public void Action_JoinOrCreateRoom()
        {
            Action_Close();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            Task.Run(() => RunAsync(token));
        }

        public void Action_Close()
        {
            _cancellation?.Cancel();
            _webSocket?.Abort();
        }

        /// <summary>
        /// Sends to the room's other clients; a frame given while the previous one is still being
        /// sent is dropped, so a slow link gets the newest frames.
        /// </summary>
        public void SendToOthers(byte[] data)
        {
            var webSocket = _webSocket;
            if (webSocket == null || ConnectionStatus != FMWebSocketConnectionStatus.FMWebSocketConnected || !_sending.IsCompleted) return;
            _sending = webSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        private async Task RunAsync(CancellationToken token)
        {
            var buffer = new byte[8192];
            while (!token.IsCancellationRequested)
            {
                using (var webSocket = new ClientWebSocket())
                {
                    try
                    {
                        await webSocket.ConnectAsync(new Uri($"ws://{_ip}:{_port}"), token);
                        _webSocket = webSocket;
                        ConnectionStatus = FMWebSocketConnectionStatus.WebSocketReady;
                        var join = Encoding.UTF8.GetBytes("join " + _roomName);
                        await webSocket.SendAsync(new ArraySegment<byte>(join), WebSocketMessageType.Text, true, token);
                        while (true)
                        {
                            var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            if (result.MessageType == WebSocketMessageType.Close) break;
                            if (result.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(buffer, 0, result.Count).StartsWith("joined "))
                            {
                                ConnectionStatus = FMWebSocketConnectionStatus.FMWebSocketConnected;
                                Debug.Log($"FMWebSocket: joined room {_roomName} at {_ip}:{_port}");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The relay is not up (yet) or went away: try again below.
                    }
                    ConnectionStatus = FMWebSocketConnectionStatus.Disconnected;
                    _webSocket = null;
                }
                await Task.Delay(500);
            }
        }
    }
}
