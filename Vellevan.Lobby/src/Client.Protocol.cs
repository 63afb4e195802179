/*
 * Holds a lobby reply as a status code, error and reason text, a parsed body and a list of names
 * still awaited. Ok and Unreachable are both read from the status alone.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Lobby
{
    /// <summary>
    /// The lobby's reply to a request.
    /// </summary>
    public sealed class Reply
    {
        public int Status;
        public string Error;
        public string Reason;

        /// <summary>
        /// Any status from 200 through 299 counts as success.
        /// </summary>
        public bool Ok => Status >= 200 && Status < 300;

        /// <summary>
        /// Status 0, the field's default when nothing set it, reads as unreachable.
        /// </summary>
        public bool Unreachable => Status == 0;
        public Dictionary<string, object> Body = new Dictionary<string, object>();
        public List<string> WaitingFor = new List<string>();

        public override string ToString() => Ok ? $"{Status} ok" : $"{Status} {Reason}: {Error}";
    }
}
