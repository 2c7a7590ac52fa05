using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ShadowFiendMod;
using UnityEngine;
using Xunit;

namespace ShadowFiend.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// setenv comes from libc, so these tests need a platform that provides it; overwrite 1
        /// replaces any value an earlier test left behind.
        /// </summary>
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        /// <summary>Points the stand-in device's output at a file in the session's folder.</summary>
        private static string Device(Session s)
        {
            var path = Path.Combine(s.Folder, "played.bin");
            SetEnv("WINMM_STANDIN_OUTPUT", path, 1);
            return path;
        }

        /// <summary>Each write the device got: channels, rate, bits and the first sample.</summary>
        private static List<(int Channels, int Rate, int Bits, short First)> Played(string path)
        {
            var records = new List<(int, int, int, short)>();
            var data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            // Each record is an 18-byte format block laid out like WAVEFORMATEX (channels at 2,
            // rate at 4, bits at 14), then a 4-byte sample byte count at 18, then the samples from
            // 22; a record with 4 sample bytes moves p from 0 to 26, and a missing file gives no
            // records.
            for (var p = 0; p < data.Length; p += 22 + BitConverter.ToInt32(data, p + 18))
                records.Add((BitConverter.ToUInt16(data, p + 2), BitConverter.ToInt32(data, p + 4), BitConverter.ToUInt16(data, p + 14), BitConverter.ToInt16(data, p + 22)));
            return records;
        }

        private static int Voices() => ((IList)typeof(ShadowFiendAudio).GetField("Voices", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Count;

        private static byte[] Wav(ushort format, ushort bits, int claimedData, int actualData)
        {
            // The fmt body holds only the format tag, one channel, 8000 Hz and the bit depth; byte
            // rate, block align and the RIFF size stay zero, so these cases vary only the tag, the
            // bit depth and the data length.
            var fmt = new byte[16];
            BitConverter.GetBytes(format).CopyTo(fmt, 0);
            BitConverter.GetBytes((ushort)1).CopyTo(fmt, 2);
            BitConverter.GetBytes(8000).CopyTo(fmt, 4);
            BitConverter.GetBytes(bits).CopyTo(fmt, 14);
            var bytes = new List<byte>();
            bytes.AddRange("RIFF"u8.ToArray().Concat(new byte[4]).Concat("WAVEfmt "u8.ToArray()).Concat(BitConverter.GetBytes(16)).Concat(fmt));
            // The data chunk may claim more bytes than follow it; Wav(1, 16, 1000, 10) claims 1000
            // and carries 10.
            bytes.AddRange("data"u8.ToArray().Concat(BitConverter.GetBytes(claimedData)).Concat(new byte[actualData]));
            return bytes.ToArray();
        }

        [Fact]
        public void SkillPressReachesTheSoundDevice()
        {
            using var s = new Session();
            var path = Device(s);
            s.Run("spawn", "press primary", "wait 1");
            Assert.DoesNotContain("audio is unavailable", s.Output);
            Assert.Equal((1, 22050, 16, (short)359), Assert.Single(Played(path)));
        }

        [Fact]
        public void WavParsingRejectsNonPcmAndNon16BitAndCutsAnOverlongDataChunk()
        {
            var parse = typeof(ShadowFiendAudio).GetMethod("Parse", BindingFlags.Static | BindingFlags.NonPublic);
            object Parse(byte[] wav) => parse.Invoke(null, new object[] { wav });
            // Tag 3 is IEEE float in the WAVE format, and 8 bits is not 16, so both give null.
            Assert.Null(Parse(Wav(3, 16, 8, 8)));
            Assert.Null(Parse(Wav(1, 8, 8, 8)));
            var clip = Parse(Wav(1, 16, 1000, 10));
            Assert.Equal(10, ((byte[])clip.GetType().GetField("Pcm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(clip)).Length);
        }

        [Fact]
        public void GainFollowsTheChannelVolumesAndTheDistanceToTheCamera()
        {
            using (var s = new Session("Audio.EffectVolume = 1", "Audio.PrimaryVolume = 0.5", "Audio.SkillVolume = 0.8", "Audio.MaxDistance = 50"))
            {
                var path = Device(s);
                s.Run("spawn");
                var camera = Camera.main.transform.position;
                ShadowFiendAudio.Play("impact.wav", camera, 1f, ShadowFiendAudio.Channel.Passive);
                ShadowFiendAudio.Play("attack1.wav", camera + new Vector3(0f, 0f, 31f), 1f, ShadowFiendAudio.Channel.Primary);
                ShadowFiendAudio.Play("frenzy.wav", camera, 0.5f, ShadowFiendAudio.Channel.Skill);
                Assert.Equal(new short[] { 560, 250, 400 }, Played(path).Select(r => r.First));
            }
            using (var s = new Session("Audio.EffectVolume = 0"))
            {
                var path = Device(s);
                s.Run("spawn", "press primary", "wait 1", "press utility", "wait 1");
                Assert.Empty(Played(path));
            }
        }

        [Fact]
        public void RepeatsInsideTheWindowAreDroppedVoicesAreCappedAndAllAreReleased()
        {
            using var s = new Session();
            var path = Device(s);
            s.Run("spawn");
            // The second identical play falls inside the repeat window and produces no write.
            // After 0.06 s the third play is accepted and leaves one live voice, which is gone
            // 0.02 s later.
            ShadowFiendAudio.Play("impact.wav", Vector3.zero);
            ShadowFiendAudio.Play("impact.wav", Vector3.zero);
            Assert.Single(Played(path));
            s.Run("wait 0.06");
            ShadowFiendAudio.Play("impact.wav", Vector3.zero);
            Assert.Equal((2, 1), (Played(path).Count, Voices()));
            s.Run("wait 0.02");
            Assert.Equal(0, Voices());

            // With the driver disabled, 24 plays over three rounds leave their voices unreleased.
            // The count therefore stops at the cap of 16, and only 16 of those plays reach the
            // device; quit then releases them all.
            ShadowFiendAudioDriver.Instance.enabled = false;
            var files = new[] { "attack1", "attack2", "shadowraze", "raze_flames", "frenzy", "requiem_cast", "requiem", "impact" };
            for (var round = 0; round < 3; round++)
            {
                s.Run("wait 0.06");
                foreach (var file in files)
                    ShadowFiendAudio.Play(file + ".wav", Vector3.zero);
            }
            Assert.Equal(16, Voices());
            Assert.Equal(2 + 16, Played(path).Count);
            s.Run("quit");
            Assert.Equal(0, Voices());
        }
    }
}
