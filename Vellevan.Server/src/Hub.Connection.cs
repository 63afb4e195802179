using System.Net.WebSockets;

namespace Vellevan.Server
{
    public sealed partial class Hub
    {
        /// <summary>
        /// One connection: opened with the server's key, hello said, pinged every <see cref="PingEvery"/> and read until
        /// it ends. Returns why it ended, or why it could not be made; <paramref name="had"/> says whether it was made.
        /// </summary>
        string Connection(out bool had)
        {
            had = false;
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("X-Server-Key", key);
            try
            {
                using (var c = new CancellationTokenSource(ConnectTimeout))
                    ws.ConnectAsync(uri, c.Token).GetAwaiter().GetResult();
            }
            catch (Exception e) { ws.Dispose(); return Words(e); }
            had = true;
            Interlocked.Increment(ref connections);
            Interlocked.Exchange(ref lastHeard, clock.ElapsedTicks);
            lock (sendLock) socket = ws;
            problem = null;
            log.Info($"hub: connected to {uri.Host}");
            string why = stopping ? "stopping" : !Send(Hello()) ? "the hello could not be sent" : null;
            if (why == null)
                using (new Timer(_ => Ping(ws), null, PingEvery, PingEvery))
                    why = Read(ws);
            lock (sendLock) socket = null;
            ws.Abort();
            ws.Dispose();
            return why;
        }
    }
}
