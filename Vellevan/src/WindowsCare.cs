using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Vellevan
{
    /// <summary>
    /// Looks after the window on Windows:
    ///  - other copies of Vellevan left running with no window are ended;
    ///  - a hidden or minimized window is shown and brought to the front;
    ///  - a window that ends up outside its own screen is put back on the main screen.
    /// </summary>
    public static class WindowsCare
    {
        private delegate bool EnumWindowsProc(IntPtr window, IntPtr data);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc found, IntPtr data);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr window, StringBuilder name, int most);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int how);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);
        const int ShowNormal = 1, Restore = 9;

        // Held by a copy running in batch mode to take pictures. It is a /named/
        // mutex, which is what lets the other copies tell it is one.
        static Mutex lookMutex;

        public static string LookMutexName(int process)
            => "Local\\Vellevan-look-" + process;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AtStart()
        {
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;

            // Subscribed before the batch-mode return, so a picture-taking copy is also ended
            // after quitting.
            Application.quitting += EndSoon;

            // A copy in batch mode takes pictures and has no window: it only holds
            // its look mutex, so that the other copies leave it running.
            if (Application.isBatchMode)
            {
                // The mutex is made without being owned: only its name has to exist for other
                // copies to find it. It is kept in a static field so it lasts as long as the
                // process does.
                try { lookMutex = new Mutex(false, LookMutexName(System.Diagnostics
                        .Process.GetCurrentProcess().Id)); }
                catch (Exception e) { Debug.Log("[WindowsCare] the picture-taking copy " +
                    "could not take its mutex: " + e.Message); }
                return;
            }

            // Runs before this copy's own window is looked at. This copy is never ended, since it
            // is skipped by its own id.
            EndOldWindowless();

            ShowIfHidden("at the start");

            var looker = new GameObject("windows care");
            // Hidden and not saved with the scene; it survives scene loads so the checks run in
            // the first frames whatever scene is loaded.
            looker.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(looker);
            looker.AddComponent<WindowCheck>();
        }

        /// <summary>
        /// Ends the process three seconds after the game quits, whatever is still
        /// running by then.
        /// </summary>
        static void EndSoon()
        {
            // The kill runs on a background thread, so it never holds the process open by itself;
            // if the process ends within the three seconds, the thread ends with it.
            var kill = new Thread(() => { Thread.Sleep(3000); try
                { Process.GetCurrentProcess().Kill(); } catch (Exception) { } });
            kill.IsBackground = true;
            kill.Name = "end after quitting";
            kill.Start();
        }

        /// <summary>
        /// Before the window of this copy is looked at: a copy of Vellevan still
        /// running /with no window at all/ for more than 30 seconds is ended, unless
        /// it is taking pictures.
        /// </summary>
        static void EndOldWindowless()
        {
            try
            {
                var self = Process.GetCurrentProcess();
                foreach (var other in Process.GetProcessesByName(self.ProcessName))
                {
                    try
                    {
                        // Only copies with no main window count; this copy and any copy with a
                        // window, shown or hidden, are never ended.
                        if (other.Id == self.Id || other.MainWindowHandle != IntPtr.Zero ||
                            OwnWindow(other.Id) != IntPtr.Zero) continue;
                        // A copy started 30 seconds ago or less may still be opening its window,
                        // so it is left alone.
                        if ((DateTime.Now - other.StartTime).TotalSeconds <= 30) continue;
                        if (TakingPictures(other.Id)) continue;
                        Debug.Log($"[WindowsCare] an earlier Vellevan ({other.Id}) was running with no " +
                            "window: ended");
                        other.Kill();
                    }
                    catch (Exception) { /* gone by now */ }
                    finally { other.Dispose(); }
                }
            }
            catch (Exception e)
            {
                Debug.Log("[WindowsCare] the other copies could not be looked at: " + e.Message);
            }
        }

        static bool TakingPictures(int process)
        {
            try
            {
                // The name is built from the other copy's process id, so only a copy that made its
                // own mutex in batch mode is kept; one with no such mutex is not taking pictures.
                if (!Mutex.TryOpenExisting(LookMutexName(process), out var m))
                    return false;
                m.Dispose();
                return true;
            }
            catch (Exception)
            {
                // Open but with no right to use it means a copy holding it, too: ending
                // a copy is the case to get wrong the safe way.
                return true;
            }
        }

        /// <summary>
        /// The given process's own Unity window, shown or hidden, found among the top-level
        /// windows by the process's id and the window's class name.
        /// </summary>
        static IntPtr OwnWindow(int process)
        {
            var own = (uint)process;
            var found = IntPtr.Zero;
            var className = new StringBuilder(64);
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var owner);
                if (owner != own) return true;
                className.Clear();
                // The buffer's capacity is passed as the most characters to write, so a longer
                // class name is cut short and does not match.
                GetClassName(window, className, className.Capacity);
                // Only Unity's own window, not what else the process may come to have.
                if (className.ToString() != "UnityWndClass") return true; // keep looking
                found = window;
                // Returning false stops the enumeration at the first match.
                return false;
            }, IntPtr.Zero);
            return found;
        }

        static void ShowIfHidden(string when)
        {
            try
            {
                var window = OwnWindow(Process.GetCurrentProcess().Id);
                if (window == IntPtr.Zero) return;            // no window yet
                bool hidden = !IsWindowVisible(window), minimized = IsIconic(window);
                if (!hidden && !minimized) return;            // already there
                // A minimized window needs Restore to get back its size and place; a window that
                // is only hidden is shown normally.
                ShowWindow(window, minimized ? Restore : ShowNormal);
                SetForegroundWindow(window);
                Debug.Log("[WindowsCare] " + when + " the window was " +
                    (hidden ? "hidden" : "minimized") + ": shown and brought to the front");
            }
            catch (Exception e) { Debug.Log($"[WindowsCare] the window could not " +
                $"be looked at {when}: {e.Message}"); }
        }

        sealed class WindowCheck : MonoBehaviour
        {
            int frames;

            void Update()
            {
                // Checked again at frame 3 and frame 10, since the window may be hidden or
                // minimized only after the first frames.
                if (++frames == 3) ShowIfHidden("a few frames in");
                if (frames < 10) return;

                // Once. Only a window in Windowed mode is checked: if it lies outside
                // its own screen, it is moved to the middle of the main screen.
                enabled = false;
                ShowIfHidden("ten frames in");
                try
                {
                    if (Screen.fullScreenMode != FullScreenMode.Windowed) return;
                    var at = Screen.mainWindowPosition;
                    var screen = Screen.mainWindowDisplayInfo;
                    int w = Screen.width, h = Screen.height;
                    // Counts as on its own screen while at least 80 pixels of the window stay
                    // inside on the left and right and bottom, and the top is above 20 pixels off.
                    // A 1280-wide window at x = -1100 stays put, one at x = -1250 is moved. A
                    // screen width of 0 or less gives no size to test against, so nothing is
                    // moved.
                    if (screen.width <= 0 ||
                        (at.x > -w + 80 && at.x < screen.width - 80 &&
                         at.y > -20 && at.y < screen.height - 80)) return;
                    var screens = new System.Collections.Generic.List<DisplayInfo>();
                    Screen.GetDisplayLayout(screens);
                    if (screens.Count == 0) return;
                    var main = screens[0];
                    var place = new Vector2Int(
                        Math.Max(0, (main.width - w) / 2), Math.Max(0, (main.height - h) / 2));
                    Debug.Log($"[WindowsCare] the window was at {at} outside its screen " +
                        $"({screen.width} x {screen.height}): moved to {place} on the main screen");
                    Screen.MoveMainWindowTo(ref main, place);
                }
                catch (Exception e) { Debug.Log("[WindowsCare] the window's place could not " +
                    "be looked at: " + e.Message); }
            }
        }
    }
}
