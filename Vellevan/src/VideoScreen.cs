using System;
using System.Collections.Generic;
using System.IO;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace Vellevan
{
   /// <summary>
   /// Plays the game's authored videos full-screen, one at a time, while the
   /// game is being played. Up to three more wait in line; any beyond that
   /// are dropped. Escape skips the video on screen, and a video that does
   /// not start in time is passed over. Nothing opens while the menu or the
   /// settings are up.
   /// </summary>
   [RequireComponent(typeof(UIDocument))]
   public sealed class VideoScreen : MonoBehaviour
   {
      public Game game;

      public const int MostWaiting = 3;

      /// <summary>
      /// How long a movie has to start before the window gives up on it.
      /// </summary>
      public const float StartSeconds = 10f;

      public const float Under = 0.2f;

      /// <summary>
      /// The window on screen, if any.
      /// </summary>
      public static bool Showing
      {
         get { return current != null && current.showing; }
      }

      /// <summary>
      /// Whether Escape belongs to the window this frame: while it shows,
      /// and on the frame a press skipped it.
      /// </summary>
      public static bool HoldsEscape
      {
         get { return Showing || Time.frameCount == escapeFrame; }
      }

      static VideoScreen current;

      static int escapeFrame = -1;

      VideoPlayer player;
      AudioSource sound;
      RenderTexture texture;
      readonly Queue<string> waiting = new Queue<string>();
      VisualElement layer;
      Image picture;
      bool showing;
      float began;

      /// <summary>
      /// The movies, counted where the window changes: Begun every authored
      /// movie that came on screen, Skipped the ones Escape ended early,
      /// Started those whose picture began.
      /// </summary>
      public static int Begun { get; private set; }

      public static string Last { get; private set; }

      public static int Skipped { get; private set; }

      public static int Started { get; private set; }

      void Awake()
      {
         sound = gameObject.AddComponent<AudioSource>();
         sound.playOnAwake = false;
         sound.spatialBlend = 0f;
         player = gameObject.AddComponent<VideoPlayer>();
         player.playOnAwake = false;
         player.source = VideoSource.Url;
         player.renderMode = VideoRenderMode.RenderTexture;
         player.isLooping = false;
         player.skipOnDrop = true;
         player.waitForFirstFrame = true;
         player.audioOutputMode = VideoAudioOutputMode.AudioSource;
         player.controlledAudioTrackCount = 1;
         player.EnableAudioTrack(0, true);
         player.SetTargetAudioSource(0, sound);
         player.prepareCompleted += Prepared;
         // Counts only when playback actually begins, so Begun minus Started is the number of
         // movies that came on screen but never ran.
         player.started += source => Started++;
         // Reaching the end of a non-looping clip closes the window; the next waiting video opens
         // on a later Update.
         player.loopPointReached += source => Close();
         // Any playback error closes the window rather than leaving a black layer up until the
         // start timeout.
         player.errorReceived += (source, message) =>
            {
               Debug.LogWarning("[Videos] " + Last + " could not be shown: " + message);
               Close();
            };
      }

      void OnEnable()
      {
         current = this;
      }

      void OnDisable()
      {
         // Closing first stops the player and frees the texture, so no half-shown layer survives a
         // disable.
         Close();
         waiting.Clear();
         // Only the live instance clears the static, so a second screen enabled later is not wiped
         // by an older one going away.
         if (current == this)
            current = null;
      }

      void Update()
      {
         // Outside play the queue is emptied, so videos revealed before a menu or lobby never play
         // afterwards.
         if (game == null || !game.Playing)
         {
            waiting.Clear();
            if (showing)
               Close();
            return;
         }
         // Every video the game hands over is queued; any beyond the three
         // already waiting are dropped.
         foreach (string video in game.Client.TakeVideos())
            if (waiting.Count < MostWaiting)
               waiting.Enqueue(video);

         if (showing)
         {
            // Volume is reapplied every frame so a settings change reaches a movie already
            // playing; settings hold 0 to 100.
            sound.volume = Settings.VolumeSounds / 100f;
            if (KeyBindings.EscapePressed())
            {
               Skip();
               return;
            }
            // A movie that never prepares is passed over after StartSeconds.
            if (!player.isPrepared && Time.unscaledTime - began > StartSeconds)
            {
               Debug.LogWarning(string.Format("[Videos] {0} did not start within {1:0} seconds: passed over",
                  Last, StartSeconds));
               Close();
            }
            return;
         }
         // Nothing opens while the menu or the settings are up.
         if (game.MenuOpen || game.SettingsOpen)
            return;
         // Begin can return without showing for a bad name or missing file, so the loop keeps
         // dequeuing until one opens or the queue is empty.
         while (!showing && waiting.Count > 0)
            Begin(waiting.Dequeue());
      }

      /// <summary>Escape ends the video on the spot and lets the game go on.</summary>
      public void Skip()
      {
         if (!showing)
            return;
         // Recording the frame lets HoldsEscape stay true for the rest of this frame, so the same
         // press does not also open the menu.
         escapeFrame = Time.frameCount;
         Skipped++;
         Close();
      }

      void Begin(string name)
      {
         string folder = game.Art != null ? game.Art.Folder : null;
         // A name that fails the check is dropped quietly, before any file path is built from it.
         if (string.IsNullOrEmpty(folder) || !Videos.IsName(name))
            return;
         string path = Path.Combine(folder, "videos", name + ".mp4");
         // An empty file is treated as missing, since the player would only sit unprepared until
         // the timeout.
         if (!File.Exists(path) || new FileInfo(path).Length == 0)
         {
            Debug.Log("[Videos] " + name + ": this game has no copy of " + Videos.PathOf(name) +
               ": passed over");
            return;
         }
         Begun++;
         Last = name;
         showing = true;
         // Taken before Prepare so the start timeout covers the whole preparation.
         began = Time.unscaledTime;
         Lay();
         sound.volume = Settings.VolumeSounds / 100f;
         // The player takes a URL, so the path is made absolute with forward slashes.
         player.url = Path.GetFullPath(path).Replace('\\', '/');
         player.Prepare();
      }

      void Lay()
      {
         VisualElement root = GetComponent<UIDocument>().rootVisualElement;
         // A full-screen black layer that takes pointer input, so clicks do not reach the game
         // beneath while a movie shows.
         layer = new VisualElement
         {
            name = "video",
            pickingMode = PickingMode.Position,
            style =
            {
               position = Position.Absolute,
               left = 0,
               right = 0,
               top = 0,
               bottom = 0,
               backgroundColor = Color.black,
            }
         };
         picture = new Image { name = "video-picture", scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
         picture.style.flexGrow = 1;
         layer.Add(picture);

         // A way out for a movie that cannot play here or will not run out.
         Label hint = Ui.Text("Esc: skip", 15, new Color(1, 1, 1, 0.9f), false, "video-skip");
         hint.style.position = Position.Absolute;
         hint.style.right = 24;
         hint.style.bottom = 18;
         hint.style.backgroundColor = new Color(0, 0, 0, 0.55f);
         hint.style.paddingLeft = 10;
         hint.style.paddingRight = 10;
         hint.style.paddingTop = 4;
         hint.style.paddingBottom = 4;
         hint.style.borderTopLeftRadius = 6;
         hint.style.borderTopRightRadius = 6;
         hint.style.borderBottomLeftRadius = 6;
         hint.style.borderBottomRightRadius = 6;
         hint.pickingMode = PickingMode.Ignore;
         layer.Add(hint);

         root.Add(layer);
         // Raised above everything already on the document so the movie covers the whole
         // interface.
         layer.BringToFront();
      }

      void Prepared(VideoPlayer source)
      {
         // Preparation can finish after Escape or the timeout closed the window; playing then
         // would run sound with no picture.
         if (!showing)
            return;
         // The frame's own pixels, each edge held between 16 and 4096.
         int width = (int)Mathf.Clamp(source.width, 16, 4096);
         int height = (int)Mathf.Clamp(source.height, 16, 4096);
         texture = new RenderTexture(width, height, 0);
         texture.name = "video " + Last;
         source.targetTexture = texture;
         if (picture != null)
            picture.image = texture;
         source.Play();
      }

      void Close()
      {
         showing = false;
         if (player != null)
         {
            player.Stop();
            player.targetTexture = null;
         }
         if (texture != null)
         {
            // Releasing and destroying frees the texture's memory; a new one is made for each
            // movie.
            texture.Release();
            Destroy(texture);
            texture = null;
         }
         layer?.RemoveFromHierarchy();
         layer = null;
         picture = null;
      }
   }
}
