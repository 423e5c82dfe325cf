// Stand-in for the WebView2 SDK: a Chrome DevTools protocol client over the browser's WebSocket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class DevToolsConnection : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private int lastId;
        private volatile bool closed;

        /// <summary>Raised on the reading thread with the event's method and params.</summary>
        public event Action<string, Dictionary<string, object>> EventReceived;

        internal static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public async Task ConnectAsync(Uri uri)
        {
            await socket.ConnectAsync(uri, CancellationToken.None);
            _ = Task.Run(ReadLoopAsync);
        }

        public async Task<Dictionary<string, object>> SendAsync(string method, object parameters, string sessionId = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            if (closed) FailPending();
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new object() } };
            if (sessionId != null) message["sessionId"] = sessionId;
            byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(message));
            await sendLock.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sendLock.Release(); }
            return await reply.Task;
        }

        private async Task ReadLoopAsync()
        {
            byte[] buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var received = (Dictionary<string, object>)Json().DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    object id;
                    TaskCompletionSource<Dictionary<string, object>> reply;
                    if (received.TryGetValue("id", out id))
                    {
                        if (!pending.TryRemove((int)id, out reply)) continue;
                        object error;
                        if (received.TryGetValue("error", out error))
                            reply.SetException(new InvalidOperationException((string)((Dictionary<string, object>)error)["message"]));
                        else reply.SetResult((Dictionary<string, object>)received["result"]);
                    }
                    else if (EventReceived != null)
                        EventReceived((string)received["method"], (Dictionary<string, object>)received["params"]);
                }
            }
            catch (Exception)
            {
            }
            closed = true;
            FailPending();
        }

        private void FailPending()
        {
            foreach (int id in pending.Keys)
            {
                TaskCompletionSource<Dictionary<string, object>> reply;
                if (pending.TryRemove(id, out reply)) reply.TrySetException(new IOException("The browser closed the DevTools connection."));
            }
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }
}
