// Part of the stand-in for the Unity engine (not rebuilt; only the members the project calls, plus the driving part a host uses).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>There are no shader files: every name is found.</summary>
    public class Shader : Object
    {
        /// <summary>
        /// Unity returns null when no shader of that name is available; this stub makes a new
        /// Shader for any name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Properties are stored by name; unset ones read as (0, 0, 0, 0) and 0.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : new Color(0f, 0f, 0f, 0f);
        public float GetFloat(string name) => _floats.TryGetValue(name, out float value) ? value : 0f;
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>There is no framebuffer: a texture stays blank (all zero).</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "Texture2D: width and height must be positive");
            }
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        /// <summary>
        /// Unity copies the given rectangle of the active render target into the texture; this stub
        /// ignores every argument and leaves the pixels unchanged.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }

        /// <summary>A valid PNG of this size, 8-bit RGB for RGB24 and RGBA otherwise, all pixels 0.</summary>
        public byte[] EncodeToPNG()
        {
            int channels = format == TextureFormat.RGB24 ? 3 : 4;
            var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            putUInt(header, 0, (uint)width);
            putUInt(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(channels == 3 ? 2 : 6);
            writeChunk(output, "IHDR", header);
            var data = new MemoryStream();
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                // Each row is the filter byte 0 and then the (zero) pixels.
                var row = new byte[1 + width * channels];
                for (int y = 0; y < height; y++)
                {
                    zlib.Write(row);
                }
            }
            writeChunk(output, "IDAT", data.ToArray());
            writeChunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        private static uint[] _crcTable;

        private static void writeChunk(Stream output, string type, byte[] data)
        {
            var chunk = new byte[12 + data.Length];
            putUInt(chunk, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++)
            {
                chunk[4 + i] = (byte)type[i];
            }
            data.CopyTo(chunk, 8);
            putUInt(chunk, 8 + data.Length, crc32(chunk, 4, 4 + data.Length));
            output.Write(chunk);
        }

        /// <summary>CRC-32 as PNG uses it (reflected, polynomial 0xEDB88320).</summary>
        private static uint crc32(byte[] bytes, int offset, int count)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                _crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
            {
                crc = _crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        private static void putUInt(byte[] buffer, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                buffer[offset + i] = (byte)(value >> (24 - 8 * i));
            }
        }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public static class Resources
    {
        /// <summary>For Texture2D: Resources/path.png beside the running assembly, sized from its
        /// IHDR; null when the file is missing or is no PNG.</summary>
        public static T Load<T>(string path) where T : Object
        {
            // Unity looks the path up among assets in the project's Resources folders, of any
            // asset type; this stub reads only a .png file beside the running assembly and always
            // builds a Texture2D, whatever T is.
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (!File.Exists(file))
            {
                return null;
            }
            byte[] b = File.ReadAllBytes(file);
            if (b.Length < 33 || b[0] != 137 || b[1] != 'P' || b[2] != 'N' || b[3] != 'G' || b[12] != 'I' || b[13] != 'H' || b[14] != 'D' || b[15] != 'R')
            {
                return null;
            }
            int width = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], height = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            var format = b[25] == 2 ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            return width > 0 && height > 0 ? (T)(Object)new Texture2D(width, height, format, false) { name = Path.GetFileName(path) } : null;
        }
    }
}
