/*
 * Test helpers that run the built GBMC and AlbumGBDSP programs through the dotnet host and return
 * their captured standard output. Folder makes a new, uniquely named folder under the temp path
 * for a test to work in. Gbmc writes MML in Shift_JIS there before compiling it, AssertRom checks
 * a produced ROM's size and checksums, and Wav builds mono PCM WAV bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the built programs in a process of their own, as the README's commands do, each
    /// test in a new folder.
    /// </summary>
    static class Run
    {
        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gbmc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Program(string dll, string dir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // The UTF-8 locale goes with the UTF-8 decoding of standard output.
            start.Environment["LANG"] = "C.UTF-8";
            // ArgumentList passes each argument as one item, even with spaces.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Output is read before WaitForExit, because waiting first can deadlock once the child
            // fills the pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // Writes NAME.mml in Shift_JIS and compiles it with GBMC.
        public static string Gbmc(string dir, string name, string mml)
        {
            // On .NET Core, GetEncoding("shift_jis") needs this provider registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.WriteAllText(Path.Combine(dir, name + ".mml"), mml, Encoding.GetEncoding("shift_jis"));
            return Program("GBMC.dll", dir, name + ".mml");
        }

        public static string Album(string dir, params string[] args)
        {
            return Program("AlbumGBDSP.dll", dir, args);
        }

        // A ROM's size code at 0x148, header checksum at 0x14D and global checksum at 0x14E-0x14F.
        public static void AssertRom(byte[] rom)
        {
            // Size code n means 32 KiB shifted left n times, so code 2 gives 0x20000 bytes.
            Assert.Equal(0x8000 << rom[0x148], rom.Length);
            int header = 0;
            for (int i = 0x134; i <= 0x14C; i++)
            {
                // Each byte subtracts itself plus one, and only the low 8 bits are compared.
                header -= rom[i] + 1;
            }
            Assert.Equal((byte)header, rom[0x14D]);
            // Every byte but the two checksum bytes is summed, and the low 16 bits must match them
            // big-endian.
            int sum = rom.Sum(b => (int)b) - rom[0x14E] - rom[0x14F];
            Assert.Equal(sum & 0xFFFF, rom[0x14E] << 8 | rom[0x14F]);
        }

        public static byte[] Wav(int rate, int bits, byte[] data)
        {
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the 36 header bytes after it plus the data.
            w.Write(36 + data.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            // Format 1 (PCM), then 1 channel.
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            // Byte rate for one channel: 44100 Hz at 16 bits gives 88200.
            w.Write(rate * bits / 8);
            w.Write((short)(bits / 8));
            w.Write((short)bits);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data.Length);
            w.Write(data);
            return wav.ToArray();
        }
    }
}
