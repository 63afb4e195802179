/*
 * Starts VellevanServer in `--dev` mode as a child process and reads each line of its standard
 * output as a short status message. Those messages move the shared state from Starting to Ready or
 * Failed and set the write, wait, world, kept and note flags. Standard error lines are saved so
 * they can explain an early exit. Commands go to the host through standard input. Every field that
 * the process event threads and callers share is read and written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace Vellevan
{
    /// <summary>
    /// A level being tried out: a VellevanServer `--dev` serving it, on the port it names
    /// in its READY line.
    /// </summary>
    public sealed class DevServer : System.IDisposable
    {
        /// <summary>How long to wait for VellevanServer to start serving.</summary>
        private const double Patience = 20;

        /// <summary>How long to wait for it to stop when asked.</summary>
        private const int StopWaits = 3;

        /// <summary>How long to wait while it writes out a whole world's replays.</summary>
        private const int WorldStopWaits = 15;
        /// <summary>
        /// Seconds a `--build` host gets to stop, longer than the world and plain waits.
        /// </summary>
        private const int BuiltStopWaits = 30;
        /// <summary>
        /// Output, error and exit events run on other threads, so every shared field below is
        /// touched only while holding this lock.
        /// </summary>
        private readonly object gate = new();
        private readonly Process? process;
        /// <summary>
        /// Collects standard error lines; only the first four reach Problem, and only if the host
        /// exits while still starting.
        /// </summary>
        private readonly List<string> errors = new();
        /// <summary>
        /// Starts at construction; Now uses it to time out a start that never reaches READY.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Begins as Starting, the enum's default; it can move to Ready or Failed, and nothing
        /// moves it out of Failed.
        /// </summary>
        private State now;
        /// <summary>
        /// Stays 0 until a READY line is parsed.
        /// </summary>
        private int port;
        private string? problem;
        private bool disposed;
        private bool written;
        /// <summary>The level's id, for finding its file.</summary>
        public readonly string LevelId;
        /// <summary>
        /// Began as `--build`: asking it to stop waits longer, so the build can finish.
        /// </summary>
        public readonly bool Build;
        /// <summary>
        /// Set by the WORLD, WAITING, KEPT and NOTE lines in Said; none of them is ever reset.
        /// </summary>
        private bool world;
        private bool waiting;
        private int kept;
        private string? note;
        /// <summary>
        /// A start failure is not thrown; it becomes the Failed state with a message.
        /// </summary>
        public DevServer(string levelId, bool build = false, bool newWorld = false)
        {
            this.LevelId = levelId;
            this.Build = build;
            try
            {
                var started = new Process
                {
                    StartInfo = new ProcessStartInfo(Workshop.Runtime,
                        Workshop.Quote(Workshop.ServerProgram) + " --dev" + (build ? " --build" : "") + (newWorld ? " --new-world" : "") + " --name Workshop --game " +
                        Workshop.Quote(Workshop.LevelFile(levelId)))
                    {
                        WorkingDirectory = Workshop.Home,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    },
                    EnableRaisingEvents = true,
                };
                process = started;
                // Sets a .NET runtime variable that turns off the child's diagnostics features.
                started.StartInfo.EnvironmentVariables["DOTNET_EnableDiagnostics"] = "0";
                started.OutputDataReceived += (_, e) => Said(e.Data);
                started.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (gate)
                        {
                            errors.Add(e.Data);
                        }
                    }
                };
                // Exited is raised only because EnableRaisingEvents is set.
                started.Exited += (_, __) => Ended();
                started.Start();
                // Reading starts only after Start, and the handlers then run on pool threads.
                started.BeginOutputReadLine();
                started.BeginErrorReadLine();
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception ||
                error is InvalidOperationException || error is System.IO.IOException)
            {
                // Clearing the process makes Tell and Dispose do nothing for a host that never
                // started.
                process = null;
                Fail("The level could not be opened: " + error.Message);
            }
        }

        /// <summary>
        /// Handles one output line; a null line at end of stream falls through every check and is
        /// ignored.
        /// </summary>
        private void Said(string? line)
        {
            if (line == "WRITTEN")
            {
                lock (gate)
                {
                    written = true;
                }
                return;
            }
            if (line == "WAITING")
            {
                // The host waits for the go-ahead before going on.
                lock (gate)
                {
                    waiting = true;
                }
                return;
            }
            if (line != null && line.StartsWith("WORLD ", StringComparison.Ordinal))
            {
                lock (gate)
                {
                    world = true;
                }
                return;
            }
            if (line != null && line.StartsWith("KEPT ", StringComparison.Ordinal))
            {
                lock (gate)
                {
                    kept++;
                }
                return;
            }
            if (line != null && line.StartsWith("NOTE ", StringComparison.Ordinal))
            {
                lock (gate)
                {
                    // Keeps only the newest note, without its prefix: "NOTE saved" stores "saved".
                    note = line[5..];
                }
                return;
            }
            // NumberStyles.None accepts digits only after trimming: "READY 5123" gives 5123, while
            // "READY -1" or "READY x" is ignored.
            if (line == null || !line.StartsWith("READY ", StringComparison.Ordinal) ||
                !int.TryParse(line[6..].Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var number)) return;
            lock (gate)
            {
                // A READY that comes after a failure, or a second READY, changes nothing.
                if (now != State.Starting) return;
                port = number;
                now = State.Ready;
            }
        }

        /// <summary>
        /// Turns an exit into Failed with a reason; an exit after the state is already Failed keeps
        /// the earlier problem.
        /// </summary>
        private void Ended()
        {
            lock (gate)
            {
                if (now == State.Starting)
                {
                    problem = errors.Count > 0
                        ? string.Join("\n", errors.GetRange(0, Math.Min(4, errors.Count)))
                        : "The level could not be opened.";
                    now = State.Failed;
                }
                else if (now == State.Ready)
                {
                    problem = "The level's server stopped.";
                    now = State.Failed;
                }
            }
        }

        private void Fail(string why)
        {
            lock (gate)
            {
                problem = why;
                now = State.Failed;
            }
        }

        /// <summary>
        /// The timeout is checked only when this is read, with no timer: 20 s normally, or 35 s
        /// once WAITING has been seen. At 25 s a waiting host is still Starting.
        /// </summary>
        public State Now
        {
            get
            {
                lock (gate)
                {
                    if (now == State.Starting && clock.Elapsed.TotalSeconds > Patience +
                        (waiting ? WorldStopWaits : 0))
                    {
                        // A host waiting for the go-ahead gets more time.
                        problem = "The level took too long to open.";
                        now = State.Failed;
                    }
                    return now;
                }
            }
        }

        public int Port
        {
            get
            {
                lock (gate)
                {
                    return port;
                }
            }
        }

        public string? Problem
        {
            get
            {
                lock (gate)
                {
                    return problem;
                }
            }
        }

        /// <summary>Asks the host to write; Written turns true once it has.</summary>
        public void Hold()
        {
            // Cleared before sending, so a WRITTEN from an earlier request cannot be taken as the
            // answer to this one.
            lock (gate)
            {
                written = false;
            }
            Tell("write");
        }

        public bool Written
        {
            get
            {
                lock (gate)
                {
                    return written;
                }
            }
        }

        /// <summary>
        /// Answers a WAITING host; Waiting itself stays true afterwards.
        /// </summary>
        public void GoOn()
        {
            Tell("go on");
        }

        /// <summary>The host said it is running a whole world.</summary>
        public bool World
        {
            get
            {
                lock (gate)
                {
                    return world;
                }
            }
        }

        public bool Waiting
        {
            get
            {
                lock (gate)
                {
                    return waiting;
                }
            }
        }

        /// <summary>How many KEPT lines the host has reported.</summary>
        public int Kept
        {
            get
            {
                lock (gate)
                {
                    return kept;
                }
            }
        }

        public string? Note
        {
            get
            {
                lock (gate)
                {
                    return note;
                }
            }
        }

        /// <summary>
        /// Does nothing without a live process or after Dispose; write errors, such as from a host
        /// that has already exited, are swallowed.
        /// </summary>
        private void Tell(string line)
        {
            if (process == null || disposed) return;
            try
            {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }
            catch (Exception error) when (error is System.IO.IOException ||
                error is InvalidOperationException)
            {
            }
        }

        public enum State
        {
            Starting,
            Ready,
            Failed,
        }
        /// <summary>
        /// A second call, or a call for a host that never started, returns at once. Closing
        /// standard input is how the host is asked to stop.
        /// </summary>
        public void Dispose()
        {
            if (process == null || disposed) return;
            disposed = true;
            lock (gate)
            {
                // Marking a still-starting host as failed makes any late READY be ignored by Said.
                if (now == State.Starting) now = State.Failed;
            }
            try
            {
                process.StandardInput.Close();
            }
            catch (Exception error) when (error is System.IO.IOException ||
                error is InvalidOperationException)
            {
            }
            // Wait times in milliseconds: 30000 for a build, 15000 for a world, otherwise 3000;
            // Build takes precedence over World.
            var leaving = process;
            // A build's or a world's host gets longer to finish.
            var waits = (Build ? BuiltStopWaits : World ? WorldStopWaits : StopWaits) * 1000;
            // WaitForExit stays off the calling thread.
            Task.Run(() =>
            {
                try
                {
                    // Kills the host if it has not exited in time. The finally block disposes the
                    // Process whether or not the kill succeeds.
                    if (!leaving.WaitForExit(waits)) leaving.Kill();
                }
                catch (Exception error) when (error is InvalidOperationException ||
                    error is System.ComponentModel.Win32Exception)
                {
                }
                finally
                {
                    leaving.Dispose();
                }
            });
        }
    }
}
