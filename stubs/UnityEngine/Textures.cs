// Stand-in for Unity's textures and screen capture (not Unity): RGB pixels in memory, nearest-neighbour
// scaling, and a real PNG encoder. The captured screen is blank.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB,
    }

    public class Texture : Object
    {
        internal byte[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }

        public int width { get; }

        public int height { get; }

        /// <summary>
        /// This is always true in this stub. In Unity it depends on whether the texture keeps a
        /// readable copy of its data.
        /// </summary>
        public virtual bool isReadable => true;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
            : base(width, height)
        {
        }

        /// <summary>Copies from RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
            {
                Array.Copy(from.pixels, (((int)source.y + y) * from.width + (int)source.x) * 3, pixels, ((destY + y) * width + destX) * 3, (int)source.width * 3);
            }
        }

        /// <summary>
        /// This does nothing in the stub, since the pixels already live in memory. Unity's Apply
        /// uploads the changes to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
            : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled to dest's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
            {
                for (var x = 0; x < dest.width; x++)
                {
                    Array.Copy(source.pixels, ((y * source.height / dest.height) * source.width + x * source.width / dest.width) * 3, dest.pixels, (y * dest.width + x) * 3, 3);
                }
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// This gives a black texture of the screen size, not the rendered frame that Unity
        /// captures.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            var raw = new MemoryStream();
            using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                for (var y = 0; y < texture.height; y++)
                {
                    zlib.WriteByte(0);
                    zlib.Write(texture.pixels, y * texture.width * 3, texture.width * 3);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, texture.width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), texture.height);
            header[8] = 8;
            header[9] = 2;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 4];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 0);
            data.CopyTo(chunk, 4);
            var word = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            png.Write(word);
            png.Write(chunk);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(chunk));
            png.Write(word);
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }

            return ~crc;
        }
    }
}
