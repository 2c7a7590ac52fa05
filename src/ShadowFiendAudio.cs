/*
 * Plays embedded WAV sound effects through the Windows waveOut API rather than the engine's audio
 * system. Play and PlayDelayed are the entry points. PlayInternal drops repeats, loads and caches
 * clips through GetClip and Parse, and scales samples by distance and configured volume. It then
 * copies the samples to unmanaged memory and opens one waveOut device per sound, tracking each as
 * a Voice. ShadowFiendAudioDriver, created on demand, calls Tick every frame to fire due delayed
 * sounds and to release finished or overdue voices; ReleaseAll stops everything when the driver is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace ShadowFiendMod
{
    internal static class ShadowFiendAudio
    {
        private const string Prefix = "ShadowFiend.Assets.dota.";
        /// <summary>
        /// Passed as the device id so Windows picks a suitable output device for the format.
        /// </summary>
        private const int WaveMapper = -1;
        /// <summary>
        /// Bit the driver sets in a header's dwFlags once it has finished playing that buffer; Tick
        /// polls it.
        /// </summary>
        private const int WhdrDone = 0x00000001;
        private const int MaxVoices = 16;
        /// <summary>
        /// Seconds within which a repeat request for the same file is dropped, so near-simultaneous
        /// requests for one file play once.
        /// </summary>
        private const float DuplicateWindow = 0.04f;

        internal enum Channel
        {
            Skill,
            Primary,
            Passive
        }

        /// <summary>
        /// Mirrors the native PCM format description field by field, with packing of 1 so no
        /// padding is inserted between fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormat
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Mirrors the native buffer header; it lives in unmanaged memory because the driver
        /// updates dwFlags there while playing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        private sealed class Clip
        {
            internal byte[] Pcm;
            internal int Channels;
            internal int SampleRate;
            internal int BitsPerSample;
            internal float Seconds;
        }

        /// <summary>
        /// One playing sound: its device handle, the unmanaged header and sample buffer that must
        /// stay allocated until Release, and a time after which it is released even if never marked
        /// done.
        /// </summary>
        private sealed class Voice
        {
            internal IntPtr Handle;
            internal IntPtr Header;
            internal IntPtr Data;
            internal float Deadline;
        }

        private sealed class Pending
        {
            internal string File;
            internal Vector3 Position;
            internal float Volume;
            internal Channel Channel;
            internal float Due;
        }

        /// <summary>
        /// Parsed clips keyed case-insensitively by file name; a failed load is cached as null so
        /// it is not retried.
        /// </summary>
        private static readonly Dictionary<string, Clip> Clips =
            new Dictionary<string, Clip>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> LastPlayed =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Voice> Voices = new List<Voice>();
        private static readonly List<Pending> PendingSounds = new List<Pending>();

        /// <summary>
        /// Set once the native library cannot be found; after that every play request returns
        /// immediately.
        /// </summary>
        private static bool _unavailable;
        private static bool _driverMissing;
        private static bool _announced;

        private static int WaveHeaderSize
        {
            get { return Marshal.SizeOf(typeof(WaveHeader)); }
        }

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format,
            IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr handle);

        internal static void Play(string fileName, Vector3 position, float volume = 1f, Channel channel = Channel.Skill)
        {
            if (_unavailable || string.IsNullOrEmpty(fileName))
                return;

            try
            {
                PlayInternal(fileName, position, volume, channel);
            }
            catch (DllNotFoundException notFound)
            {
                // A missing winmm library will not appear later, so audio is switched off for the
                // rest of the session; other exceptions are only logged, and the next call tries
                // again.
                _unavailable = true;
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend audio is unavailable: " + notFound.Message);
            }
            catch (Exception ex)
            {
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend audio failed for " + fileName + ": " + ex.Message);
            }
        }

        internal static void PlayDelayed(string fileName, Vector3 position, float delay, float volume = 1f,
            Channel channel = Channel.Skill)
        {
            if (_unavailable || string.IsNullOrEmpty(fileName))
                return;

            // Delays of 0.01 seconds or less play at once.
            if (delay <= 0.01f)
            {
                Play(fileName, position, volume, channel);
                return;
            }

            // New requests are dropped once more than 32 are queued.
            if (PendingSounds.Count > 32)
                return;

            // Reading Instance creates the driver if needed, so its Update will run TickPending
            // for this queued sound.
            var driver = ShadowFiendAudioDriver.Instance;
            if (!driver)
                return;

            // Due uses unscaled time, matching TickPending, so the delay runs on real time
            // whatever the game's time scale.
            PendingSounds.Add(new Pending
            {
                File = fileName,
                Position = position,
                Volume = volume,
                Channel = channel,
                Due = Time.unscaledTime + delay
            });
        }

        private static void TickPending()
        {
            if (PendingSounds.Count == 0)
                return;
            var now = Time.unscaledTime;
            // Iterating backwards lets entries be removed in place without skipping any; a due
            // sound still passes every check in Play.
            for (var i = PendingSounds.Count - 1; i >= 0; i--)
            {
                var pending = PendingSounds[i];
                if (now < pending.Due)
                    continue;
                PendingSounds.RemoveAt(i);
                Play(pending.File, pending.Position, pending.Volume, pending.Channel);
            }
        }

        private static void PlayInternal(string fileName, Vector3 position, float volume, Channel channel)
        {
            var now = Time.unscaledTime;
            float lastTime;
            // Example: a file started at 10.00 and requested again at 10.03 is dropped; at 10.05
            // it plays.
            if (LastPlayed.TryGetValue(fileName, out lastTime) && now - lastTime < DuplicateWindow)
                return;

            var clip = GetClip(fileName);
            if (clip == null)
                return;

            // At most 16 sounds play at once; extra requests are dropped, not queued.
            if (Voices.Count >= MaxVoices)
                return;

            var driver = ShadowFiendAudioDriver.Instance;
            if (!driver)
                return;

            // Example: volume 1, distance gain 0.5, and a skill channel with master 0.8 and skill
            // 0.5 give 0.2; a gain at or below 0.02 is not played.
            var gain = Mathf.Clamp01(volume * DistanceGain(position) * ChannelGain(channel));
            if (gain <= 0.02f)
                return;

            var pcm = Scale(clip, gain);
            // The samples go to unmanaged memory because the driver reads them after waveOutWrite
            // returns; Release frees this block.
            var data = Marshal.AllocHGlobal(pcm.Length);
            Marshal.Copy(pcm, 0, data, pcm.Length);

            var format = new WaveFormat
            {
                wFormatTag = 1,
                nChannels = (ushort)clip.Channels,
                nSamplesPerSec = (uint)clip.SampleRate,
                wBitsPerSample = (ushort)clip.BitsPerSample,
                nBlockAlign = (ushort)(clip.Channels * clip.BitsPerSample / 8),
                cbSize = 0
            };
            // Bytes per second follow from block alignment: stereo 16-bit at 44100 Hz gives a
            // 4-byte block and 176400 bytes per second.
            format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;

            IntPtr handle;
            // Each sound opens its own device handle with no callback; completion is found by
            // polling the header in Tick.
            var result = waveOutOpen(out handle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            if (result != 0)
            {
                Marshal.FreeHGlobal(data);
                if (!_driverMissing)
                {
                    _driverMissing = true;
                    ShadowFiendPlugin.Log.LogWarning("ShadowFiend audio: no playback device (waveOutOpen returned " + result + ").");
                }
                return;
            }

            var header = Marshal.AllocHGlobal(WaveHeaderSize);
            Marshal.StructureToPtr(
                new WaveHeader { lpData = data, dwBufferLength = pcm.Length, dwFlags = 0 },
                header, false);
            // The header must be prepared before it is written; waveOutWrite queues the buffer and
            // returns while playback continues.
            waveOutPrepareHeader(handle, header, WaveHeaderSize);
            waveOutWrite(handle, header, WaveHeaderSize);

            if (!_announced)
            {
                _announced = true;
                var cfg = ShadowFiendPlugin.Cfg;
                ShadowFiendPlugin.Log.LogInfo(
                    "ShadowFiend audio ready: original Dota 2 WAV samples through Windows PCM. " +
                    "volume=" + cfg.SoundVolume.Value.ToString("0.00") + " " +
                    "(primary x" + cfg.SoundPrimaryVolume.Value.ToString("0.00") + ", " +
                    "skills x" + cfg.SoundSkillVolume.Value.ToString("0.00") + ", " +
                    "skill x" + cfg.SoundSkillVolume.Value.ToString("0.00") + "), " +
                    "range=" + cfg.SoundMaxDistance.Value.ToString("0") + "m.");
            }

            LastPlayed[fileName] = now;
            // The deadline allows two seconds beyond the clip's length, so a voice whose done flag
            // is never seen is still released.
            Voices.Add(new Voice
            {
                Handle = handle,
                Header = header,
                Data = data,
                Deadline = now + clip.Seconds + 2f
            });
        }

        /// <summary>
        /// Attenuates linearly with distance from the main camera: full volume up to 6 m, then
        /// falling over the configured range (at least 10) to a floor of 0.12. Example: range 40 at
        /// 26 m gives 1 - 20/40 = 0.5, and at 100 m the result clamps to 0.12. Without a main
        /// camera it returns 0.75.
        /// </summary>
        private static float DistanceGain(Vector3 position)
        {
            var cam = Camera.main;
            if (!cam)
                return 0.75f;
            var distance = Vector3.Distance(cam.transform.position, position);
            var max = Mathf.Max(10f, ShadowFiendPlugin.Cfg.SoundMaxDistance.Value);
            return Mathf.Clamp(1f - (distance - 6f) / max, 0.12f, 1f);
        }

        /// <summary>
        /// Multiplies the clamped master volume by the channel's own setting; passive sounds use
        /// the skill setting reduced to 70%, and any other channel gets master alone.
        /// </summary>
        private static float ChannelGain(Channel channel)
        {
            var cfg = ShadowFiendPlugin.Cfg;
            var master = Mathf.Clamp01(cfg.SoundVolume.Value);
            switch (channel)
            {
                case Channel.Primary:
                    return master * Mathf.Clamp01(cfg.SoundPrimaryVolume.Value);
                case Channel.Skill:
                    return master * Mathf.Clamp01(cfg.SoundSkillVolume.Value);
                case Channel.Passive:
                    return master * Mathf.Clamp01(cfg.SoundSkillVolume.Value) * 0.7f;
            }
            return master;
        }

        /// <summary>
        /// Treats the data as 16-bit little-endian samples, which Parse guarantees, multiplying
        /// each by gain and clamping to the short range; gain 0.5 turns 4096 into 2048. Near-unity
        /// gain returns the cached array itself, so the result must not be modified.
        /// </summary>
        private static byte[] Scale(Clip clip, float gain)
        {
            var source = clip.Pcm;
            if (gain >= 0.999f)
                return source;
            var output = new byte[source.Length];
            // The i + 1 bound skips a trailing odd byte, which stays zero in the output.
            for (var i = 0; i + 1 < source.Length; i += 2)
            {
                var sample = (short)(source[i] | (source[i + 1] << 8));
                var value = (int)(sample * gain);
                if (value > short.MaxValue)
                    value = short.MaxValue;
                else if (value < short.MinValue)
                    value = short.MinValue;
                output[i] = (byte)(value & 0xff);
                output[i + 1] = (byte)((value >> 8) & 0xff);
            }
            return output;
        }

        private static Clip GetClip(string fileName)
        {
            Clip clip;
            if (Clips.TryGetValue(fileName, out clip))
                return clip;

            clip = null;
            try
            {
                using (var stream =
                       Assembly.GetExecutingAssembly().GetManifestResourceStream(Prefix + fileName))
                {
                    if (stream == null)
                    {
                        ShadowFiendPlugin.Log.LogWarning("ShadowFiend sound is missing from the DLL: " + fileName);
                    }
                    else
                    {
                        var bytes = new byte[stream.Length];
                        var total = 0;
                        while (total < bytes.Length)
                        {
                            var read = stream.Read(bytes, total, bytes.Length - total);
                            if (read <= 0)
                                break;
                            total += read;
                        }

                        clip = Parse(bytes);
                        if (clip == null)
                            ShadowFiendPlugin.Log.LogWarning("ShadowFiend sound is not usable PCM: " + fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend sound load failed (" + fileName + "): " + ex.Message);
            }

            // Stored even when null, so a missing or unusable file logs its warning once and is
            // not loaded again.
            Clips[fileName] = clip;
            return clip;
        }

        /// <summary>
        /// Accepts only RIFF/WAVE files with uncompressed 16-bit PCM. Chunks are walked from offset
        /// 12: the fmt chunk supplies channels, rate and bit depth, and the walk stops at the data
        /// chunk, whose size is cut to the bytes actually present.
        /// </summary>
        private static Clip Parse(byte[] wav)
        {
            if (wav == null || wav.Length < 44)
                return null;
            if (wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F')
                return null;
            if (wav[8] != 'W' || wav[9] != 'A' || wav[10] != 'V' || wav[11] != 'E')
                return null;

            var channels = 0;
            var sampleRate = 0;
            var bits = 0;
            var dataOffset = -1;
            var dataSize = 0;

            var pos = 12;
            while (pos + 8 <= wav.Length)
            {
                var chunkSize = BitConverter.ToInt32(wav, pos + 4);
                var body = pos + 8;
                if (chunkSize < 0)
                    break;
                if (wav[pos] == 'f' && wav[pos + 1] == 'm' && wav[pos + 2] == 't' && wav[pos + 3] == ' ')
                {
                    var format = BitConverter.ToUInt16(wav, body);
                    channels = BitConverter.ToUInt16(wav, body + 2);
                    sampleRate = (int)BitConverter.ToUInt32(wav, body + 4);
                    bits = BitConverter.ToUInt16(wav, body + 14);
                    // Format tag 1 is uncompressed PCM; anything else is rejected at once.
                    if (format != 1)
                        return null;
                }
                else if (wav[pos] == 'd' && wav[pos + 1] == 'a' && wav[pos + 2] == 't' && wav[pos + 3] == 'a')
                {
                    dataOffset = body;
                    dataSize = chunkSize;
                    if (dataOffset + dataSize > wav.Length)
                        dataSize = wav.Length - dataOffset;
                    break;
                }
                // Chunk bodies are padded to even length, so a 5-byte chunk at pos 12 moves pos to
                // 12 + 8 + 6 = 26.
                pos = body + chunkSize + (chunkSize & 1);
            }

            // A missing data chunk, missing fmt fields or any depth other than 16 bits rejects the
            // file.
            if (dataOffset < 0 || dataSize <= 0 || channels <= 0 || sampleRate <= 0 || bits != 16)
                return null;

            var pcm = new byte[dataSize];
            Buffer.BlockCopy(wav, dataOffset, pcm, 0, dataSize);

            // Seconds is bytes over bytes per second: 88200 bytes of mono 16-bit at 44100 Hz is 1
            // second.
            return new Clip
            {
                Pcm = pcm,
                Channels = channels,
                SampleRate = sampleRate,
                BitsPerSample = bits,
                Seconds = dataSize / (float)(sampleRate * channels * (bits / 8))
            };
        }

        internal static void ReleaseAll()
        {
            PendingSounds.Clear();
            for (var i = Voices.Count - 1; i >= 0; i--)
                Release(Voices[i]);
            Voices.Clear();
        }

        private static void Release(Voice voice)
        {
            try
            {
                // Reset stops playback and returns the buffer so it can be unprepared before the
                // handle closes; errors are ignored so the unmanaged memory below is freed
                // regardless.
                waveOutReset(voice.Handle);
                waveOutUnprepareHeader(voice.Handle, voice.Header, WaveHeaderSize);
                waveOutClose(voice.Handle);
            }
            catch (Exception)
            {
            }

            if (voice.Header != IntPtr.Zero)
                Marshal.FreeHGlobal(voice.Header);
            if (voice.Data != IntPtr.Zero)
                Marshal.FreeHGlobal(voice.Data);
            voice.Header = IntPtr.Zero;
            voice.Data = IntPtr.Zero;
        }

        internal static void Tick()
        {
            TickPending();
            if (Voices.Count == 0)
                return;
            var now = Time.unscaledTime;
            for (var i = Voices.Count - 1; i >= 0; i--)
            {
                var voice = Voices[i];
                bool done;
                try
                {
                    // Reads the header back from unmanaged memory to see whether the driver has
                    // set the done flag.
                    done = (((WaveHeader)Marshal.PtrToStructure(voice.Header, typeof(WaveHeader))).dwFlags &
                            WhdrDone) != 0;
                }
                catch (Exception)
                {
                    done = true;
                }

                // A voice stays until its buffer is done or its deadline passes; an unreadable
                // header counts as done.
                if (!done && now < voice.Deadline)
                    continue;
                Release(voice);
                Voices.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Lazily created persistent object whose Update drives ShadowFiendAudio.Tick and whose
    /// destruction releases all audio.
    /// </summary>
    internal sealed class ShadowFiendAudioDriver : MonoBehaviour
    {
        private static ShadowFiendAudioDriver _instance;

        internal static ShadowFiendAudioDriver Instance
        {
            get
            {
                if (_instance)
                    return _instance;
                var go = new GameObject("ShadowFiendAudioDriver");
                // Kept across scene loads so sounds keep being ticked and released.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ShadowFiendAudioDriver>();
                return _instance;
            }
        }

        private void Update()
        {
            ShadowFiendAudio.Tick();
        }

        private void OnDestroy()
        {
            ShadowFiendAudio.ReleaseAll();
            // Clears the static reference only if it points at this instance, so the next Instance
            // read builds a new driver.
            if (_instance == this)
                _instance = null;
        }
    }
}
