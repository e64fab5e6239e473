// Stand-in for the Unity engine (UnityEngine): rendering - shaders, materials, property blocks,
// renderers, lights, particle systems, cameras and textures. There is no renderer: these keep
// their values, and a picture taken is a blank image of the asked size, encoded as a real PNG.
// Plain code so the plugin can run without Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class Shader : Object
    {
        // Any name gives a shader; there is nothing to compile.
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        // A property exists once it has been set.
        public bool HasProperty(string name)
        {
            return _colors.ContainsKey(name);
        }

        public Color GetColor(string name)
        {
            return _colors.TryGetValue(name, out Color c) ? c : default;
        }

        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }

    public class Renderer : Component
    {
        // The renderer's own values, replaced whole by SetPropertyBlock and never changed in
        // place, so a copy made by Instantiate can share them safely.
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.floats.Clear();
            dest.colors.Clear();
            foreach (var kv in _floats) dest.floats[kv.Key] = kv.Value;
            foreach (var kv in _colors) dest.colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _floats = new Dictionary<string, float>(properties.floats);
            _colors = new Dictionary<string, Color>(properties.colors);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
        public Transform rootBone;
    }

    public class Light : Behaviour
    {
    }

    public class ParticleSystem : Component
    {
        private bool _playing;

        // Effects show in the output as a line each. Playing a system that is already playing does
        // nothing, as in Unity; nothing here stops one, so each system prints once.
        public void Play(bool withChildren)
        {
            StartPlaying();
            if (!withChildren) return;
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(child, this)) child.StartPlaying();
            }
        }

        internal override void ResetCopy()
        {
            _playing = false;
        }

        private void StartPlaying()
        {
            if (_playing) return;
            _playing = true;
            Console.Out.WriteLine("[effect] " + gameObject.name + " at " + transform.position);
        }
    }

    public enum CameraClearFlags
    {
        SolidColor
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public bool allowHDR;
        public RenderTexture targetTexture;
        public float aspect;

        // The first live, enabled camera on an active object, in the order they were made.
        public static Camera main
        {
            get
            {
                foreach (Component c in Engine.Components)
                {
                    if (c is Camera cam && cam.enabled && cam.gameObject.activeInHierarchy) return cam;
                }
                return null;
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            allowHDR = other.allowHDR;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        public void Render()
        {
            // There is no renderer: nothing is drawn, so a target texture keeps its blank pixels,
            // and without one there is nowhere to draw at all.
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            // A real render texture can't be created with a zero size, and Unity throws for it.
            if (width < 1 || height < 1) throw new ArgumentException("RenderTexture.Create failed: width and height must be larger than 0.");
            this.width = width;
            this.height = height;
        }

        public int antiAliasing;

        public static RenderTexture active { get; set; }

        public void Release()
        {
            // No video memory was ever taken, so there is nothing to give back.
        }
    }

    public enum TextureFormat
    {
        RGB24,
        RGBA32
    }

    public class Texture2D : Texture
    {
        private static readonly uint[] CrcTable = MakeCrcTable();

        private readonly TextureFormat _format;

        // The mip chain is not kept: only the top level is ever read back, as a PNG.
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _format = format;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Nothing was ever drawn into the active render texture, so the pixels stay blank and
            // there is nothing to copy.
        }

        public void Apply()
        {
            // There is no GPU copy to upload the pixels to.
        }

        // A real PNG of the texture's size: blank pixels, 8 bits per channel, RGBA or RGB.
        public byte[] EncodeToPNG()
        {
            int channels = _format == TextureFormat.RGBA32 ? 4 : 3;
            // Each row is a filter byte (0: none) followed by the row's pixels, all zero.
            var raw = new byte[(width * channels + 1) * height];
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);

            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(channels == 4 ? 6 : 2);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head, 0, 8);
            png.Write(data, 0, data.Length);
            // The CRC covers the chunk type and its data, not the length.
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = CrcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            png.Write(tail, 0, 4);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        // The standard CRC-32 table (polynomial 0xEDB88320) that PNG chunks use.
        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
