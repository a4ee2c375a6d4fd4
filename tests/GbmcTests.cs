/*
 * Runs the compiler through Run.Gbmc on small MML texts and checks what it writes. The tests cover
 * which files each #mode writes, how track MML becomes bytes, the error text and the lack of
 * output on failure, the wave, macro and sample tables after the tracks, and 4096 Hz 4-bit
 * sampling. Offsets into .bin are header words read with Word as little-endian 16-bit values, and
 * .gbs and ROM files are expected to hold the same .bin at fixed places.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class GbmcTests
    {
        /// <summary>
        /// What each track without notes holds: SONGLOOP and loop offset 0xFFFF.
        /// </summary>
        static readonly byte[] Unused = { 0xEB, 0xFF, 0xFF };

        static byte[] Read(string dir, string name)
        {
            return File.ReadAllBytes(Path.Combine(dir, name));
        }

        static int Word(byte[] bin, int at)
        {
            return bin[at] | bin[at + 1] << 8;
        }

        [Fact]
        public void EachModeWritesItsFiles()
        {
            string dir = Run.Folder();
            // Mode 0 writes .gbs, 1 writes .bin, 2 writes both, 3 writes .gbc and 4 writes .gb;
            // the names are compared sorted.
            string[] made = { "gbs", "bin", "bin gbs", "gbc", "gb" };
            for (int mode = 0; mode < 5; mode++)
            {
                Run.Gbmc(dir, "m" + mode, "#TITLE \"Song\"\n#mode " + mode + "\n'A c\n");
                Assert.Equal(made[mode].Split(' ').Select(e => "m" + mode + "." + e),
                    Directory.GetFiles(dir, "m" + mode + ".*").Select(Path.GetFileName).Where(f => !f.EndsWith(".mml")).Order());
            }
            byte[] bin = Read(dir, "m1.bin");
            // Track data starts at byte 32: c at o4 is 0x30 with 48 ticks, followed by A's end and
            // seven empty tracks.
            Assert.Equal(new byte[] { 0x30, 0x30 }.Concat(Enumerable.Repeat(Unused, 8).SelectMany(b => b)), bin[32..]);
            byte[] gbs = Read(dir, "m0.gbs");
            Assert.Equal("GBS", Encoding.ASCII.GetString(gbs, 0, 3));
            Assert.Equal("Song\0", Encoding.ASCII.GetString(gbs, 0x10, 5));
            Assert.Equal(bin, gbs[0x3C70..]);
            foreach (string name in new[] { "m3.gbc", "m4.gb" })
            {
                byte[] rom = Read(dir, name);
                Assert.Equal(0x40000, rom.Length);
                Assert.Equal("Song\0", Encoding.ASCII.GetString(rom, 0x3C000, 5));
                Assert.Equal(bin, rom[0x3C060..(0x3C060 + bin.Length)]);
                // One song in the ROM, and byte 0x143 is the Game Boy Color flag, 0x80 for .gbc
                // and 0 for .gb.
                Assert.Equal(1, rom[0x394]);
                Assert.Equal(name.EndsWith("gbc") ? 0x80 : 0x00, rom[0x143]);
                Run.AssertRom(rom);
            }
        }

        [Fact]
        public void TrackMmlBecomesTrackBytes()
        {
            string dir = Run.Folder();
            Run.Gbmc(dir, "song", "#mode 1\n; a comment\n\n"
                + "'A t120 v12 o4 l8 c d+ e-4. f4^8 r2 ^4 [c & c]3 L p3 ^8 > g1^1 < {c,e}4 {e,c} j ; more\n"
                + "'B @a1,-2 q+3 s1, 2, 3 y-1,2 ?\n"
                + "'CD x2\n");
            // Traced: e-4. is 0x33 with 72 ticks, r2 ^4 is one rest of 144, [c & c]3 ends LOOP, 3,
            // 14, 0, g1^1 at o5 is 0x43, 255 then TIE 129, and L at offset 23 ends the track 0xEB,
            // 23, 0.
            byte[] a =
            {
                0xF6, 120, 0xFC, 12, 0x30, 24, 0x33, 24, 0x33, 72, 0x35, 72, 0xFD, 144,
                0x30, 24, 0xFF, 0x30, 24, 0xEC, 3, 14, 0,
                0xFB, 3, 0xFE, 24, 0x43, 255, 0xFE, 129, 0xEE, 4, 0x30, 48, 0xED, 4, 0x34, 24, 0xDB,
                0xEB, 23, 0
            };
            // -2 and -1 are written as 0xFE and 0xFF; s1, 2, 3 shows that spaces after commas are
            // accepted.
            byte[] b = { 0xEF, 1, 0xFE, 0xE8, 3, 0xF8, 1, 2, 3, 0xF5, 0xFF, 2, 0xF4, 0xEB, 0xFF, 0xFF };
            // 'CD writes these bytes to both C and D.
            byte[] cd = { 0xF9, 2, 0xEB, 0xFF, 0xFF };
            byte[] bin = Read(dir, "song.bin");
            Assert.Equal(a.Concat(b).Concat(cd).Concat(cd).Concat(Enumerable.Repeat(Unused, 4).SelectMany(u => u)), bin[32..]);
            // Word 2 points at track B, right after A's bytes.
            Assert.Equal(32 + a.Length, Word(bin, 2));
            // Byte 30 is 1 because track A used j.
            Assert.Equal(1, bin[30]);
        }

        [Theory]
        [InlineData("'A c4 X", "unknown command 'X'")]
        [InlineData("A c", "unknown line")]
        [InlineData("#FOO 1", "unknown directive")]
        [InlineData("'A s1,2", "wrong count of numbers")]
        [InlineData("'A v1,2", "wrong count of numbers")]
        [InlineData("'A c5", "length 5 does not divide 192")]
        [InlineData("'A o8", "octave out of range")]
        [InlineData("'A o7 >", "octave out of range")]
        [InlineData("'A ]2", "']' without '['")]
        [InlineData("'A [c\n'A c", "'[' is not closed")]
        [InlineData("'A @1", "undefined number 1")]
        [InlineData("#@1 {0123}", "wave is not 32 hex digits")]
        [InlineData("#F 0 {1 x}", "wrong value 'x'")]
        [InlineData("#PCM 0 \"none.wav\"", "pcm file not found")]
        [InlineData("#PCM 0 \"text.wav\"", "pcm file is not 8 or 16 bit mono pcm wave")]
        [InlineData("#PCM 0 \"long.wav\"", "pcm file is too long")]
        public void ErrorsNameTheLineAndWriteNothing(string mml, string message)
        {
            string dir = Run.Folder();
            File.WriteAllText(Path.Combine(dir, "text.wav"), "not a wave");
            // 0x8001 8-bit samples at 4096 Hz need 0x4001 bytes, one over the limit.
            File.WriteAllBytes(Path.Combine(dir, "long.wav"), Run.Wav(4096, 8, new byte[0x8001]));
            string output = Run.Gbmc(dir, "bad", "#mode 2\n" + mml + "\n");
            Assert.Equal("line 2: " + message + ".\n" + mml.Split('\n')[0] + "\n", output);
            Assert.DoesNotContain(Directory.GetFiles(dir, "bad.*"), f => !f.EndsWith(".mml"));
        }

        [Fact]
        public void UndefinedWaveInMacroIsRefusedByFileOut()
        {
            string dir = Run.Folder();
            // Macro accepts @9 though no #@9 exists; the refusal comes after parsing, and only the
            // .mml remains.
            Assert.Equal("undefined wave tone number @9 in MODW.\n", Run.Gbmc(dir, "bad", "#W 0 {@9}\n'A zw0,1,2\n"));
            Assert.Single(Directory.GetFiles(dir));
        }

        [Fact]
        public void StartsWithUsageMissingFileOrDivtest()
        {
            string dir = Run.Folder();
            Assert.StartsWith("# GBMC MML Compiler #", Run.Program("GBMC.dll", dir));
            Assert.Equal("File not found.\n", Run.Program("GBMC.dll", dir, "none.mml"));
            Run.Program("GBMC.dll", dir, "-divtest");
            byte[] table = Read(dir, "table.bin");
            Assert.Equal(4096, table.Length);
            // The test expects 4096 bytes whose first 64 are 0 to 63.
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (byte)i), table[..64]);
        }

        /// <summary>
        /// Track A uses waves 5 then 3; wave 7 appears only inside #W 2, and the sample is 64 8-bit
        /// samples at 4096 Hz with loop 16.
        /// </summary>
        const string Instruments = "#@3 {0123456789ABCDEF0123456789ABCDEF}\n"
            + "#@5 {FEDCBA9876543210 FEDCBA9876543210}\n"
            + "#@7 {00112233445566778899AABBCCDDEEFF}\n"
            + "#F 0 {1, -1 | 2 3}\n"
            + "#W 2 {@5 @7 4}\n"
            + "#V 1 {15 14 13}\n"
            + "#P 0 {1 2}\n"
            + "#PCM 0 \"s.wav\", 16\n"
            + "'A @5 @3 zf0,1,2 zw2,0,0 zv1,3,4 zp0,5,6 @p0 c\n";

        [Fact]
        public void WavesMacrosAndSamplesFollowTheTracks()
        {
            string dir = Run.Folder();
            File.WriteAllBytes(Path.Combine(dir, "s.wav"), Run.Wav(4096, 8, Enumerable.Range(0, 64).Select(i => (byte)(i * 4)).ToArray()));
            Run.Gbmc(dir, "song", "#mode 1\n" + Instruments);
            Run.Gbmc(dir, "rom", "#mode 3\n" + Instruments);
            byte[] bin = Read(dir, "song.bin");
            // @5 @3 become indexes 0 and 1, each z command's first number becomes index 0 of its
            // own list, and c is 0x30, 48.
            byte[] a = { 0xFA, 0, 0xFA, 1, 0xF3, 0, 1, 2, 0xF2, 0, 0, 0, 0xF1, 0, 3, 4, 0xF0, 0, 5, 6, 0xE3, 0, 0x30, 48, 0xEB, 0xFF, 0xFF };
            Assert.Equal(a, bin[32..(32 + a.Length)]);

            // Wave tones in WAVELIST order, the one that only #W names last.
            int waves = 32 + a.Length + 7 * Unused.Length;
            Assert.Equal(waves, Word(bin, 16));
            Assert.Equal(new[] { "FEDCBA9876543210FEDCBA9876543210", "0123456789ABCDEF0123456789ABCDEF", "00112233445566778899AABBCCDDEEFF" },
                Enumerable.Range(0, 3).Select(i => System.Convert.ToHexString(bin, waves + 16 * i, 16)));

            // [count][loop][values] for F, W, V and P, then one pointer for each.
            int macros = waves + 48;
            // F is 4, 2, 1, 0xFF, 2, 3; W is 3, 2 then bytes for @5, @7 and 4; V is 3, 2, 15, 14,
            // 13 with the loop on its last value; P is 2, 1, 1, 2.
            byte[] data = { 4, 2, 1, 0xFF, 2, 3, 3, 2, 0xFF, 0xFD, 4, 3, 2, 15, 14, 13, 2, 1, 1, 2 };
            Assert.Equal(data, bin[macros..(macros + data.Length)]);
            int pointers = macros + data.Length;
            // Words 20 to 26 point at the four macro pointers, and word 18 at the sample entry
            // after them.
            Assert.Equal(new[] { pointers, pointers + 2, pointers + 4, pointers + 6, pointers + 8 }, new[] { 20, 22, 24, 26, 18 }.Select(i => Word(bin, i)));
            Assert.Equal(new[] { macros, macros + 6, macros + 11, macros + 16 }, Enumerable.Range(0, 4).Select(i => Word(bin, pointers + 2 * i)));

            // The sample's length and loop as bank-window addresses.
            Assert.Equal(new[] { 0x4020, 0x4010 }, new[] { Word(bin, pointers + 8), Word(bin, pointers + 10) });
            // The same byte is at 0x3C07D in the ROM, since the .bin starts at 0x3C060 and 0x3C060
            // + 29 = 0x3C07D.
            Assert.Equal(2, bin[29]);

            byte[] rom = Read(dir, "rom.gbc");
            Assert.Equal(2, rom[0x3C07D]);
            // Source sample i is 4i, so its top nibble is i / 4, and byte j packs samples 2j and
            // 2j + 1.
            Assert.Equal(Enumerable.Range(0, 32).Select(j => (byte)(j / 2 << 4 | (2 * j + 1) / 4)), rom[0x40000..0x40020]);
            Assert.Equal(0xFF, rom[0x40020]);
        }

        /// <summary>
        /// 8-bit at 8192 Hz keeps every other sample: 0x10, 0x20, 0x3F give bytes 0x12, 0x30.
        /// 16-bit at 2048 Hz uses each sample twice: high bytes 0x80 and 0x12 plus 128 give nibbles
        /// 0 and 9, so 0x00, 0x99.
        /// </summary>
        [Theory]
        [InlineData(8, 8192, new byte[] { 0x10, 0xEE, 0x20, 0xEE, 0x3F, 0xEE }, new byte[] { 0x12, 0x30 })]
        [InlineData(16, 2048, new byte[] { 0x00, 0x80, 0x34, 0x12 }, new byte[] { 0x00, 0x99 })]
        public void SamplesAreTakenTo4096HzAnd4Bits(int bits, int rate, byte[] wav, byte[] pcm)
        {
            string dir = Run.Folder();
            File.WriteAllBytes(Path.Combine(dir, "s.wav"), Run.Wav(rate, bits, wav));
            Run.Gbmc(dir, "song", "#PCM 0 \"s.wav\"\n'A @p0\n");
            // The .gbs data starts at 0x4000 in the player's memory; the sample, a bank later.
            byte[] gbs = Read(dir, "song.gbs");
            Assert.Equal(pcm, gbs[0x7C70..(0x7C70 + pcm.Length)]);
            // The byte after the sample is expected to be 0xFF.
            Assert.Equal(0xFF, gbs[0x7C70 + pcm.Length]);
        }
    }
}
