using System;

namespace Vellevan
{
    /// <summary>
    /// How the game leaves the process. A host that embeds the game sets <see cref="Hook"/>
    /// to handle quitting its own way; with the hook unset the application quits.
    /// </summary>
    public static class Quitting
    {
        /// <summary>
        /// Called instead of quitting the application whenever it is set; null leaves the quit to
        /// Unity.
        /// </summary>
        public static Action Hook;

        public static void Quit()
        {
            UnityEngine.Debug.Log("[Vellevan] quitting");
            if (Hook != null) { Hook(); return; }
            UnityEngine.Application.Quit();
        }
    }
}
