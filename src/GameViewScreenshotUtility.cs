/*
 * Captures the current screen as a texture, makes it CPU-readable if needed, and returns PNG
 * bytes, shrinking it first so neither side exceeds a maximum length. CaptureGameViewPng owns
 * every texture it receives or creates and destroys each one before returning.
 * CreateReadableCpuCopy and the resize step use the same technique: blit into a temporary
 * RenderTexture, make it active, and read it back with ReadPixels. A failed capture returns null
 * silently, while a failed copy or encode returns null and logs a warning.
 */
using System;
using UnityEngine;

/// <summary>
/// Full Game View screenshot via ScreenCapture (Editor + device).
/// </summary>
public static class GameViewScreenshotUtility
{
    /// <summary>
    /// Upper bound in pixels for each side of the encoded image; a capture within it on both sides
    /// is encoded at native size.
    /// </summary>
    public const int DefaultMaxDimension = 1024;

    /// <summary>Capture current Game View, downscaled to maxDimension. Encodes PNG from a readable GPU copy when needed.</summary>
    public static byte[] CaptureGameViewPng(int maxDimension = DefaultMaxDimension)
    {
        Texture2D capture = ScreenCapture.CaptureScreenshotAsTexture();
        // A null or zero-sized capture yields null, and a non-null empty texture is still
        // destroyed.
        if (capture == null || capture.width <= 0 || capture.height <= 0)
        {
            if (capture != null)
            {
                UnityEngine.Object.Destroy(capture);
            }

            return null;
        }

        // The captured texture may not be CPU-readable;
        // copy through RenderTexture + ReadPixels to get pixels we can encode.
        if (!capture.isReadable)
        {
            // The unreadable original is destroyed at once; if the copy failed, capture becomes
            // null and the method returns before the try, so the finally never sees it.
            Texture2D readable = CreateReadableCpuCopy(capture);
            UnityEngine.Object.Destroy(capture);
            capture = readable;
            if (capture == null)
            {
                return null;
            }
        }

        try
        {
            int width = capture.width;
            int height = capture.height;
            // Both sides already fit, so the full-size texture is encoded without resampling.
            if (width <= maxDimension && height <= maxDimension)
            {
                return capture.EncodeToPNG();
            }

            // A single factor taken from the tighter side keeps the aspect ratio: 1920x1080 with
            // max 1024 gives min(0.533, 0.948) = 0.533, so the output is 1024x576.
            float scale = Mathf.Min((float)maxDimension / width, (float)maxDimension / height);
            // Clamping to 1 stops a very thin image from rounding down to a zero-pixel side.
            int outWidth = Mathf.Max(1, Mathf.RoundToInt(width * scale));
            int outHeight = Mathf.Max(1, Mathf.RoundToInt(height * scale));

            RenderTexture rt = RenderTexture.GetTemporary(
                outWidth,
                outHeight,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            try
            {
                // Blit samples the capture into the smaller target, which performs the downscale
                // on the GPU.
                Graphics.Blit(capture, rt);
                // ReadPixels reads from RenderTexture.active, so the target is made active here
                // and the previous one is restored in the finally, even if reading throws.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D resized;
                try
                {
                    resized = new Texture2D(outWidth, outHeight, TextureFormat.RGB24, false);
                    resized.ReadPixels(new Rect(0, 0, outWidth, outHeight), 0, 0);
                    resized.Apply();
                }
                finally
                {
                    RenderTexture.active = previous;
                }

                byte[] png = resized.EncodeToPNG();
                UnityEngine.Object.Destroy(resized);
                return png;
            }
            finally
            {
                RenderTexture.ReleaseTemporary(rt);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[Screenshot] " + ex.Message);
            return null;
        }
        finally
        {
            // This runs on every exit after the try begins, including the early return, so the
            // capture or its readable copy is destroyed.
            if (capture != null)
            {
                UnityEngine.Object.Destroy(capture);
            }
        }
    }

    /// <summary>
    /// Returns a same-size RGB24 copy the CPU can read, produced by a round trip through a pooled
    /// render target; the caller owns the result, and on failure it gets null with a logged
    /// warning.
    /// </summary>
    private static Texture2D CreateReadableCpuCopy(Texture source)
    {
        int width = source.width;
        int height = source.height;
        RenderTexture rt = RenderTexture.GetTemporary(
            width,
            height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(source, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            try
            {
                Texture2D copy = new Texture2D(width, height, TextureFormat.RGB24, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                RenderTexture.active = previous;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[Screenshot] Readable copy failed: " + ex.Message);
            return null;
        }
        finally
        {
            // The temporary target goes back to the pool on success and on failure alike.
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
