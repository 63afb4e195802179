/*
 * Holds a live websocket to our servers and reconnects it until stopped. Run loops: askToken
 * fetches a fresh token, Session opens the socket with it, passes each whole text message to
 * heard, and returns why the connection ended, then Run waits by Backoff and tries again. Every
 * state change goes through changed. The socket field is the one piece shared with other threads:
 * Drop aborts it so the loop reconnects, while Stop also cancels the stop token so the loop ends.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Vellevan.Lobby;

/// <summary>A held open connection to our servers for the signals they push. It reconnects on its own, waiting
/// longer after each failure, hands over what arrives, and stops for good when another copy of the game takes the
/// session or the account is deleted.</summary>
internal sealed class LiveLink
{
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Silence is measured only from whole messages heard, not from pings sent, so 70 seconds with
    /// nothing arriving ends the session.
    /// </summary>
    private static readonly TimeSpan SilentAtMost = TimeSpan.FromSeconds(70);
    private static readonly TimeSpan OpenWithin = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Seconds to wait before reconnecting. The first failure waits 1 second, the second 2, and the
    /// fifth and every later one 15.
    /// </summary>
    private static readonly int[] Backoff = new int[] { 1, 2, 4, 8, 15 };
    private static readonly ArraySegment<byte> Ping = new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"type\":\"ping\"}"));
    private readonly Func<CancellationToken, Task<Reply>> askToken;
    private readonly string address;
    private readonly Action<string> heard;
    private readonly Action<LiveState, string> changed;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// Close codes that end the link for good, not just this one connection.
    /// </summary>
    private const int ReplacedCode = 4001;
    private const int DeletedCode = 4003;
    /// <summary>
    /// Written by Session on the loop and read by Drop and Stop from other threads.
    /// </summary>
    private volatile ClientWebSocket socket;

    public LiveLink(Func<CancellationToken, Task<Reply>> askToken, string address, Action<string> heard, Action<LiveState, string> changed)
    {
        this.askToken = askToken;
        this.address = address;
        this.heard = heard;
        this.changed = changed;
    }

    public void Start()
    {
        Task.Run(Run);
    }

    /// <summary>
    /// Only the current connection is aborted. Session then returns a broken reason, and because
    /// stop is not cancelled, Run waits and connects again.
    /// </summary>
    public void Drop()
    {
        try
        {
            socket?.Abort();
        }
        catch (Exception)
        {
        }
    }

    public void Stop()
    {
        // Cancelling comes before the abort, so the loop's cancellation checks end Run instead of
        // reconnecting.
        stop.Cancel();
        try
        {
            socket?.Abort();
        }
        catch (Exception)
        {
        }
    }

    private async Task Run()
    {
        int failures = 0;
        while (!stop.IsCancellationRequested)
        {
            changed(LiveState.Connecting, null);
            string reason;
            Reply answer;
            try
            {
                // A fresh token is asked for on every round, so a reconnect never reuses an old
                // one.
                answer = await askToken(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // A failed token request other than 401 falls through to the backoff wait, with the
            // server's error as the reason.
            if (!answer.Ok)
            {
                reason = answer.Error;
                if (answer.Status == 401)
                {
                    // Our servers no longer know this login: say so and stop.
                    changed(LiveState.Closed, reason);

                    return;
                }
            }
            else
            {
                DateTime opened = DateTime.UtcNow;
                (bool heardSomething, int code, string why) = await Session(LobbyJson.Str(answer.Body, "token") ?? "").ConfigureAwait(false);
                // This is checked before the close codes, so after Stop nothing more is reported
                // through changed.
                if (stop.IsCancellationRequested)
                {
                    break;
                }

                if (code == ReplacedCode)
                {
                    // Another copy of the game has taken the session: this one does not connect again.
                    changed(LiveState.Replaced, "this account is now playing in another copy of the game");

                    return;
                }

                if (code == DeletedCode)
                {
                    changed(LiveState.Closed, "this account was deleted");

                    return;
                }

                // The count resets only after a connection that both delivered a message and
                // lasted over 10 seconds. A socket that opens and dies at once keeps climbing the
                // backoff.
                if (heardSomething && DateTime.UtcNow - opened > TimeSpan.FromSeconds(10))
                {
                    failures = 0;
                }

                reason = why;
            }

            if (stop.IsCancellationRequested)
            {
                break;
            }

            // The wait is taken before the count goes up. With failures at 0 the wait is 0 and the
            // count becomes 1; the next failure reads Backoff[0] and waits 1 second.
            int wait = failures == 0 ? 0 : Backoff[Math.Min(failures - 1, Backoff.Length - 1)];
            failures++;
            changed(LiveState.Waiting, reason);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(wait), stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One connection till it ends: whether anything came over it, the code it was closed with if it was,
    /// and why it ended. Heard messages go to the screen; the connection is pinged to keep it alive, and counts as
    /// broken when nothing has been heard for too long.</summary>
    private async Task<(bool, int, string)> Session(string token)
    {
        ClientWebSocket ws = new ClientWebSocket();
        socket = ws;
        bool any = false;
        try
        {
            try
            {
                using (CancellationTokenSource opening = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    // The opening token is linked to stop, so either 15 seconds passing or Stop
                    // ends the connect attempt.
                    opening.CancelAfter(OpenWithin);
                    await ws.ConnectAsync(new Uri(address + "?token=" + Uri.EscapeDataString(token ?? "")), opening.Token).ConfigureAwait(false);
                }

                changed(LiveState.Open, null);
                byte[] buffer = new byte[8192];
                using (MemoryStream text = new MemoryStream())
                {
                    DateTime lastHeard = DateTime.UtcNow;
                    DateTime lastPing = DateTime.UtcNow;
                    Task<WebSocketReceiveResult> receiving = null;
                    while (!stop.IsCancellationRequested)
                    {
                        if (receiving == null)
                        {
                            // One receive is kept pending across rounds and is started again only
                            // once it completes, so a socket never has two receives at a time.
                            receiving = ws.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                        }

                        // The one-second delay lets the silence and ping checks run even while
                        // nothing arrives.
                        Task done = await Task.WhenAny(receiving, Task.Delay(1000)).ConfigureAwait(false);
                        if (done == receiving)
                        {
                            WebSocketReceiveResult result = await receiving.ConfigureAwait(false);
                            receiving = null;
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                return (any, (int) result.CloseStatus.GetValueOrDefault(),
                                    "the lobby closed the live connection (" + result.CloseStatusDescription + ")");
                            }

                            // Fragments pile up in text until EndOfMessage. Once more than
                            // 1,048,576 bytes have built up, the session ends rather than growing
                            // further.
                            text.Write(buffer, 0, result.Count);
                            if (text.Length > 1048576)
                            {
                                return (any, 0, "a message on the live connection was too long");
                            }

                            if (result.EndOfMessage)
                            {
                                // GetBuffer may be longer than the data, so only text.Length bytes
                                // are decoded.
                                string line = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int) text.Length);
                                text.SetLength(0);
                                any = true;
                                lastHeard = DateTime.UtcNow;
                                heard(line);
                            }
                        }

                        DateTime now = DateTime.UtcNow;
                        if (now - lastHeard > SilentAtMost)
                        {
                            return (any, 0, "the live connection went quiet");
                        }

                        if (now - lastPing >= PingEvery)
                        {
                            lastPing = now;
                            await ws.SendAsync(Ping, WebSocketMessageType.Text, true, stop.Token).ConfigureAwait(false);
                        }
                    }

                    // Reached only once stop is cancelled, so there is no reason to report.
                    return (any, 0, null);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException
                                                                || ex is IOException || ex is ObjectDisposedException
                                                                || ex is InvalidOperationException || ex is UriFormatException)
            {
                int code = 0;
                try
                {
                    // A close status the socket recorded before it broke is passed up, so Run can
                    // still act on ReplacedCode or DeletedCode.
                    code = (int) ws.CloseStatus.GetValueOrDefault();
                }
                catch (Exception)
                {
                }

                // After Stop the reason is null, because the break came from stopping.
                return (any, code, stop.IsCancellationRequested ? null : "the live connection broke: " + ex.GetBaseException().Message);
            }
        }
        finally
        {
            // Cleared before the abort and dispose, so a later Drop or Stop finds no socket to
            // touch.
            socket = null;
            try
            {
                ws.Abort();
            }
            catch (Exception)
            {
            }

            ws.Dispose();
        }
    }
}
