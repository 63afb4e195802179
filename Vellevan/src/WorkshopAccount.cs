using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Vellevan.Core;
using Vellevan.Lobby;
using UnityEngine;

namespace Vellevan
{
    // A workshop sign-in kept on disk for the signed-in account. It is checked every so often and
    // renewed from the backend when it is missing, belongs to another account or backend, or is
    // within a week of expiring. Where the system has file owners, the file is made owner only.
    public sealed class WorkshopAccount
    {
        public const string FileName = ".account.json";
        /// <summary>
        /// One week in seconds, so expiresAt and client.Now are compared as second counts.
        /// </summary>
        private const long RenewWithin = 604800L;
        private const float LookEvery = 60f;

        private float nextLook;
        private bool asking;

        public static string FilePath
        {
            get { return Path.Combine(Workshop.Home, FileName); }
        }

        public void Tick(LobbyClient client, float now)
        {
            if (asking || now < nextLook) return;
            if (client == null || !client.SignedIn || string.IsNullOrEmpty(client.AccountId)) return;
            // The next look is scheduled before any early return below, so a missing home or a
            // failed ask waits a full minute rather than retrying every tick.
            nextLook = now + LookEvery;

            // No home directory means no workshop on this copy, so there is nothing to keep in it;
            // and a tool somewhere without one should not be asking the backend to hand out tokens.
            if (!Directory.Exists(Workshop.Home)) return;

            if (Current(client)) return;
            Ask(client);
        }

        // Is there a saved token for this account from this backend that is still worth keeping.
        public static bool Current(LobbyClient client)
        {
            try
            {
                if (!File.Exists(FilePath)) return false;
                // The file is untrusted input: a parse that yields anything but an object gives
                // null, and the lookups below then either miss or throw into the catch, both
                // counting as not current.
                var parsed = Json.Parse(File.ReadAllText(FilePath)) as System.Collections.Generic.Dictionary<string, object>;
                return LobbyJson.Str(parsed, "accountId") == client.AccountId
                    && LobbyJson.Str(parsed, "backend") == client.Url
                    && !string.IsNullOrEmpty(LobbyJson.Str(parsed, "token"))
                    && LobbyJson.Long(parsed, "expiresAt", 0) > client.Now + RenewWithin;
            }
            catch (Exception)
            {
                // A damaged file is treated as absent, so the next answer rewrites it.
                return false;
            }
        }

        private async void Ask(LobbyClient client)
        {
            // Set before the first await so Tick, which bails out while this is true, cannot start
            // a second request for the same renewal.
            asking = true;
            try
            {
                Reply reply = await client.AskToolToken();
                if (!reply.Ok) return;
                string token = LobbyJson.Str(reply.Body, "token");
                string account = LobbyJson.Str(reply.Body, "accountId");
                // An answer for some other account than the one signed in now is dropped, so the
                // file never holds a token under a mismatched account id.
                if (string.IsNullOrEmpty(token) || account != client.AccountId) return;
                Write(client.Url, account, LobbyJson.Str(reply.Body, "nickname") ?? client.Nickname ?? "",
                    token, LobbyJson.Long(reply.Body, "expiresAt", 0));
            }
            catch (Exception error)
            {
                // Most likely the copy is off the network; the next looks keep asking until it is not.
                UnityEngine.Debug.LogWarning("[Workshop] could not sign the workshop in: " + error.GetType().Name);
            }
            finally
            {
                asking = false;
            }
        }

        public static void Write(string backend, string accountId, string nickname, string token, long expiresAt)
        {
            var json = new StringBuilder("{\n");
            json.Append("  \"backend\": ").Append(Json.Quote(backend ?? "")).Append(",\n");
            json.Append("  \"accountId\": ").Append(Json.Quote(accountId ?? "")).Append(",\n");
            json.Append("  \"nickname\": ").Append(Json.Quote(nickname ?? "")).Append(",\n");
            json.Append("  \"token\": ").Append(Json.Quote(token ?? "")).Append(",\n");
            json.Append("  \"expiresAt\": ").Append(expiresAt).Append("\n}\n");
            string file = FilePath;
            string fresh = file + ".new";
            // Written without a byte order mark so the saved text starts directly with the opening
            // brace.
            File.WriteAllText(fresh, json.ToString(), new UTF8Encoding(false));
            // Permissions are narrowed on the temporary file before it takes the real name, so the
            // token never sits under the final name with wider access.
            OwnerOnly(fresh);
            // Renaming only after the file is complete, so a copy cannot read it half written and
            // throw the sign-in away.
            if (File.Exists(file)) File.Replace(fresh, file, null);
            else File.Move(fresh, file);
        }

        public static void Forget()
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch (IOException)
            {
                // A copy still holding it open keeps it a little longer; it expires regardless.
            }
        }

        private static void OwnerOnly(string path)
        {
            if (Workshop.ThisOs == Workshop.Os.Windows) return;
            var psi = new ProcessStartInfo("/bin/chmod", "600 \"" + path + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (var process = Process.Start(psi))
            {
                if (process == null) return;
                // Waiting is capped at three seconds; past that the rename goes ahead whether or
                // not chmod has finished.
                process.WaitForExit(3000);
            }
        }
    }
}
