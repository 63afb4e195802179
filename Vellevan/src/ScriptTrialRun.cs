using System;
using Vellevan.Scripting;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// With "-script-trial" on the command line, runs the scripting trial before the first scene,
    /// logs its report and quits with 0 when it passed and 1 when it failed.
    /// </summary>
    internal static class ScriptTrialRun
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Check()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-script-trial") < 0)
            {
                return;
            }
            // Runs before any scene loads, so the trial sees no game state.
            ScriptTrial.Report report = ScriptTrial.Run(20000L, 16777216L, 100d);
            Debug.Log(string.Format("[ScriptTrial] {0}\n{1}", report.Passed ? "passed" : "FAILED", report));
            Application.Quit(report.Passed ? 0 : 1);
        }
    }
}
