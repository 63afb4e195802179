using System;
using System.Collections.Generic;
using Vellevan.Mods;
using Vellevan.Server;

namespace Vellevan.Host
{
    /// <summary>
    /// The game's own server, run inside the game: a <see cref="GameServer"/>
    /// with one open <see cref="Room"/> of the chosen mod, listening on a
    /// local port picked when it starts.
    ///
    /// The game joins it as it would any other server, over a real socket
    /// and with the same messages.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly ServerRunner runner;

        /// <summary>The port the game should join.</summary>
        public int Port { get; }

        public LocalServer(string modId, IDictionary<string, int> options = null, Action<string> warn = null)
        {
            // The mod is resolved before anything starts: a mod this build
            // does not carry must fail where the player can be told why.
            var mod = ModList.Find(modId)
                ?? throw new ArgumentException($"no mod '{modId}'");

            // One Log is shared by the server, the room and the runner, so all their warnings go
            // to the same caller.
            var log = new Log(warn);
            var server = new GameServer(new ServerConfig
            {
                Port = 0,
                Name = "This game",
                Loopback = true,
            }, log);

            // A single open room for the game's own client.
            var room = new Room("open", mod, options, server.TickRate, log);
            server.AddRoom(room, asDefault: true);

            runner = new ServerRunner(server, log);
            // Start's failure is turned into an exception, so a constructed LocalServer always has
            // a running server and a usable Port.
            if (!runner.Start())
                throw new InvalidOperationException("the game's own server could not start");

            // Read only after Start succeeds, since Port = 0 in the config asks for a free port
            // and the real one is known only once the server listens.
            Port = server.Port;
        }

        public void Dispose() => runner.Stop();

        private sealed class Log : ILog
        {
            private readonly Action<string> warn;
            public Log(Action<string> warn) { this.warn = warn; }
            /// <summary>
            /// Info lines are dropped; only warnings reach the caller, and none at all when warn is
            /// null.
            /// </summary>
            public void Info(string line) { }
            public void Warn(string line) => warn?.Invoke(line);
        }
    }
}
