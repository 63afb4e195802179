using Vellevan.Net;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// What the roster knows of one player's appearance — its look and its tint — looked up by id.
    /// </summary>
    public static class PlayerLooks
    {
        /// <summary>Whoever the roster knows by that id, if anyone.</summary>
        public static RosterEntry Entry(GameClient client, byte id)
        {
            if (client == null) return null;
            // A linear search over the roster; when an id comes up twice the first entry wins.
            foreach (var entry in client.Roster) if (entry.Id == id) return entry;
            return null;
        }

        /// <summary>
        /// The look name the roster gives that player; where it gives none, the skins' own one for
        /// that id, or nothing without skins.
        /// </summary>
        public static string Look(GameClient client, byte id, Skins skins)
        {
            var entry = Entry(client, id);
            // Look zero means none was sent and skips the name lookup; an empty name counts as
            // none too.
            var sent = entry != null && entry.Look > 0 && client.Defs != null ? client.Defs.LookNamed(entry.Look) : null;
            // Without skins the answer is an empty string, never null.
            if (string.IsNullOrEmpty(sent)) return skins ? skins.LookOf(id) : "";
            return sent;
        }

        /// <summary>That player's tint, if any — clear where there is none.</summary>
        public static Color Mark(GameClient client, byte id)
        {
            var entry = Entry(client, id);
            // Bit 24 says a tint was set at all, so black with the bit set is a real tint, while a
            // zero Tint gives clear.
            if (entry == null || (entry.Tint & 0x01000000) == 0) return Color.clear;
            var packed = entry.Tint;
            return new Color(((packed >> 16) & 0xFF) / 255f, ((packed >> 8) & 0xFF) / 255f, (packed & 0xFF) / 255f);
        }

        /// <summary>Whether that player's name is hidden.</summary>
        public static bool NameHidden(GameClient client, byte id)
            => Entry(client, id)?.NameHidden ?? false;
    }
}
