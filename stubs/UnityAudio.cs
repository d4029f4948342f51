// Stand-in for Unity's audio and web requests (UnityEngine, UnityEngine.Audio,
// UnityEngine.Networking). No sound is heard: an AudioSource keeps its clip, volume, mute and
// whether it plays, for the clip's length. A file:// audio request finishes on a later frame and
// decodes the MP3 with the NLayer package, so a clip's sample count is real.
using System;
using System.Collections.Generic;
using System.IO;
using NLayer;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public sealed class AnimationCurve { }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        float playingUntil = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => Time.unscaledTime < playingUntil;

        public void Play() { if (clip) playingUntil = loop ? float.PositiveInfinity : Time.unscaledTime + clip.length; }
        public void PlayOneShot(AudioClip shot) { if (shot) playingUntil = Math.Max(playingUntil, Time.unscaledTime + shot.length); }
        public void Stop() => playingUntil = float.NegativeInfinity;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored and every file is decoded as MP3, whereas Unity picks the decoder
        /// from it.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        readonly string uri;
        int sentOnFrame = int.MaxValue;
        internal AudioClip clip;
        internal UnityWebRequest(string uri) => this.uri = uri;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest() { sentOnFrame = Time.frameCount; return new UnityWebRequestAsyncOperation(this); }

        internal bool Poll()
        {
            if (result == Result.InProgress && Time.frameCount > sentOnFrame) Finish();
            return result != Result.InProgress;
        }

        void Finish()
        {
            string path = new Uri(uri).LocalPath;
            // Only local files load: any other URI ends in ConnectionError once its path is not
            // found on disk, whereas Unity would fetch it over the network.
            if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot open " + path; return; }
            try
            {
                using (var mp3 = new MpegFile(path))
                {
                    var buffer = new float[8192];
                    long read = 0;
                    for (int n; (n = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0;) read += n;
                    if (read == 0) throw new InvalidDataException("no MPEG audio frames");
                    clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), (int)(read / mp3.Channels), mp3.Channels, mp3.SampleRate, false);
                    result = Result.Success;
                }
            }
            catch (Exception e) { result = Result.DataProcessingError; error = "Cannot decode " + path + ": " + e.Message; }
        }

        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => this.request = request;
        internal override bool Poll() => request.Poll();
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
