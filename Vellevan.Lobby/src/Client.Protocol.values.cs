/*
 * Defines a small string key-value store contract and an in-memory version backed by a dictionary
 * that lives only as long as the object.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Lobby
{
    public interface IKeep
    {
        string Get(string key);
        void Set(string key, string value);
        void Delete(string key);
        void Save();
    }

    public sealed class MemoryKeep : IKeep
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// A missing key reads as null rather than throwing.
        /// </summary>
        public string Get(string key) => values.TryGetValue(key, out string value) ? value : null;
        public void Set(string key, string value) => values[key] = value;
        /// <summary>
        /// Deleting an absent key does nothing.
        /// </summary>
        public void Delete(string key) => values.Remove(key);
        /// <summary>
        /// Nothing is persisted, so saving does nothing.
        /// </summary>
        public void Save() { }
    }
}
