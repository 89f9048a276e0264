/*
 * Plays short WAV clips through the Windows winmm waveOut API, outside the game's own audio. Init
 * loads every 16-bit PCM file in a folder into named groups, and Voice or Sfx then picks a random
 * clip from a group. Each of the seven channels owns one waveOut device, an unmanaged header and a
 * pinned sample buffer. Play first stops the channel, which frees all three, and then opens a new
 * device in the clip's own format. Volume comes from the game's master and SFX console variables
 * and is applied by scaling the samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalrorix
{
    // Plays voice + SFX clips through waveOut, in each clip's own format
    // (channel 0 for voice, six round-robin channels for SFX).
    internal static class WinAudio
    {
        /// <summary>
        /// Device id for the system's default output.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF;
        private const int MMSYSERR_NOERROR = 0;

        /// <summary>
        /// Pack = 1 keeps the 18-byte WAVEFORMATEX layout, so extraSize stays right after
        /// bitsPerSample.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormat
        {
            public ushort formatTag, channels;
            public uint sampleRate, avgBytesPerSec;
            public ushort blockAlign, bitsPerSample, extraSize;
        }

        /// <summary>
        /// Mirrors WAVEHDR. Pointer fields are IntPtr, so the size follows the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveHeader
        {
            public IntPtr data;
            public uint bufferLength, bytesRecorded;
            public IntPtr user;
            public uint flags, loops;
            public IntPtr next, reserved;
        }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, uint devId, ref WaveFormat fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);

        private class Clip
        {
            public byte[] pcm;
            public ushort channels, bits;
            public uint sampleRate;
        }

        /// <summary>
        /// The device, header and pin are released together by Stop.
        /// </summary>
        private class Channel
        {
            public IntPtr device, header;
            public GCHandle pin;

            public void Stop()
            {
                uint size = (uint)Marshal.SizeOf<WaveHeader>();
                if (device != IntPtr.Zero)
                {
                    // Reset comes first so the buffer is returned as done and can be unprepared.
                    // Then the device is closed.
                    waveOutReset(device);
                    if (header != IntPtr.Zero) waveOutUnprepareHeader(device, header, size);
                    waveOutClose(device);
                    device = IntPtr.Zero;
                }
                if (header != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(header);
                    header = IntPtr.Zero;
                }
                // Unpinned only after the device has stopped reading the buffer.
                if (pin.IsAllocated) pin.Free();
            }
        }

        /// <summary>
        /// Files sharing the same name before their last underscore form one group. Play picks a
        /// random member.
        /// </summary>
        private static readonly Dictionary<string, List<Clip>> groups = new Dictionary<string, List<Clip>>();
        private static readonly Channel[] channels = new Channel[7]; // 0 = voice, 1..6 = sfx round-robin
        private static readonly Random rng = new Random();
        private const int SfxChannels = 6;
        /// <summary>
        /// The last SFX channel used, from 1 to 6.
        /// </summary>
        private static int nextSfx;

        internal static void Init(string dir)
        {
            // Channels are created even when the folder is missing, so indexing them in Play stays
            // valid.
            for (int i = 0; i < channels.Length; i++) channels[i] = new Channel();
            if (!Directory.Exists(dir))
            {
                Fighter.Log.LogWarning("audio dir missing: " + dir);
                return;
            }
            int n = 0;
            foreach (string f in Directory.GetFiles(dir, "*.wav"))
            {
                try
                {
                    Clip c = Parse(File.ReadAllBytes(f));
                    if (c == null) continue;
                    string name = Path.GetFileNameWithoutExtension(f); // e.g. vo_pierce_2
                    // A name with no underscore makes LastIndexOf return -1. Substring then
                    // throws, and the catch logs the file and skips it.
                    string key = name.Substring(0, name.LastIndexOf('_'));
                    List<Clip> l;
                    if (!groups.TryGetValue(key, out l)) groups[key] = l = new List<Clip>();
                    l.Add(c);
                    n++;
                }
                catch (Exception e)
                {
                    Fighter.Log.LogWarning("wav parse failed " + f + ": " + e.Message);
                }
            }
            Fighter.Log.LogInfo(string.Format("WinAudio loaded {0} clips in {1} groups", n, groups.Count));
        }

        // minimal RIFF parser: accepts 16-bit PCM only
        private static Clip Parse(byte[] b)
        {
            // Checks only the RIFF tag. The chunk walk starts at byte 12.
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            int p = 12;
            ushort fmtTag = 0, channels = 0, bits = 0;
            uint rate = 0;
            byte[] data = null;
            // Each chunk needs its 8-byte id-and-size header to be read.
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                uint size = BitConverter.ToUInt32(b, p + 4);
                int body = p + 8;
                if (id == "fmt ")
                {
                    fmtTag = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToUInt32(b, body + 4);
                    // bitsPerSample sits at offset 14 of the fmt body, after tag, channels, rate,
                    // byte rate and block align.
                    bits = BitConverter.ToUInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    // A data chunk that claims more than the file holds is cut to the bytes
                    // present.
                    int n = (int)Math.Min(size, (uint)(b.Length - body));
                    data = new byte[n];
                    Array.Copy(b, body, data, 0, n);
                }
                // Chunks are padded to even length. Example: size 15 moves p to body + 16.
                p = body + (int)size + (int)(size & 1);
            }
            if (fmtTag != 1 || bits != 16 || data == null) return null; // we only need 16-bit PCM
            return new Clip { pcm = data, channels = channels, bits = bits, sampleRate = rate };
        }

        internal static void Voice(string group, float gain = 1f) { Play(group, 0, gain); }

        internal static void Sfx(string group, float gain = 1f)
        {
            // Cycles 1, 2, …, 6, 1. Example: 6 % 6 + 1 = 1. Channel 0 stays reserved for voice.
            nextSfx = nextSfx % SfxChannels + 1;
            Play(group, nextSfx, gain);
        }

        private static void Play(string group, int chIndex, float gain)
        {
            List<Clip> l;
            // Unknown or empty groups return silently.
            if (!groups.TryGetValue(group, out l) || l.Count == 0) return;
            Clip c = l[rng.Next(l.Count)];
            float vol = Volume() * gain;
            if (vol <= 0.001f) return;

            Channel ch = channels[chIndex];
            // Any clip still playing on this channel is cut off.
            ch.Stop();
            byte[] pcm;
            if (vol >= 0.999f)
            {
                // A per-play copy, so the buffer pinned for the device is never the cached clip.
                pcm = (byte[])c.pcm.Clone();
            }
            else
            {
                pcm = new byte[c.pcm.Length];
                // Scales little-endian 16-bit samples. The cast truncates toward zero. Example:
                // 1000 at 0.5 becomes 500, written as 0xF4, 0x01.
                for (int i = 0; i + 1 < c.pcm.Length; i += 2)
                {
                    short s = (short)(BitConverter.ToInt16(c.pcm, i) * vol);
                    pcm[i] = (byte)(s & 0xFF);
                    pcm[i + 1] = (byte)((s >> 8) & 0xFF);
                }
            }

            // Example: stereo 16-bit gives blockAlign 4. At 44100 Hz that is 176400 bytes per
            // second.
            WaveFormat fmt = new WaveFormat
            {
                formatTag = 1,
                channels = c.channels,
                sampleRate = c.sampleRate,
                bitsPerSample = c.bits,
                blockAlign = (ushort)(c.channels * c.bits / 8),
                avgBytesPerSec = c.sampleRate * (uint)(c.channels * c.bits / 8),
            };
            // No callback is set, so nothing learns when playback ends. The buffer stays pinned
            // until the next Stop on this channel.
            if (waveOutOpen(out ch.device, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != MMSYSERR_NOERROR)
            {
                ch.device = IntPtr.Zero;
                return;
            }
            // Pinned because waveOut reads the samples asynchronously after waveOutWrite returns.
            ch.pin = GCHandle.Alloc(pcm, GCHandleType.Pinned);
            WaveHeader h = new WaveHeader { data = ch.pin.AddrOfPinnedObject(), bufferLength = (uint)pcm.Length };
            // The header lives in unmanaged memory, so its address stays fixed while the driver
            // updates it.
            ch.header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            Marshal.StructureToPtr(h, ch.header, false);
            uint sz = (uint)Marshal.SizeOf<WaveHeader>();
            // On either failure, Stop releases the device, header and pin.
            if (waveOutPrepareHeader(ch.device, ch.header, sz) != MMSYSERR_NOERROR ||
                waveOutWrite(ch.device, ch.header, sz) != MMSYSERR_NOERROR)
                ch.Stop();
        }

        private static float Volume()
        {
            // same CVars the game's settings sliders write (0-100)
            float master = ConVar("volume_master", 100f) / 100f;
            float sfx = ConVar("volume_sfx", 100f) / 100f;
            float v = master * sfx;
            // Clamped to 0–1. Example: master 80 and sfx 50 give 0.4.
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        private static float ConVar(string name, float fallback)
        {
            try
            {
                // If the console doesn't exist yet, or the value won't parse, the fallback of 100
                // is used. Exceptions are swallowed.
                var cv = RoR2.Console.instance?.FindConVar(name);
                if (cv != null && float.TryParse(cv.GetString(), out float f)) return f;
            }
            catch { }
            return fallback;
        }
    }
}
