/*
 * Each frame this takes the client's world and, every 0.2 seconds, finds up to 32 screens within
 * 320 blocks of the camera. It then decides which of their plays should run on four shared video
 * decoders, and draws and sounds the result. A decoder moves through Begin (prepare the file),
 * Prepared (seek to the time the server's tick gives and play) and Release (free the slot). Every
 * 2 seconds Draw pulls each running video back to server time, and it gives up on a video that has
 * not started within 10 seconds. The near list is filled by FindNear and read by ChooseVideos,
 * Draw and Listen, so a scan must run before the others use it. Screens showing the same play
 * share one decoder's texture and sound, and the static members read whichever instance was
 * enabled last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace Vellevan
{
    /// <summary>
    /// Draws the map's screens that lie near the camera and plays their videos on a few shared
    /// decoders, kept in step with the server's tick.
    /// </summary>
    public sealed class ScreensView : MonoBehaviour
    {
        /// <summary>
        /// While this is null or the game is not playing, LateUpdate sees no world, clears
        /// everything and returns.
        /// </summary>
        public Game game;

        /// <summary>How far the picture stands off the frame's face.</summary>
        private const float Lift = 0.012f;

        /// <summary>How deep the frame reaches behind the screen's plane.</summary>
        private const float Back = 0.0625f;

        /// <summary>
        /// Seconds between rescans of nearby screens and video choices; drawing still happens every
        /// frame from the last scan.
        /// </summary>
        private const float LookEvery = 0.2f;
        /// <summary>
        /// Seconds between drift checks of each ready decoder against server time.
        /// </summary>
        private const float MendEvery = 2f;

        /// <summary>Extra reach a screen keeps while its video is already playing.</summary>
        private const float Linger = 8f;

        /// <summary>
        /// Seconds a video may stray from server time before it is seeked back.
        /// </summary>
        private const double MostDrift = 1d;
        /// <summary>
        /// A decoder not Ready this many seconds after Begin gets its video marked broken.
        /// </summary>
        private const float StartSeconds = 10f;

        /// <summary>
        /// The instance last enabled; OnDisable clears it only if it still points at that instance.
        /// </summary>
        private static ScreensView current;

        /// <summary>
        /// The world seen last frame; a different world triggers Clear and drops both caches.
        /// </summary>
        private World of;
        /// <summary>
        /// Built once from pictures; used as the frame submesh and as the face of unlit screens,
        /// and destroyed in OnDestroy.
        /// </summary>
        private Material dark;
        /// <summary>
        /// Taken from PictureModels and only referenced, so it is not destroyed here.
        /// </summary>
        private Material pictures;
        private int drawnCount;

        /// <summary>
        /// Pool of views that grows to the largest near count and never shrinks; view i draws
        /// near[i].
        /// </summary>
        private readonly List<Shown> shown = new List<Shown>();
        /// <summary>
        /// Four slots, so at most four distinct plays are prepared or playing at once.
        /// </summary>
        private readonly Decoder[] decoders = new Decoder[4];
        /// <summary>
        /// Sorted nearest first and trimmed to 32 by FindNear.
        /// </summary>
        private readonly List<(double Distance, int Screen)> near = new List<(double Distance, int Screen)>();
        /// <summary>
        /// Length and aspect per video index, filled by Prepared, so ChooseVideos can skip a
        /// finished play without preparing it again.
        /// </summary>
        private readonly Dictionary<int, (double Length, float Aspect)> known = new Dictionary<int, (double Length, float Aspect)>();
        /// <summary>
        /// Video indexes that errored or failed to start; they are skipped until the world changes.
        /// </summary>
        private readonly HashSet<int> broken = new HashSet<int>();
        /// <summary>
        /// A negative value forces a scan on the next LateUpdate.
        /// </summary>
        private float lookedAt = -1f;

        public static int Drawn => current != null ? current.drawnCount : 0;

        public static int Playing
        {
            get
            {
                // Counts decoders that are Ready and not Over; it is zero when no instance is
                // enabled.
                int count = 0;
                if (current != null)
                {
                    foreach (Decoder decoder in current.decoders)
                    {
                        if (decoder.Ready && !decoder.Over)
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Counts every Begin call and is never reset here.
        /// </summary>
        public static int Begun { get; private set; }

        public static bool Lit(int screen)
        {
            // True only when an active view is drawing this screen with a lit decoder.
            return current != null && current.LitNow(screen);
        }

        public static AudioSource SoundOf(int screen)
        {
            // Returns the decoder sound that Listen placed at this screen, or null.
            return current != null ? current.SoundFor(screen) : null;
        }

        private void Awake()
        {
            // Decoders are made once here and reused for every play.
            for (int i = 0; i < decoders.Length; i++)
            {
                decoders[i] = MakeDecoder(i);
            }
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            // Frees decoders and hides views, but keeps pooled objects so enabling again reuses
            // them.
            Clear();
            if (current == this)
            {
                current = null;
            }
        }

        private void OnDestroy()
        {
            // Clear first releases decoder textures; the per-view mesh, picture material and root
            // are then destroyed.
            Clear();
            foreach (Shown view in shown)
            {
                if (view.Mesh)
                {
                    Destroy(view.Mesh);
                }
                if (view.Picture)
                {
                    Destroy(view.Picture);
                }
                if (view.Root)
                {
                    Destroy(view.Root);
                }
            }
            shown.Clear();
            if (dark)
            {
                Destroy(dark);
            }
        }

        private Decoder MakeDecoder(int index)
        {
            // The root is a child of this component and carries both the sound and the player.
            var root = new GameObject("screen video " + index);
            root.transform.SetParent(transform, false);
            var decoder = new Decoder { Root = root };

            decoder.Sound = root.AddComponent<AudioSource>();
            decoder.Sound.playOnAwake = false;
            // Fully 3D sound with linear rolloff, so the position, minDistance and maxDistance set
            // by Listen decide loudness; it falls to silence at maxDistance.
            decoder.Sound.spatialBlend = 1f;
            decoder.Sound.rolloffMode = AudioRolloffMode.Linear;
            decoder.Sound.dopplerLevel = 0f;

            decoder.Player = root.AddComponent<VideoPlayer>();
            decoder.Player.playOnAwake = false;
            decoder.Player.source = VideoSource.Url;
            decoder.Player.renderMode = VideoRenderMode.RenderTexture;
            // Lets the player drop frames to keep pace with time rather than fall behind.
            decoder.Player.skipOnDrop = true;
            decoder.Player.waitForFirstFrame = true;
            // Audio is routed through Sound so Listen can position it and set its volume.
            decoder.Player.audioOutputMode = VideoAudioOutputMode.AudioSource;
            decoder.Player.controlledAudioTrackCount = 1;
            decoder.Player.EnableAudioTrack(0, true);
            decoder.Player.SetTargetAudioSource(0, decoder.Sound);

            // The lambda captures this decoder, so the handler stays with the slot across every
            // play it hosts.
            decoder.Player.prepareCompleted += player => Prepared(decoder);
            decoder.Player.loopPointReached += player =>
            {
                // Only one-shot plays are stopped at the end; looping plays continue because Begin
                // set isLooping.
                if (decoder.Play.Once)
                {
                    decoder.Over = true;
                    decoder.Player.Stop();
                }
            };
            // The video is marked broken so ChooseVideos will not pick it again, and the slot is
            // freed.
            decoder.Player.errorReceived += (player, message) =>
            {
                Debug.LogWarning("[Screens] video " + VideoName(decoder.Play.Video) + " could not be played: " + message);
                broken.Add(decoder.Play.Video);
                Release(decoder);
            };
            return decoder;
        }

        private string VideoName(int video)
        {
            // Returns "?" when defs are missing or the index is outside OwnVideos.
            List<string> names = game != null && game.Client?.Defs != null ? game.Client.Defs.OwnVideos : null;
            if (names == null || video < 0 || video >= names.Count)
            {
                return "?";
            }
            return names[video];
        }

        private string FileOf(int video)
        {
            string folder = game != null && game.Art != null ? game.Art.Folder : null;
            string name = VideoName(video);
            // Returns null when there is no art folder, the name fails Videos.IsName, or the file
            // is missing or empty. For example, folder "art" and name "intro" resolve to
            // art/videos/intro.mp4.
            if (string.IsNullOrEmpty(folder) || !Videos.IsName(name))
            {
                return null;
            }
            // ChooseVideos queues only plays whose file resolves here, so Begin can pass the
            // result to GetFullPath.
            string path = Path.Combine(folder, "videos", name + ".mp4");
            if (!File.Exists(path) || new FileInfo(path).Length <= 0L)
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Needs game and its client; it is read only after LateUpdate has found a world.
        /// </summary>
        private double ServerTick => game.Client.ServerTick;

        private void LateUpdate()
        {
            World world = game != null && game.Playing ? game.Client.World : null;
            // Cached lengths and broken marks are keyed by video index, so they are dropped along
            // with the old world.
            if (world != of)
            {
                Clear();
                of = world;
                known.Clear();
                broken.Clear();
            }
            if (world == null || world.Screens.Count == 0)
            {
                return;
            }
            // Keeps looking each frame until PictureModels provides a material; nothing is drawn
            // without it.
            if (!pictures)
            {
                pictures = FindPictures();
            }
            if (!pictures)
            {
                return;
            }
            if (!dark)
            {
                dark = MakeDark();
            }
            Camera camera = Camera.main;
            if (!camera)
            {
                return;
            }
            // The camera position is converted with SceneOrigin.ToWorld so it can be compared with
            // the screens' block coordinates.
            Vector3 at = SceneOrigin.ToWorld(camera.transform.position);
            // A scan runs on the first frame after Clear, or once LookEvery seconds have passed.
            if (Time.unscaledTime - lookedAt >= LookEvery || lookedAt < 0f)
            {
                lookedAt = Time.unscaledTime;
                FindNear(world, at);
                ChooseVideos(world);
            }
            // Drawing and sound placement run every frame using the last scan's near list.
            Draw(world);
            Listen(world);
        }

        private static Material FindPictures()
        {
            PictureModels models = FindFirstObjectByType<PictureModels>();
            return models != null ? models.material : null;
        }

        private Material MakeDark()
        {
            // A copy of the pictures material with a plain white texture tinted almost black and
            // no glow.
            var material = new Material(pictures) { name = "screen dark" };
            material.SetTexture("_Tex", Texture2D.whiteTexture);
            material.SetColor("_Color", new Color(0.05f, 0.05f, 0.06f, 1f));
            material.SetFloat("_Glow", 0f);
            material.SetFloat("_Cutoff", -1f);
            material.SetFloat("_Smoothness", 0.55f);
            return material;
        }

        /// <summary>
        /// Distance from a point to the nearest spot on a screen's face, and whether the point is on
        /// the side the screen faces.
        /// </summary>
        private static double DistanceTo(MapScreen screen, Vector3 at, out bool inFront)
        {
            // Projects the offset onto the across axis, clamped to 0..Width, and onto height,
            // clamped to 0..Height, then measures to that nearest point. Example: corner (0,0,0),
            // across (1,0), Width 4, Height 3, camera (6,1,2) gives along 4, up 1, offset (2,0,2),
            // distance about 2.83.
            screen.Corner(out int cornerX, out int cornerY, out int cornerZ);
            screen.Across(out int acrossX, out int acrossZ);
            screen.Out(out int outX, out int outZ);
            double dx = at.x - cornerX;
            double dy = at.y - cornerY;
            double dz = at.z - cornerZ;
            double along = Math.Max(0d, Math.Min(screen.Width, dx * acrossX + dz * acrossZ));
            double up = Math.Max(0d, Math.Min(screen.Height, dy));
            double offX = dx - along * acrossX;
            double offY = dy - up;
            double offZ = dz - along * acrossZ;
            // The small negative tolerance still counts a camera standing on the screen's plane as
            // in front.
            inFront = dx * outX + dz * outZ > -0.05;
            return Math.Sqrt(offX * offX + offY * offY + offZ * offZ);
        }

        private void FindNear(World world, Vector3 at)
        {
            near.Clear();
            // Every screen in the world is measured on each scan.
            for (int i = 0; i < world.Screens.Count; i++)
            {
                double distance = DistanceTo(world.Screens[i], at, out _);
                if (distance <= 320d)
                {
                    near.Add((distance, i));
                }
            }
            near.Sort((x, y) => x.Distance.CompareTo(y.Distance));
            if (near.Count > 32)
            {
                near.RemoveRange(32, near.Count - 32);
            }
        }

        private void ChooseVideos(World world)
        {
            // Cleared so that only decoders matched in this pass count as wanted.
            foreach (Decoder decoder in decoders)
            {
                decoder.Wanted = false;
            }
            Camera camera = Camera.main;
            Vector3 at = camera ? SceneOrigin.ToWorld(camera.transform.position) : Vector3.zero;
            int kept = 0;
            var starting = new List<ScreenPlay>();
            // Near is sorted nearest first, so closer screens claim the limited decoders first.
            foreach ((double distance, int index) in near)
            {
                MapScreen screen = world.Screens[index];
                ScreenPlay play = screen.Play;
                if (!play.On || broken.Contains(play.Video))
                {
                    continue;
                }
                // Screens seen from behind never start or keep a video.
                DistanceTo(screen, at, out bool inFront);
                if (!inFront)
                {
                    continue;
                }
                Decoder playing = Find(in play);
                // A playing video lingers 8 blocks past Reach. For example, with Reach 24 it
                // starts within 24 and stops beyond 32, so it does not flicker at the edge.
                if (distance > screen.Reach + (playing != null ? Linger : 0f))
                {
                    continue;
                }
                // With a known length, a play whose time is negative (a finished one-shot) is
                // skipped; an unknown video is tried, and Prepared decides.
                if (known.TryGetValue(play.Video, out var video)
                    && play.At(ServerTick, game.Client.TickRate, video.Length) < 0d)
                {
                    continue;
                }
                // Several screens with the same play share one decoder; kept counts distinct
                // decoders only once.
                if (playing != null)
                {
                    if (!playing.Wanted)
                    {
                        playing.Wanted = true;
                        kept++;
                    }
                }
                else if (!starting.Exists(other => other.Same(in play))
                    && kept + starting.Count < decoders.Length
                    && FileOf(play.Video) != null)
                {
                    // A play is queued once, only while kept plus queued stays below four, and
                    // only if its file exists. For example, three kept and one queued fills every
                    // slot.
                    starting.Add(play);
                }
            }
            // Unwanted decoders are freed before starting, so their slots can take the queued
            // plays.
            foreach (Decoder decoder in decoders)
            {
                if (!decoder.Wanted && decoder.Play.On)
                {
                    Release(decoder);
                }
            }
            foreach (ScreenPlay play in starting)
            {
                // A slot whose Play is off is free; if none is left, the remaining queued plays
                // wait for a later scan.
                Decoder free = Array.Find(decoders, decoder => !decoder.Play.On);
                if (free == null)
                {
                    return;
                }
                Begin(free, play);
            }
        }

        private Decoder Find(in ScreenPlay play)
        {
            foreach (Decoder decoder in decoders)
            {
                // Matching is by play, not by screen, which lets several screens share one
                // decoder.
                if (decoder.Play.On && decoder.Play.Same(in play))
                {
                    return decoder;
                }
            }
            return null;
        }

        private void Begin(Decoder decoder, ScreenPlay play)
        {
            decoder.Play = play;
            decoder.Wanted = true;
            // The flags are reset because the slot may have held another play; Began feeds the
            // start timeout.
            decoder.Ready = decoder.Over = false;
            decoder.Began = Time.unscaledTime;
            decoder.Player.isLooping = !play.Once;
            // An absolute path with forward slashes; Prepare is asynchronous and finishes in
            // Prepared.
            decoder.Player.url = Path.GetFullPath(FileOf(play.Video)).Replace('\\', '/');
            decoder.Player.Prepare();
            Begun++;
        }

        private void Prepared(Decoder decoder)
        {
            // The decoder was released or reused while it was preparing, so there is nothing to
            // start.
            if (!decoder.Play.On)
            {
                return;
            }
            VideoPlayer player = decoder.Player;
            // Each side is clamped on its own, so 3840×2160 becomes 1920×1080; the aspect stored
            // below uses the real size and falls back to 16/9.
            int width = (int)Mathf.Clamp(player.width, 16f, 1920f);
            int height = (int)Mathf.Clamp(player.height, 16f, 1080f);
            known[decoder.Play.Video] = (player.length,
                player.width > 0u && player.height > 0u ? (float)player.width / player.height : 16f / 9f);
            double time = decoder.Play.At(ServerTick, game.Client.TickRate, player.length);
            // The play already ended by server time, so the decoder is marked Over and stays
            // silent.
            if (time < 0d)
            {
                decoder.Over = true;
                player.Stop();
                return;
            }
            // The texture is reused when its size matches; otherwise it is released and recreated.
            if (decoder.Texture == null || decoder.Texture.width != width || decoder.Texture.height != height)
            {
                if (decoder.Texture != null)
                {
                    decoder.Texture.Release();
                    Destroy(decoder.Texture);
                }
                decoder.Texture = new RenderTexture(width, height, 0) { name = "screen " + VideoName(decoder.Play.Video) };
            }
            player.targetTexture = decoder.Texture;
            // Starts at the server's position so every client shows the same moment.
            if (player.canSetTime)
            {
                player.time = time;
            }
            player.Play();
            decoder.Ready = true;
            decoder.Mended = Time.unscaledTime;
        }

        private void Release(Decoder decoder)
        {
            // Returns the slot to the free state; calling it on an already free slot only stops
            // the player again.
            decoder.Play = ScreenPlay.None;
            decoder.Ready = decoder.Over = decoder.Wanted = false;
            decoder.Nearest = -1;
            if (decoder.Player)
            {
                decoder.Player.Stop();
                decoder.Player.targetTexture = null;
            }
            if (decoder.Texture != null)
            {
                decoder.Texture.Release();
                Destroy(decoder.Texture);
                decoder.Texture = null;
            }
        }

        private void Clear()
        {
            foreach (Decoder decoder in decoders)
            {
                if (decoder != null)
                {
                    Release(decoder);
                }
            }
            foreach (Shown view in shown)
            {
                // Views are hidden but kept for reuse.
                view.Screen = -1;
                view.Lighting = null;
                if (view.Root)
                {
                    view.Root.SetActive(false);
                }
            }
            drawnCount = 0;
            near.Clear();
            // Forces a fresh scan on the next frame.
            lookedAt = -1f;
        }

        private void Draw(World world)
        {
            // Views are paired with near by position, so a change in order moves a view to another
            // screen and reshapes it.
            while (shown.Count < near.Count)
            {
                shown.Add(MakeShown(shown.Count));
            }
            drawnCount = near.Count;
            for (int i = 0; i < shown.Count; i++)
            {
                Shown view = shown[i];
                // Views beyond this scan's count are hidden and unlinked so LitNow ignores them.
                if (i >= near.Count)
                {
                    if (view.Root.activeSelf)
                    {
                        view.Root.SetActive(false);
                    }
                    view.Screen = -1;
                    view.Lighting = null;
                    continue;
                }
                int index = near[i].Screen;
                MapScreen screen = world.Screens[index];
                Decoder decoder = screen.Play.On ? Find(in screen.Play) : null;
                // Lit only when a decoder runs this exact play, has started, has not ended and has
                // a texture.
                bool lit = decoder != null && decoder.Ready && !decoder.Over && decoder.Texture != null;
                // An unlit face uses aspect 0 and fills the whole frame; once lit, the picture is
                // fitted to the video's aspect.
                float aspect = lit && known.TryGetValue(screen.Play.Video, out var video) ? video.Aspect : 0f;
                // The mesh is rebuilt only when the screen, its size or the aspect changes.
                if (view.Screen != index || view.Width != screen.Width || view.Height != screen.Height
                    || Math.Abs(view.Aspect - aspect) > 0.001f)
                {
                    Shape(view, screen, aspect);
                }
                view.Screen = index;
                view.Lighting = lit ? decoder : null;
                screen.Corner(out int x, out int y, out int z);
                // Mesh vertices are relative to the corner, so only the root moves.
                view.Root.transform.position = SceneOrigin.OfBlocks(x, y, z);
                if (!view.Root.activeSelf)
                {
                    view.Root.SetActive(true);
                }
                if (lit)
                {
                    view.Picture.SetTexture("_Tex", decoder.Texture);
                }
                // The material array is replaced only when the face changes; slot order matches
                // submesh 0 (picture) and 1 (frame).
                Material face = lit ? view.Picture : dark;
                if (view.Showing != face)
                {
                    view.Renderer.sharedMaterials = new[] { face, dark };
                    view.Showing = face;
                }
            }
            foreach (Decoder decoder in decoders)
            {
                if (!decoder.Play.On || decoder.Over)
                {
                    continue;
                }
                if (!decoder.Ready)
                {
                    // A video that does not start in time is treated like an error: marked broken
                    // and freed.
                    if (Time.unscaledTime - decoder.Began > StartSeconds)
                    {
                        Debug.LogWarning(string.Format("[Screens] video {0} did not start within {1:0} seconds",
                            VideoName(decoder.Play.Video), StartSeconds));
                        broken.Add(decoder.Play.Video);
                        Release(decoder);
                    }
                    continue;
                }
                // Throttles correction to once per MendEvery seconds per decoder.
                if (Time.unscaledTime - decoder.Mended < MendEvery)
                {
                    continue;
                }
                decoder.Mended = Time.unscaledTime;
                double length = decoder.Player.length;
                double time = decoder.Play.At(ServerTick, game.Client.TickRate, length);
                if (time < 0d)
                {
                    decoder.Over = true;
                    decoder.Player.Stop();
                    continue;
                }
                // For loops, drift wraps around. For example, with length 60, player time 59.5 and
                // target 0.5, drift is min(59, 1) = 1, which is not above MostDrift, so there is
                // no seek.
                double drift = Math.Abs(decoder.Player.time - time);
                if (!decoder.Play.Once && length > 0d)
                {
                    drift = Math.Min(drift, length - drift);
                }
                if (drift > MostDrift && decoder.Player.canSetTime)
                {
                    decoder.Player.time = time;
                }
            }
        }

        private Shown MakeShown(int index)
        {
            var root = new GameObject("screen " + index);
            root.transform.SetParent(transform, false);
            var view = new Shown
            {
                Root = root,
                Mesh = new Mesh { name = "screen " + index }
            };
            // Marked dynamic because Shape rebuilds the mesh whenever the screen or aspect
            // changes.
            view.Mesh.MarkDynamic();
            root.AddComponent<MeshFilter>().sharedMesh = view.Mesh;
            view.Renderer = root.AddComponent<MeshRenderer>();
            view.Renderer.shadowCastingMode = ShadowCastingMode.On;
            // Each view has its own picture material because each shows its own decoder's texture.
            view.Picture = new Material(pictures) { name = "screen picture " + index };
            view.Picture.SetFloat("_Glow", 1f);
            view.Picture.SetFloat("_Cutoff", -1f);
            view.Picture.SetFloat("_Smoothness", 0.4f);
            // Views start hidden until Draw assigns them a screen.
            root.SetActive(false);
            return view;
        }

        /// <summary>
        /// Builds a screen's mesh: the picture, fitted to the video's aspect, on the first submesh,
        /// and the frame box around it on the second.
        /// </summary>
        private static void Shape(Shown view, MapScreen screen, float aspect)
        {
            view.Width = screen.Width;
            view.Height = screen.Height;
            view.Aspect = aspect;
            screen.Across(out int acrossX, out int acrossZ);
            screen.Out(out int outX, out int outZ);
            var across = new Vector3(acrossX, 0f, acrossZ);
            var outward = new Vector3(outX, 0f, outZ);
            Vector3 up = Vector3.up;
            float width = screen.Width;
            float height = screen.Height;
            float pictureWidth = width;
            float pictureHeight = height;
            // Letterboxes the picture inside the frame. For example, a 4×3 frame with aspect 16/9
            // has 1.33 < 1.78, so the height becomes 4 / 1.78 = 2.25.
            if (aspect > 0f)
            {
                if (width / height > aspect)
                {
                    pictureWidth = height * aspect;
                }
                else
                {
                    pictureHeight = width / aspect;
                }
            }
            // Centres the picture; in the example above bottom is (3 − 2.25) / 2 = 0.375.
            float left = (width - pictureWidth) / 2f;
            float bottom = (height - pictureHeight) / 2f;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();

            Vector3 P(float x, float y, float depth)
            {
                // Local coordinates: x runs along the screen, y up, and depth outward from its
                // face.
                return across * x + up * y + outward * depth;
            }

            void Quad(List<int> into, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal,
                Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3)
            {
                // If the cross product of the first two edges points against the given normal,
                // swapping p1 and p3 with their UVs flips the winding while keeping the texture
                // mapping.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) < 0f)
                {
                    (p1, p3) = (p3, p1);
                    (u1, u3) = (u3, u1);
                }
                int start = vertices.Count;
                vertices.Add(p0);
                vertices.Add(p1);
                vertices.Add(p2);
                vertices.Add(p3);
                for (int i = 0; i < 4; i++)
                {
                    normals.Add(normal);
                }
                uvs.Add(u0);
                uvs.Add(u1);
                uvs.Add(u2);
                uvs.Add(u3);
                into.Add(start);
                into.Add(start + 1);
                into.Add(start + 2);
                into.Add(start);
                into.Add(start + 2);
                into.Add(start + 3);
            }

            var picture = new List<int>();
            var frame = new List<int>();
            Vector2 none = Vector2.zero;
            // The frame's front sits 0.006 out, and the picture at Lift sits 0.006 further, so the
            // picture stays in front of the frame.
            const float Face = 0.006f;
            Quad(picture, P(left, bottom, Lift), P(left, bottom + pictureHeight, Lift),
                P(left + pictureWidth, bottom + pictureHeight, Lift), P(left + pictureWidth, bottom, Lift), outward,
                new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            // Six faces form a closed box from −Back to Face: front, back, both sides, top and
            // bottom.
            Quad(frame, P(0f, 0f, Face), P(0f, height, Face), P(width, height, Face), P(width, 0f, Face), outward, none, none, none, none);
            Quad(frame, P(0f, 0f, -Back), P(width, 0f, -Back), P(width, height, -Back), P(0f, height, -Back), -outward, none, none, none, none);
            Quad(frame, P(0f, 0f, -Back), P(0f, height, -Back), P(0f, height, Face), P(0f, 0f, Face), -across, none, none, none, none);
            Quad(frame, P(width, 0f, -Back), P(width, 0f, Face), P(width, height, Face), P(width, height, -Back), across, none, none, none, none);
            Quad(frame, P(0f, height, -Back), P(width, height, -Back), P(width, height, Face), P(0f, height, Face), up, none, none, none, none);
            Quad(frame, P(0f, 0f, -Back), P(0f, 0f, Face), P(width, 0f, Face), P(width, 0f, -Back), -up, none, none, none, none);

            Mesh mesh = view.Mesh;
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // Two submeshes pair with the two materials Draw assigns, picture first and frame
            // second.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(picture, 0);
            mesh.SetTriangles(frame, 1);
            mesh.RecalculateBounds();
        }

        private bool LitNow(int screen)
        {
            foreach (Shown view in shown)
            {
                if (view.Screen == screen && view.Root && view.Root.activeSelf)
                {
                    // The first active view of the screen decides; an unlit view answers false.
                    return view.Lighting != null;
                }
            }
            return false;
        }

        /// <summary>Places each playing video's sound at the nearest screen showing it.</summary>
        private void Listen(World world)
        {
            Camera camera = Camera.main;
            Vector3 at = camera ? SceneOrigin.ToWorld(camera.transform.position) : Vector3.zero;
            // The sound setting is divided by 100 and cut to a fifth while VideoScreen.Showing.
            float volume = Settings.VolumeSounds / 100f * (VideoScreen.Showing ? 0.2f : 1f);
            double middleX = 0d, middleY = 0d, middleZ = 0d;
            foreach (Decoder decoder in decoders)
            {
                // Reset every frame, so SoundFor only finds screens matched in this frame.
                decoder.Nearest = -1;
                if (!decoder.Ready || decoder.Over)
                {
                    // Stops sound left running after the player itself has stopped.
                    if (decoder.Sound.isPlaying && !decoder.Player.isPlaying)
                    {
                        decoder.Sound.Stop();
                    }
                    continue;
                }
                double nearest = double.MaxValue;
                // Only screens in the current near list are considered, and the closest one
                // showing this play wins.
                foreach ((double _, int index) in near)
                {
                    MapScreen screen = world.Screens[index];
                    if (screen.Play.Same(in decoder.Play))
                    {
                        double distance = DistanceTo(screen, at, out _);
                        if (distance < nearest)
                        {
                            nearest = distance;
                            decoder.Nearest = index;
                        }
                    }
                }
                // If no near screen shows the play, it keeps running but is muted.
                if (decoder.Nearest < 0)
                {
                    decoder.Sound.volume = 0f;
                    continue;
                }
                MapScreen heard = world.Screens[decoder.Nearest];
                heard.Middle(out middleX, out middleY, out middleZ);
                heard.Out(out int outX, out int outZ);
                // The sound sits half a block out from the screen's middle, on the side it faces.
                decoder.Root.transform.position = SceneOrigin.OfBlocks((float)middleX + outX * 0.5f, (float)middleY, (float)middleZ + outZ * 0.5f);
                // Full volume holds within half the larger side, at least 2. For example, a 6×4
                // screen gives 3; with linear rolloff the sound fades to nothing at Reach.
                decoder.Sound.minDistance = Mathf.Max(2f, Mathf.Max(heard.Width, heard.Height) / 2f);
                decoder.Sound.maxDistance = heard.Reach;
                // For example, a setting of 80 (not Showing) and screen volume 5 give 0.8 × 5 / 10
                // = 0.4.
                decoder.Sound.volume = volume * heard.Volume / 10f;
            }
        }

        private AudioSource SoundFor(int screen)
        {
            foreach (Decoder decoder in decoders)
            {
                // Only the screen Listen chose as nearest for a decoder gets its sound.
                if (decoder.Ready && !decoder.Over && decoder.Nearest == screen)
                {
                    return decoder.Sound;
                }
            }
            return null;
        }

        /// <summary>
        /// A pooled view; Width, Height and Aspect record what its mesh was last built for.
        /// </summary>
        private sealed class Shown
        {
            public GameObject Root;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Material Picture;
            public int Width;
            public int Height;
            public float Aspect;
            /// <summary>
            /// The decoder currently lighting this view, or null when its face is dark.
            /// </summary>
            public Decoder Lighting;
            public Material Showing;
            /// <summary>
            /// −1 means the view draws no screen.
            /// </summary>
            public int Screen = -1;
        }

        /// <summary>
        /// A reusable video slot. Play off means free, Ready means prepared and playing, and Over
        /// means the play ended.
        /// </summary>
        private sealed class Decoder
        {
            public GameObject Root;
            public VideoPlayer Player;
            public AudioSource Sound;
            public RenderTexture Texture;
            public bool Ready;
            public bool Over;
            public bool Wanted;
            public float Began;
            /// <summary>
            /// Unscaled time of the last drift check.
            /// </summary>
            public float Mended;
            public ScreenPlay Play = ScreenPlay.None;
            /// <summary>
            /// Index of the nearest screen showing this play, or −1; set by Listen.
            /// </summary>
            public int Nearest = -1;
        }
    }
}
