/*
 * Holds the server's settings as public fields with defaults: network port, name, tick rate,
 * player cap, backend and key strings, timings in seconds, folders and a few switches. The code
 * here only stores values and does nothing with them.
 */
using System.Runtime.ExceptionServices;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server
{
    public sealed class ServerConfig
    {
        public int Port = 7778;

        public string Name = "Vellevan";

        public int TickRate = 60;
        public int MaxPlayers = 32;

        public string ServerId = "";

        public string Address = "";

        public string Region = "local";
        public string BackendUrl = "";
        public string ServerKey = "";

        public string TicketKey = "";

        public double HeartbeatSeconds = 5;

        public double EmptyMatchSeconds = 60;

        public string CacheFolder = "";

        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public string[] TestsFor = new string[0];

        public double AheadSeconds = 180;

        public double WorldEmptySeconds = 180;

        public string RescueFolder = "";

        public int SimulateLatency;

        public int SimulateLoss;

        public bool Driven;

        public int Seed;

        public bool Loopback;
    }
}
