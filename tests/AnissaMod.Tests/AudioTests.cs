/*
 * Checks that skills and WinAudio calls produce sound files with the expected samples. Each test
 * instance points WINMM_OUT at its own empty temporary folder and sets sfx volume to 100. Played
 * then reads and deletes every file there, so each check sees only what was played since the last
 * one. Sample reads the first 16-bit sample of a file.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Jalrorix;
using RoR2;
using Xunit;

namespace AnissaMod.Tests
{
    // What WinAudio plays reaches the stand-in device, which saves it as a .wav in WINMM_OUT.
    public class AudioTests : Arena
    {
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private static BaseConVar VolumeSfx => Console.instance.FindConVar("volume_sfx");

        // The device reads the native environment, which Environment.SetEnvironmentVariable does not reach.
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

        public AudioTests()
        {
            setenv("WINMM_OUT", dir, 1);
            VolumeSfx.SetString("100");
        }

        private byte[][] Played()
        {
            string[] files = Directory.GetFiles(dir);
            byte[][] played = files.Select(File.ReadAllBytes).ToArray();
            foreach (string f in files) File.Delete(f);
            return played;
        }

        /// <summary>
        /// Offset 44 is where the sample lands in the files written below: 12 bytes of RIFF header,
        /// 24 of fmt chunk and 8 of data chunk header.
        /// </summary>
        private static short Sample(byte[] wav) => System.BitConverter.ToInt16(wav, 44);

        [Fact]
        public void UsingASkillHandsItsClipToTheDevice()
        {
            CharacterBody a = Anissa();
            Run();
            Assert.True(a.skillLocator.secondary.ExecuteIfReady());
            Run();
            byte[] clip = File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "audio", "sfx_pierce_1.wav"));
            byte[][] played = Played();
            Assert.Equal(2, played.Length);
            Assert.All(played, p => Assert.Equal(clip, p));
        }

        [Fact]
        public void ClipsAreGroupedSkippedWhenUnfitAndScaledByVolume()
        {
            string src = Directory.CreateTempSubdirectory().FullName;
            // t_1 and t_2 form the group t and v_1 the group v. b8_1 is 8-bit and f_1 has format
            // tag 3, and both are expected to play nothing. loose has no numbered suffix and is
            // the only file named in a warning.
            foreach (var (name, format, bits, sample) in new[] { ("t_1", 1, 16, 20000), ("t_2", 1, 16, 8000), ("v_1", 1, 16, 20000), ("b8_1", 1, 8, 9), ("f_1", 3, 16, 9), ("loose", 1, 16, 9) })
            {
                using var w = new BinaryWriter(File.Create(Path.Combine(src, name + ".wav")));
                w.Write("RIFF"u8); w.Write(40); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)format); w.Write((short)1);
                w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)bits); w.Write("data"u8); w.Write(2); w.Write((short)sample);
            }
            TextWriter console = System.Console.Out, log = new StringWriter();
            System.Console.SetOut(log);
            WinAudio.Init(src);
            System.Console.SetOut(console);
            Assert.Contains("loose.wav", Assert.Single(log.ToString().Split('\n'), l => l.Contains("Warning")));

            for (int i = 0; i < 30; i++) WinAudio.Sfx("t");
            Assert.Equal(new short[] { 8000, 20000 }, Played().Select(Sample).Distinct().OrderBy(s => s));
            WinAudio.Sfx("b8");
            WinAudio.Sfx("f");
            Assert.Empty(Played());
            VolumeSfx.SetString("50");
            WinAudio.Voice("v");
            // At volume 50 the 20000 sample is halved to 10000.
            Assert.Equal(10000, Sample(Played().Single()));
            VolumeSfx.SetString("0");
            WinAudio.Voice("v");
            Assert.Empty(Played());
        }
    }
}
