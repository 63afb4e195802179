using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The -shots run: once the level is joined and its world drawn round the player, pictures
    /// from the player's place looking north, east, south and west, and one from above, taken by
    /// the player's camera with the map's labels. Each goes beside the file as a PNG, and the file
    /// says what was taken, then "done" or "failed" and why. The game quits after.
    /// </summary>
    public sealed class Shots : MonoBehaviour
    {
        /// <summary>Set in code instead of <c>-shots</c> on the command line.</summary>
        public static string FileOverride;

        /// <summary>How long, at the most, it waits for the world round the player to be drawn.</summary>
        const float MostWaitForWorld = 120f;

        static readonly (string Name, float Yaw, float Pitch, float Up)[] Views =
        {
            ("north", 0f, 10f, 0f), ("east", 90f, 10f, 0f), ("south", 180f, 10f, 0f), ("west", 270f, 10f, 0f),
            ("above", 0f, 60f, Benchmark.Clearance),
        };

        Game game;
        string file;

        public bool Finished { get; private set; }

        public void Begin(Game g, string output)
        {
            game = g;
            try
            {
                file = Path.GetFullPath(output);
                File.WriteAllText(file, "vellevan shots 1\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException
                                        || why is ArgumentException || why is NotSupportedException)
            {
                file = null;
                Finish(output + " cannot be written: " + why.Message);
                return;
            }
            Application.runInBackground = true;
            StartCoroutine(Take());
        }

        public void Lost(string why) => Finish(why);

        IEnumerator Take()
        {
            while (!game.Playing) yield return null;
            var began = Time.realtimeSinceStartup;
            var view = game.worldView;
            // Two frames at least, so the view has placed the cubes round the eye in its queue.
            for (int frame = 0; frame < 2 || view && (view.ChunkCount == 0 || view.Waiting > 0); frame++)
            {
                if (Time.realtimeSinceStartup - began > MostWaitForWorld) break;
                yield return null;
            }
            var camera = game.player ? game.player.GetComponent<Camera>() : null;
            if (!camera)
            {
                Finish("no camera on the player");
                yield break;
            }
            var at = SceneOrigin.ToWorld(camera.transform.position);
            int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            foreach (var (name, yaw, pitch, up) in Views)
            {
                game.player.HeldAt = new Pose(at + Vector3.up * up, Quaternion.Euler(pitch, yaw, 0f));
                // The camera is put there in the frame's LateUpdate; the far view follows it the next.
                yield return null;
                yield return null;
                using (var labels = ShotLabels.Begin(game, camera, w, h))
                {
                    labels?.Keep();
                    var picture = Photo.Take(camera, w, h);
                    var pixels = picture.GetPixels32();
                    labels?.Over(pixels);
                    picture.SetPixels32(pixels);
                    picture.Apply();
                    var path = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + " " + name + ".png");
                    try
                    {
                        File.WriteAllBytes(path, picture.EncodeToPNG());
                        Say(string.Format("shot\t{0}\t{1} x {2}\t{3}", name, w, h, path));
                    }
                    catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
                    {
                        Say(string.Format("not taken\t{0}\t{1}", name, why.Message));
                    }
                    Destroy(picture);
                }
            }
            Finish(null);
        }

        void Finish(string failure)
        {
            // Reached from Lost and from the pictures' end; only the first call writes and quits.
            if (Finished) return;
            Finished = true;
            Say(failure == null ? "done" : "failed\t" + failure);
            Debug.Log("[Shots] " + (failure ?? "done"));
            StopAllCoroutines();
            if (game && game.player) game.player.HeldAt = null;
            if (!Application.isEditor) Application.Quit();
        }

        void Say(string line)
        {
            if (file == null) return;
            try
            {
                File.AppendAllText(file, line.Replace('\r', ' ') + "\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
            {
            }
        }
    }
}
