using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The coding agents a level is made with, and opening them in the workshop: Claude (Claude
    /// Code, in a terminal there) or Codex (in the ChatGPT app). Also opens a folder or a web page
    /// the way the computer does.
    /// </summary>
    public static class AgentApps
    {
        public enum Result { Opened, NoApp, Failed }

        public static bool IsCodex(string agent) => agent == "codex";
        /// <summary>The agent's command in a terminal.</summary>
        public static string Command(string agent) => IsCodex(agent) ? "codex" : "claude";
        /// <summary>The app the agent comes in.</summary>
        public static string AppName(string agent) => IsCodex(agent) ? "ChatGPT" : "Claude";
        public static string DownloadPage(string agent) =>
            IsCodex(agent) ? "https://openai.com/chatgpt/download/" : "https://claude.ai/download";

        static bool OnWindows => Workshop.ThisOs == Workshop.Os.Windows;

        /// <summary>Opens the agent in the workshop's folder; NoApp where it is not on this computer.</summary>
        public static Result Open(string agent, string home, out string problem)
        {
            problem = null;
            string app = Find(agent);
            if (app == null) return Result.NoApp;
            var start = new ProcessStartInfo(OnWindows ? (IsCodex(agent) ? app : "cmd.exe") : IsCodex(agent) ? "/usr/bin/open" : "/usr/bin/osascript");
            // Claude starts in a terminal of its own, in the workshop's folder.
            string[] words = IsCodex(agent) ? (OnWindows ? new string[0] : new[] { "-a", app, home })
                : OnWindows ? new[] { "/k", app }
                : new[] { "-e", $"tell application \"Terminal\" to do script \"cd \\\"{home}\\\" && \\\"{app}\\\"\"", "-e", "tell application \"Terminal\" to activate" };
            foreach (string word in words) start.ArgumentList.Add(word);
            start.WorkingDirectory = home;
            start.UseShellExecute = false;
            start.CreateNoWindow = !OnWindows;
            try
            {
                using (Process.Start(start)) { }
                return Result.Opened;
            }
            catch (Exception why) when (why is System.ComponentModel.Win32Exception || why is InvalidOperationException || why is IOException)
            {
                problem = "The agent could not be opened: " + why.Message;
                return Result.Failed;
            }
        }

        /// <summary>Opens a folder or a web page with what the computer opens it with.</summary>
        public static void OpenPlace(string place)
        {
            var linux = Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor;
            try
            {
                using (Process.Start(OnWindows ? new ProcessStartInfo(place) { UseShellExecute = true }
                    : new ProcessStartInfo(linux ? "xdg-open" : "/usr/bin/open") { ArgumentList = { place } })) { }
            }
            catch (Exception why) when (why is System.ComponentModel.Win32Exception || why is InvalidOperationException || why is IOException)
            {
                UnityEngine.Debug.LogWarning("[Workshop] " + place + " could not be opened: " + why.Message);
            }
        }

        /// <summary>Where the agent's app or command is, or null: the ChatGPT app for Codex; the claude command on the path or where its installer puts it.</summary>
        static string Find(string agent)
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (IsCodex(agent))
                return OnWindows ? Existing(Path.Combine(local, "Microsoft", "WindowsApps", "ChatGPT.exe"))
                    : Directory.Exists("/Applications/ChatGPT.app") ? "ChatGPT"
                    : Directory.Exists(Path.Combine(user, "Applications", "ChatGPT.app")) ? "ChatGPT" : null;
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (folder.Length == 0) continue;
                string found = OnWindows ? Existing(Path.Combine(folder, "claude.exe")) ?? Existing(Path.Combine(folder, "claude.cmd"))
                    : Existing(Path.Combine(folder, "claude"));
                if (found != null) return found;
            }
            return Existing(Path.Combine(user, ".local", "bin", OnWindows ? "claude.exe" : "claude"))
                ?? Existing(Path.Combine(user, ".claude", "local", OnWindows ? "claude.exe" : "claude"));
        }

        static string Existing(string path) => File.Exists(path) ? path : null;
    }
}
