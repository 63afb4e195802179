using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Vellevan
{
    /// <summary>Renders a camera off the screen and reads the pixels back.</summary>
    public static class Photo
    {
        /// <summary>A camera's picture, to pixels. The camera's own target is set aside for the render and
        ///     put back after it.</summary>
        public static Texture2D Take(Camera camera, int width, int height, int samples = 1)
        {
            // Rendered to an HDR target, then copied to an sRGB one that can be read back.
            var depth = new RenderTexture(width, height, 24, RenderTextureFormat.DefaultHDR) { antiAliasing = Mathf.Max(1, samples) };
            var read = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The camera's target is restored even though the render used another one, so it keeps
            // drawing where it did.
            RenderTexture saved = camera.targetTexture;
            camera.targetTexture = depth;
            camera.Render();
            camera.targetTexture = saved;
            // The blit converts the HDR picture to 8-bit sRGB, which RGB24 can read.
            Graphics.Blit(depth, read);

            RenderTexture savedActive = RenderTexture.active;
            // ReadPixels reads from the active target, so it is swapped in and then restored.
            RenderTexture.active = read;
            var pixels = new Texture2D(width, height, TextureFormat.RGB24, false);
            pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            pixels.Apply();
            RenderTexture.active = savedActive;
            depth.Release();
            read.Release();
            Object.DestroyImmediate(depth);
            Object.DestroyImmediate(read);
            return pixels;
        }

        /// <summary>A camera's picture without post-processing, as linear colours.</summary>
        public static Color[] Light(Camera camera, int width, int height)
        {
            var cameraData = camera.GetComponent<UniversalAdditionalCameraData>();
            bool post = cameraData && cameraData.renderPostProcessing;
            // Post-processing is turned off only for this render and restored to its prior state
            // afterwards.
            if (cameraData) cameraData.renderPostProcessing = false;

            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGBHalf);
            RenderTexture saved = camera.targetTexture;
            camera.targetTexture = target;
            camera.Render();
            camera.targetTexture = saved;
            if (cameraData) cameraData.renderPostProcessing = post;

            RenderTexture savedActive = RenderTexture.active;
            RenderTexture.active = target;
            // The last true marks the texture linear, so values are read without sRGB conversion.
            var pixels = new Texture2D(width, height, TextureFormat.RGBAFloat, false, true);
            pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            pixels.Apply();
            RenderTexture.active = savedActive;
            Color[] colours = pixels.GetPixels();
            Object.DestroyImmediate(pixels);
            target.Release();
            Object.DestroyImmediate(target);
            return colours;
        }
    }
}
