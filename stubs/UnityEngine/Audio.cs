// Stand-in for the Unity engine (UnityEngine): audio - clips, sources, the mixer group, and the web
// request that loads a sound file. Sources print what they play; the request reads WAV files for
// real and fails on anything else. Plain code so the plugin can run without Unity.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    public enum AudioRolloffMode
    {
        Linear
    }

    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private double _startedAt;

        public AudioClip clip;
        public float volume = 1f;
        public bool playOnAwake;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance;
        public float maxDistance;
        public float dopplerLevel;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup;

        // Playing lasts the clip's length in game time, unless stopped.
        public bool isPlaying => _playing && clip != null && Engine.Now - _startedAt < clip.length;

        public void Play()
        {
            // A disabled source, or one with no clip, plays nothing.
            if (!enabled || clip == null) return;
            _playing = true;
            _startedAt = Engine.Now;
            Print(clip);
        }

        public void Stop()
        {
            _playing = false;
        }

        // A one-shot plays over whatever the source is doing and leaves its clip alone.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!enabled || clip == null) return;
            Print(clip);
        }

        // A copy made by Instantiate is silent until told to play.
        internal override void ResetCopy()
        {
            _playing = false;
        }

        private void Print(AudioClip played)
        {
            Console.Out.WriteLine("[sound] " + played.name + " from " + gameObject.name);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(int doneAtFrame)
            : base(doneAtFrame)
        {
        }
    }

    public class UnityWebRequest : IDisposable
    {
        private readonly string _uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri)
        {
            _uri = uri;
        }

        // Null on success, else a text like a failed request's.
        public string error { get; private set; }

        // The file is read here, at once; the operation still reports done only at the next frame,
        // as a real request finishes some time later.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            clip = ReadWav(new Uri(_uri).LocalPath, out string failure);
            error = failure;
            return new UnityWebRequestAsyncOperation(Engine.FrameCount + 1);
        }

        public void Dispose()
        {
            // The request lets go of what it downloaded; a clip already handed out lives on.
            clip = null;
        }

        // A RIFF/WAVE file with a "fmt " chunk and a "data" chunk gives a clip named after the file,
        // as long as its data lasts. The stand-in has no decoder for anything else.
        private static AudioClip ReadWav(string path, out string failure)
        {
            failure = null;
            if (!File.Exists(path))
            {
                failure = "Cannot open file";
                return null;
            }
            byte[] data = File.ReadAllBytes(path);
            int channels = 0, sampleRate = 0, bits = 0;
            long dataBytes = -1;
            if (data.Length >= 12 && Tag(data, 0) == "RIFF" && Tag(data, 8) == "WAVE")
            {
                long pos = 12;
                while (pos + 8 <= data.Length)
                {
                    string id = Tag(data, (int)pos);
                    long size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)pos + 4, 4));
                    int body = (int)pos + 8;
                    if (id == "fmt " && size >= 16 && body + 16 <= data.Length)
                    {
                        channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(body + 2, 2));
                        sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(body + 4, 4));
                        bits = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(body + 14, 2));
                    }
                    else if (id == "data")
                    {
                        dataBytes = size;
                    }
                    // Chunks are padded to an even length.
                    pos = body + size + (size & 1);
                }
            }
            if (channels <= 0 || sampleRate <= 0 || bits <= 0 || dataBytes < 0)
            {
                failure = "Unsupported or broken audio file (the stand-in reads WAV only)";
                return null;
            }
            float seconds = (float)(dataBytes / (sampleRate * channels * (bits / 8.0)));
            return new AudioClip(Path.GetFileNameWithoutExtension(path), seconds);
        }

        private static string Tag(byte[] data, int offset)
        {
            return Encoding.ASCII.GetString(data, offset, 4);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        // The audio type is not needed: the stand-in tells a WAV file by its header.
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.clip;
        }
    }
}
