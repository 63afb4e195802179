using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The -shots run: the file lists the pictures the level tool asks for, one a line (its kind, the
    /// picture's file, then its fields, tab-separated). Once the level is joined and its world drawn
    /// round the player, each is taken by the player's camera with the map's labels and written as a
    /// PNG to its file: a "view" from its eye= looking at its at=, with its fov=; a "body", "pose" or
    /// "effect" from the side of an animal of its kind= where one stands, else of the player's place.
    /// The file then says what was taken, then "done" or "failed" and why. The game quits after.
    /// </summary>
    public sealed class Shots : MonoBehaviour
    {
        /// <summary>Set in code instead of <c>-shots</c> on the command line.</summary>
        public static string FileOverride;

        /// <summary>How long, at the most, it waits for the world round the player to be drawn.</summary>
        const float MostWaitForWorld = 120f;

        Game game;
        string file;
        string[] asked;

        public bool Finished { get; private set; }

        public void Begin(Game g, string output)
        {
            game = g;
            try
            {
                file = Path.GetFullPath(output);
                asked = File.ReadAllLines(file);
                File.WriteAllText(file, "vellevan shots 1\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException
                                        || why is ArgumentException || why is NotSupportedException)
            {
                Finish(output + " cannot be read and written: " + why.Message);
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
            var player = SceneOrigin.ToWorld(camera.transform.position);
            foreach (var line in asked)
            {
                var parts = line.Split('\t');
                var fields = parts.Skip(2).Select(f => f.Split('=')).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "");
                int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
                if (fields.TryGetValue("size", out var size))
                {
                    var sides = size.Split('x');
                    (w, h) = (int.Parse(sides[0], CultureInfo.InvariantCulture), int.Parse(sides[1], CultureInfo.InvariantCulture));
                }
                Vector3 eye, at;
                if (parts[0] == "view") (eye, at) = (Point(fields["eye"]), Point(fields["at"]));
                else
                {
                    at = Subject(fields.TryGetValue("kind", out var kind) ? kind : null, player) + Vector3.up;
                    eye = at + new Vector3(3f, 1f, 1f);
                }
                camera.fieldOfView = fields.TryGetValue("fov", out var fov) ? float.Parse(fov, CultureInfo.InvariantCulture) : 50f;
                game.player.HeldAt = new Pose(eye, Quaternion.LookRotation(at - eye));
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
                    try
                    {
                        File.WriteAllBytes(parts[1], picture.EncodeToPNG());
                        Say(string.Format("shot\t{0}\t{1} x {2}\t{3}", parts[0], w, h, parts[1]));
                    }
                    catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
                    {
                        Say(string.Format("not taken\t{0}\t{1}", parts[1], why.Message));
                    }
                    Destroy(picture);
                }
            }
            Finish(null);
        }

        static Vector3 Point(string text)
        {
            var n = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(n[0], n[1], n[2]);
        }

        /// <summary>Where an animal of the kind stands, in blocks; the player's place when none does.</summary>
        Vector3 Subject(string kind, Vector3 player)
        {
            int index = kind != null ? game.Client.Defs.AnimalIndex(kind) : -1;
            foreach (var animal in game.Client.Animals.Values)
                if (index >= 0 && animal.State.Kind == index)
                    return new Vector3(Fix.ToFloat(animal.State.X), Fix.ToFloat(animal.State.Y), Fix.ToFloat(animal.State.Z));
            return player;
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
