/*
 * Stores string settings in Unity PlayerPrefs under keys from Profile.Key, so each launch profile
 * keeps its own entries.
 */
using Vellevan.Lobby;
using UnityEngine;

namespace Vellevan
{
    /// <summary>Unity PlayerPrefs — local per-machine storage. Keys are
    /// profile-scoped.</summary>
    public sealed class PrefsKeep : IKeep
    {
        /// <summary>
        /// Returns null when the key is absent, which callers can tell apart from a stored empty
        /// string.
        /// </summary>
        public string Get(string key) =>
            PlayerPrefs.HasKey(Profile.Key(key)) ? PlayerPrefs.GetString(Profile.Key(key)) : null;

        /// <summary>
        /// A null value is stored as "", so a later Get returns "" rather than null.
        /// </summary>
        public void Set(string key, string value) => PlayerPrefs.SetString(Profile.Key(key), value ?? "");

        public void Delete(string key) => PlayerPrefs.DeleteKey(Profile.Key(key));

        /// <summary>
        /// Flushes pending Set and Delete changes to disk.
        /// </summary>
        public void Save() => PlayerPrefs.Save();
    }
}
