/*
 * Compiles an MML text file into per-track byte streams and definition tables held in public
 * static fields, then hands them to FileOut for the output files. Main checks the arguments and
 * calls Compile, which reads the Shift_JIS lines one by one. Lines starting with '#' go to
 * Directive, which fills song info, mode, wave tones, macros and PCM samples. Lines starting with
 * a quote go to Track, once for each track they name. Both parsers share the static src and pos
 * cursor with the readers Num, Expect, Skip, Length and Pitch, so each parser resets src and pos
 * before reading. A parse error is a FormatException that Compile catches, and it then reports the
 * line and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GBMCC
{
    /// <summary>
    /// Reads an MML file in one pass, top to bottom, into the fields that FileOut lays out.
    /// </summary>
    class Program
    {
        //トラックデータ A-H
        static public List<byte>[] gData = Enumerable.Range(0, 8).Select(i => new List<byte>()).ToArray();
        /// <summary>
        /// Set at the end of Compile to each track's byte count, terminator included.
        /// </summary>
        static public int[] gDatP = new int[8];
        /// <summary>
        /// 0 unless a #MODE directive sets it.
        /// </summary>
        static public int gMODE = 0;
        /// <summary>
        /// 0 unless a #FRQ directive sets it.
        /// </summary>
        static public int gFRQ = 0;
        /// <summary>
        /// Becomes 1 once any track uses the j command, and nothing sets it back.
        /// </summary>
        static public int DIR1 = 0;
        static public byte[] SongInfoTitle = new byte[32];
        static public byte[] SongInfoAuthor = new byte[32];
        static public byte[] SongInfoCopyright = new byte[32];

        // The lists hold the numbers that track MML uses, in the order of first use; the
        // dictionaries hold every definition by its number.
        static public List<int> WAVELIST = new List<int>();
        /// <summary>
        /// Wave tone number to the 16 bytes read from its #@ line; a later #@ with the same number
        /// replaces the earlier one.
        /// </summary>
        static public Dictionary<int, byte[]> WAVEDAT = new Dictionary<int, byte[]>();
        static public List<int> MODFLIST = new List<int>();
        static public List<int> MODWLIST = new List<int>();
        static public List<int> MODVLIST = new List<int>();
        static public List<int> MODPLIST = new List<int>();
        static public Dictionary<int, byte[]> MODFDATA = new Dictionary<int, byte[]>();
        static public Dictionary<int, int[]> MODWDATA = new Dictionary<int, int[]>();
        static public Dictionary<int, byte[]> MODVDATA = new Dictionary<int, byte[]>();
        static public Dictionary<int, byte[]> MODPDATA = new Dictionary<int, byte[]>();
        /// <summary>
        /// These fields, like the wave and macro fields above, must stay declared before COMMANDS,
        /// because static initializers run in textual order and COMMANDS captures them.
        /// </summary>
        static public List<int> PCMLIST = new List<int>();
        static public Dictionary<int, byte[]> PCMDAT = new Dictionary<int, byte[]>();
        /// <summary>
        /// -1 when the #PCM line gives no loop value.
        /// </summary>
        static public Dictionary<int, int> PCMLOOP = new Dictionary<int, int>();

        //トラックごとの状態
        static int[] octave = { 4, 4, 4, 4, 4, 4, 4, 4 };
        /// <summary>
        /// 48 ticks is a quarter note, since Length counts 192 ticks to a whole note.
        /// </summary>
        static int[] deflen = { 48, 48, 48, 48, 48, 48, 48, 48 };
        /// <summary>
        /// Stays 0xFFFF until L marks a place; written after SONGLOOP at the end of each track.
        /// </summary>
        static int[] looppoint = { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF };
        /// <summary>
        /// Offsets in the track's bytes where each open '[' stood; nesting works because ']' pops
        /// the latest.
        /// </summary>
        static Stack<int>[] loopstack = Enumerable.Range(0, 8).Select(i => new Stack<int>()).ToArray();
        /// <summary>
        /// Line of the latest '[' on each track, so an unclosed loop is reported on that line and
        /// not on the last line.
        /// </summary>
        static int[] loopline = new int[8];

        // The text being read and the place in it.
        static string src;
        static int pos;
        /// <summary>
        /// Static so the catch in Compile can name the failing line.
        /// </summary>
        static int lineno;

        // Commands that write their code and then their numbers. Where a list is given, the first
        // number is a definition's number and is written as its place in that list.
        static Dictionary<string, (CMD code, int count, List<int> list, ICollection<int> defined)> COMMANDS =
            new Dictionary<string, (CMD, int, List<int>, ICollection<int>)>
        {
            { "&", (CMD.AND, 0, null, null) },
            { "v", (CMD.VOL, 1, null, null) },
            { "p", (CMD.PAN, 1, null, null) },
            { "@", (CMD.WFORM, 1, WAVELIST, WAVEDAT.Keys) },
            { "x", (CMD.DUTY, 1, null, null) },
            { "s", (CMD.SWEEP, 3, null, null) },
            { "%", (CMD.DETUNE, 1, null, null) },
            { "t", (CMD.TEMPO, 1, null, null) },
            { "y", (CMD.REG, 2, null, null) },
            { "?", (CMD.NOP, 0, null, null) },
            { "zf", (CMD.SETMF, 3, MODFLIST, MODFDATA.Keys) },
            { "zw", (CMD.SETMW, 3, MODWLIST, MODWDATA.Keys) },
            { "zv", (CMD.SETMV, 3, MODVLIST, MODVDATA.Keys) },
            { "zp", (CMD.SETMP, 3, MODPLIST, MODPDATA.Keys) },
            { "@a", (CMD.SETARPG, 2, null, null) },
            { "z+", (CMD.MACROPUSH, 0, null, null) },
            { "z-", (CMD.MACROPOP, 0, null, null) },
            { "z1", (CMD.MACROPAT1, 1, null, null) },
            { "z2", (CMD.MACROPAT2, 1, null, null) },
            { "q", (CMD.GATETIMEQ, 1, null, null) },
            { "q+", (CMD.GATETIMEP, 1, null, null) },
            { "q-", (CMD.GATETIMEM, 1, null, null) },
            { "w", (CMD.NOISE, 3, null, null) },
            { "n", (CMD.NOISENOTE, 1, null, null) },
            { "@p", (CMD.SETPCM, 1, PCMLIST, PCMDAT.Keys) },
            { "@o", (CMD.PCMOUT, 1, null, null) },
            { "@v", (CMD.MASVOL, 2, null, null) },
            { "@i", (CMD.SETIMA, 1, null, null) },
            { "@m", (CMD.WMORPH1, 1, null, null) },
            { "@M", (CMD.WMORPH2, 1, null, null) },
            { "j", (CMD.DIRSKIP, 0, null, null) },
        };

        static void Main(string[] args)
        {
            // Registers the code pages provider so Encoding.GetEncoding("shift_jis") works on .NET
            // Core and later; Compile and SongInfo both depend on it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length < 1)
            {
                Console.WriteLine("# GBMC MML Compiler #");
                Console.WriteLine("> GBMC SONG.mml ... Compile SONG.mml to SONG.gbs / .bin / .gbc / .gb (#mode)");
                Console.WriteLine("> GBMC -divtest ... Write table.bin");
                return;
            }
            // -divtest skips compiling and hands off to GBMC.ETC.divtest, which the usage line
            // says writes table.bin.
            if (args[0] == "-divtest")
            {
                GBMC.ETC.divtest();
                return;
            }
            if (!File.Exists(args[0]))
            {
                Console.WriteLine("File not found.");
                return;
            }
            if (Compile(args[0]))
            {
                // ChangeExtension with null drops the extension, so SONG.mml gives the base path
                // SONG for FileOut.
                FileOut.FileOutput(Path.ChangeExtension(args[0], null));
            }
        }

        /// <summary>
        /// Returns false after printing the 1-based line number and the raw line for any
        /// FormatException; other exceptions are not caught.
        /// </summary>
        static bool Compile(string FileName)
        {
            string[] lines = File.ReadAllLines(FileName, Encoding.GetEncoding("shift_jis"));
            string dir = Path.GetDirectoryName(Path.GetFullPath(FileName));
            try
            {
                for (lineno = 0; lineno < lines.Length; lineno++)
                {
                    string line = lines[lineno];
                    // Everything from the first ';' is dropped, including a ';' inside a quoted
                    // #TITLE string.
                    if (line.IndexOf(';') >= 0)
                    {
                        line = line.Substring(0, line.IndexOf(';'));
                    }
                    line = line.Trim();
                    if (line == "")
                    {
                        continue;
                    }
                    if (line[0] == '#')
                    {
                        Directive(line, dir);
                    }
                    else if (line[0] == '\'')
                    {
                        // The letters after ' name the tracks; the rest is read once for each.
                        int k = 1;
                        // k stops at the first character that is not A to H, so 'CD x2 reads " x2"
                        // for tracks C and D; a letter given twice writes the text twice.
                        while (k < line.Length && line[k] >= 'A' && line[k] <= 'H')
                        {
                            k++;
                        }
                        if (k == 1)
                        {
                            Fail("no track name.");
                        }
                        for (int i = 1; i < k; i++)
                        {
                            // line[i] - 'A' maps A to H onto 0 to 7. Track resets src and pos, so
                            // each pass reads the text from its start, while octave and default
                            // length carry over per track from earlier lines.
                            Track(line[i] - 'A', line.Substring(k));
                        }
                    }
                    else
                    {
                        Fail("unknown line.");
                    }
                }
                // Checked only after all lines, since a '[' may be closed on a later line of the
                // same track.
                for (int i = 0; i < 8; i++)
                {
                    if (loopstack[i].Count != 0)
                    {
                        // Points lineno at the line of the '[' so the catch prints that line.
                        lineno = loopline[i];
                        Fail("'[' is not closed.");
                    }
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine("line {0}: {1}", lineno + 1, e.Message);
                Console.WriteLine(lines[lineno]);
                return false;
            }

            //トラック終端
            for (int i = 0; i < 8; i++)
            {
                // Every track, even one that no line named, ends with SONGLOOP and a 16-bit loop
                // offset, which is 0xFFFF when no L was given.
                gData[i].Add((byte)CMD.SONGLOOP);
                Add16(gData[i], looppoint[i]);
                gDatP[i] = gData[i].Count;
            }
            return true;
        }

        static void Fail(string message)
        {
            throw new FormatException(message);
        }

        static void Directive(string line, string dir)
        {
            // The name is '@' or a run of letters, so "#@3 {...}" gives @ and "3 {...}", and "#PCM
            // 0" gives PCM, not P. A line matching neither leaves src empty and ends in "unknown
            // directive"; names are compared in upper case, so #mode works.
            Match m = Regex.Match(line, @"^#(@|[A-Za-z]+)(.*)$");
            src = m.Groups[2].Value;
            pos = 0;
            switch (m.Groups[1].Value.ToUpper())
            {
                case "TITLE":
                    SongInfoTitle = SongInfo(Enclosed('"', '"'));
                    break;
                case "AUTHOR":
                    SongInfoAuthor = SongInfo(Enclosed('"', '"'));
                    break;
                case "COPYRIGHT":
                    SongInfoCopyright = SongInfo(Enclosed('"', '"'));
                    break;
                case "MODE":
                    gMODE = Num();
                    break;
                case "FRQ":
                    gFRQ = Num();
                    break;
                case "@":
                    {
                        int n = Num();
                        // Whitespace is removed so the 32 digits may be split, as in
                        // {FEDCBA9876543210 FEDCBA9876543210}; they become 16 bytes.
                        string hex = Regex.Replace(Enclosed('{', '}'), @"\s", "");
                        if (!Regex.IsMatch(hex, "^[0-9A-Fa-f]{32}$"))
                        {
                            Fail("wave is not 32 hex digits.");
                        }
                        WAVEDAT[n] = Convert.FromHexString(hex);
                        break;
                    }
                case "F":
                    // Count and loop index are cast to byte here; the values were already cut to a
                    // byte in Macro.
                    MODFDATA[Num()] = Macro(false).Select(v => (byte)v).ToArray();
                    break;
                case "W":
                    MODWDATA[Num()] = Macro(true);
                    break;
                case "V":
                    MODVDATA[Num()] = Macro(false).Select(v => (byte)v).ToArray();
                    break;
                case "P":
                    MODPDATA[Num()] = Macro(false).Select(v => (byte)v).ToArray();
                    break;
                case "PCM":
                    {
                        int n = Num();
                        // The path is taken relative to the MML file's folder.
                        PCMDAT[n] = Wave(Path.Combine(dir, Enclosed('"', '"')));
                        PCMLOOP[n] = -1;
                        // An optional ", loop" may follow the file name.
                        if (Skip())
                        {
                            Expect(',');
                            PCMLOOP[n] = Num();
                        }
                        break;
                    }
                default:
                    Fail("unknown directive.");
                    break;
            }
            // Any non-space text left after a directive's arguments is an error.
            if (Skip())
            {
                Fail("unknown character '" + src[pos] + "'.");
            }
        }

        // Song info text is Shift_JIS, cut or padded with 0 to 32 bytes.
        static byte[] SongInfo(string text)
        {
            byte[] info = new byte[32];
            byte[] sjis = Encoding.GetEncoding("shift_jis").GetBytes(text);
            Array.Copy(sjis, info, Math.Min(32, sjis.Length));
            return info;
        }

        // The text between open and close: a "string" or a {body}.
        static string Enclosed(char open, char close)
        {
            Expect(open);
            // The first close character after pos ends the text, so a string cannot hold its
            // closing quote and bodies cannot nest.
            int end = src.IndexOf(close, pos);
            if (end < 0)
            {
                Fail("'" + close + "' expected.");
            }
            string text = src.Substring(pos, end - pos);
            pos = end + 1;
            return text;
        }

        // [count][loop index][values...]: the loop starts at the value after '|', or the last
        // value holds. In #W, @k is wave tone k, kept as 1000 + k for FileOut.
        static int[] Macro(bool wave)
        {
            List<int> values = new List<int>();
            int loop = -1;
            // '|' is padded with spaces so "1|2" still splits into three tokens; spaces, commas
            // and tabs all separate values.
            foreach (string v in Enclosed('{', '}').Replace("|", " | ").Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                // Only the first '|' marks the loop; a second one falls through to int.TryParse
                // and fails as a wrong value.
                if (v == "|" && loop == -1)
                {
                    loop = values.Count;
                }
                else if (wave && v[0] == '@' && int.TryParse(v.Substring(1), out n))
                {
                    values.Add(1000 + n);
                }
                else if (int.TryParse(v, out n))
                {
                    // Plain values are cut to a byte here, so -1 is stored as 255.
                    values.Add((byte)n);
                }
                else
                {
                    Fail("wrong value '" + v + "'.");
                }
            }
            int count = values.Count;
            // For {1, -1 | 2 3} the result is 4, 2, 1, 255, 2, 3. Without '|', as in {15 14 13},
            // the loop index is count - 1 = 2, so the last value holds; an empty body gives 0, -1.
            values.InsertRange(0, new[] { count, (loop == -1) ? count - 1 : loop });
            return values.ToArray();
        }

        // A RIFF WAVE file of plain PCM, one channel, 8 or 16 bits, taken to 4096 Hz 4-bit
        // samples, two a byte with the first in the high nibble.
        static byte[] Wave(string path)
        {
            if (!File.Exists(path))
            {
                Fail("pcm file not found.");
            }
            byte[] w = File.ReadAllBytes(path);
            int fmt = -1;
            int data = -1;
            int size = 0;
            // A file without the RIFF and WAVE tags sets p to its length, so no chunk is read and
            // the format check fails.
            int p = (w.Length >= 12 && Encoding.ASCII.GetString(w, 0, 4) == "RIFF" && Encoding.ASCII.GetString(w, 8, 4) == "WAVE") ? 12 : w.Length;
            while (p + 8 <= w.Length)
            {
                // Each chunk size is clamped to the bytes left in the file.
                size = (int)Math.Min(BitConverter.ToUInt32(w, p + 4), (uint)(w.Length - p - 8));
                if (Encoding.ASCII.GetString(w, p, 4) == "fmt ")
                {
                    fmt = p + 8;
                }
                if (Encoding.ASCII.GetString(w, p, 4) == "data")
                {
                    data = p + 8;
                    // The walk stops at the data chunk, so a fmt chunk placed after it is not
                    // seen.
                    break;
                }
                // RIFF chunks are padded to an even length, hence size & 1.
                p += 8 + size + (size & 1);
            }
            // In the fmt chunk, format tag 1 is integer PCM, the channel count is at +2, the
            // sample rate at +4 and the bits per sample at +14.
            if (fmt < 0 || data < 0 || BitConverter.ToInt16(w, fmt) != 1 || BitConverter.ToInt16(w, fmt + 2) != 1
                || (BitConverter.ToInt16(w, fmt + 14) != 8 && BitConverter.ToInt16(w, fmt + 14) != 16))
            {
                Fail("pcm file is not 8 or 16 bit mono pcm wave.");
            }
            int rate = BitConverter.ToInt32(w, fmt + 4);
            // step is bytes per sample, so length counts source samples.
            int step = BitConverter.ToInt16(w, fmt + 14) / 8;
            long length = size / step;
            // Sample k is the source's nearest sample at or before k / 4096 seconds.
            int count = (int)((length * 4096 + rate - 1) / rate);
            byte[] pcm = new byte[(count + 1) / 2];
            // 0x4000 bytes hold 32768 samples, eight seconds at 4096 Hz; 0x8001 samples at 4096 Hz
            // need 0x4001 bytes and fail.
            if (pcm.Length > 0x4000)
            {
                Fail("pcm file is too long.");
            }
            for (int k = 0; k < count; k++)
            {
                // In the 8192 Hz case, k = 0, 1, 2 read source samples 0, 2 and 4.
                int i = data + (int)((long)k * rate / 4096) * step;
                // 8-bit PCM is already unsigned. For 16-bit signed little-endian samples only the
                // high byte is kept, and adding 128 makes 0x80 (most negative) into 0 and 0x12
                // into 0x92.
                int value = (step == 1) ? w[i] : (byte)(w[i + 1] + 128);
                // The top 4 bits go in the high nibble for even k and in the low nibble for odd k;
                // samples 0x10, 0x20, 0x3F give bytes 0x12, 0x30.
                pcm[k / 2] |= (byte)((value >> 4) << ((k % 2 == 0) ? 4 : 0));
            }
            return pcm;
        }

        static void Track(int t, string mml)
        {
            List<byte> d = gData[t];
            src = mml;
            pos = 0;
            while (Skip())
            {
                char c = src[pos];
                // Two-character keys such as zf, @a or q+ are tried first, so they are not read as
                // z, @ or q followed by other text.
                string key = (pos + 1 < src.Length && COMMANDS.ContainsKey(src.Substring(pos, 2))) ? src.Substring(pos, 2) : c.ToString();
                pos += key.Length;
                if ("cdefgab".IndexOf(c) >= 0)
                {
                    // Notes step back so Pitch reads the letter itself.
                    pos--;
                    Note(d, t, Pitch(t));
                }
                else if (c == 'r')
                {
                    Note(d, t, (int)CMD.RST);
                }
                else if (c == '^')
                {
                    Note(d, t, (int)CMD.TIE);
                }
                else if (c == 'o' || c == '<' || c == '>')
                {
                    // Checked after the change, so o7 > fails just as o8 does.
                    octave[t] = (c == 'o') ? Num() : octave[t] + ((c == '>') ? 1 : -1);
                    if (octave[t] < 0 || octave[t] > 7)
                    {
                        Fail("octave out of range.");
                    }
                }
                else if (c == 'l')
                {
                    // Sets the length for later notes with no number; l8 gives 24 ticks.
                    deflen[t] = Length(t);
                }
                else if (c == '{')
                {
                    //ポルタメント {a,b}
                    int from = Pitch(t);
                    Expect(',');
                    int to = Pitch(t);
                    Expect('}');
                    // The byte after SETPORTU or SETPORTD is the semitone distance; {c,e}4 at o4
                    // writes SETPORTU, 4, then note 48 with 48 ticks, the length read after '}'.
                    d.Add((byte)((to >= from) ? CMD.SETPORTU : CMD.SETPORTD));
                    d.Add((byte)Math.Abs(to - from));
                    Note(d, t, from);
                }
                else if (c == '[')
                {
                    // Offset of the loop start within this track's bytes; ']' writes it back as 16
                    // bits.
                    loopstack[t].Push(d.Count);
                    loopline[t] = lineno;
                }
                else if (c == ']')
                {
                    if (loopstack[t].Count == 0)
                    {
                        Fail("']' without '['.");
                    }
                    // The count after ']' is read like a command's one number, so a missing count
                    // fails as a wrong count. [c & c]3 with '[' at offset 14 writes LOOP, 3, 14,
                    // 0.
                    Command(d, (CMD.LOOP, 1, null, null));
                    Add16(d, loopstack[t].Pop());
                }
                else if (c == 'L')
                {
                    // A later L replaces the earlier one.
                    looppoint[t] = d.Count;
                }
                else if (COMMANDS.ContainsKey(key))
                {
                    if (c == 'j')
                    {
                        DIR1 = 1;
                    }
                    Command(d, COMMANDS[key]);
                }
                else
                {
                    Fail("unknown command '" + c + "'.");
                }
            }
        }

        static void Command(List<byte> d, (CMD code, int count, List<int> list, ICollection<int> defined) cmd)
        {
            d.Add((byte)cmd.code);
            for (int i = 0; i < cmd.count; i++)
            {
                // Commas go only between numbers; the first number comes straight after the
                // command letters.
                if (i > 0 && (!Skip() || src[pos++] != ','))
                {
                    Fail("wrong count of numbers.");
                }
                int n = Num();
                // Only the first number of a listed command is a definition number. It must
                // already be defined on an earlier line, and it is replaced by its index in the
                // order of first use, so "@5 @3" writes 0 then 1.
                if (i == 0 && cmd.list != null)
                {
                    if (!cmd.defined.Contains(n))
                    {
                        Fail("undefined number " + n + ".");
                    }
                    if (!cmd.list.Contains(n))
                    {
                        cmd.list.Add(n);
                    }
                    n = cmd.list.IndexOf(n);
                }
                // Cut to a byte, so y-1,2 writes 0xFF, 2.
                d.Add((byte)n);
            }
            // A comma after the last number means too many numbers, as in v1,2.
            if (Skip() && src[pos] == ',')
            {
                Fail("wrong count of numbers.");
            }
        }

        // Note byte = octave * 12 + semitone.
        static int Pitch(int t)
        {
            Skip();
            // The spaces pad the string so each letter's index is its semitone: c 0, d 2, e 4, f
            // 5, g 7, a 9, b 11. Skip has already passed any whitespace, so a space never matches.
            int semitone = (pos < src.Length) ? "c d ef g a b".IndexOf(src[pos]) : -1;
            if (semitone < 0)
            {
                Fail("note expected.");
            }
            pos++;
            if (pos < src.Length && (src[pos] == '+' || src[pos] == '#' || src[pos] == '-'))
            {
                // + or # raises by one and - lowers by one; d+ at o4 is 48 + 3 = 0x33.
                semitone += (src[pos++] == '-') ? -1 : 1;
            }
            return octave[t] * 12 + semitone;
        }

        // Writes a note, rest or tie with its length and the lengths of the ^ that follow it.
        static void Note(List<byte> d, int t, int note)
        {
            int ticks = Length(t);
            // Ties after a note are summed into it, so "r2 ^4" gives 96 + 48 = 144 ticks.
            while (Skip() && src[pos] == '^')
            {
                pos++;
                ticks += Length(t);
            }
            d.Add((byte)note);
            // Over 255 ticks, the rest is written as TIE pieces of at most 255: g1^1 is 384 ticks,
            // written as 255 and then TIE 129.
            d.Add((byte)Math.Min(ticks, 255));
            for (ticks -= 255; ticks > 0; ticks -= 255)
            {
                d.Add((byte)CMD.TIE);
                d.Add((byte)Math.Min(ticks, 255));
            }
        }

        // A whole note is 192 ticks; each dot adds half of the part before it.
        static int Length(int t)
        {
            Skip();
            int ticks = deflen[t];
            int start = pos;
            while (pos < src.Length && char.IsDigit(src[pos]))
            {
                pos++;
            }
            if (pos > start)
            {
                int n = int.Parse(src.Substring(start, pos - start));
                // n must divide 192, so 3 and 64 pass and 5 fails; 0 is refused before the modulo
                // would divide by zero.
                if (n == 0 || 192 % n != 0)
                {
                    Fail("length " + n + " does not divide 192.");
                }
                ticks = 192 / n;
            }
            // Dots also apply to the default length when no number is given; 4. is 48 + 24 = 72,
            // and 4.. adds 12 more.
            for (int part = ticks; pos < src.Length && src[pos] == '.'; pos++)
            {
                part /= 2;
                ticks += part;
            }
            return ticks;
        }

        static int Num()
        {
            // Leading whitespace and a sign are allowed, and only the matched text is consumed.
            Match m = Regex.Match(src.Substring(pos), @"^\s*([+-]?\d+)");
            if (!m.Success)
            {
                // Commands, loop counts and directives all read their numbers here, so any missing
                // number is reported as a wrong count.
                Fail("wrong count of numbers.");
            }
            pos += m.Length;
            return int.Parse(m.Groups[1].Value);
        }

        static void Expect(char c)
        {
            // Skips whitespace before checking, and consumes the character only when it matches.
            if (!Skip() || src[pos] != c)
            {
                Fail("'" + c + "' expected.");
            }
            pos++;
        }

        // Skips spaces; false at the end of the text.
        static bool Skip()
        {
            while (pos < src.Length && char.IsWhiteSpace(src[pos]))
            {
                pos++;
            }
            return pos < src.Length;
        }

        static void Add16(List<byte> d, int value)
        {
            // Low byte first: 14 becomes 14, 0 and 0xFFFF becomes 0xFF, 0xFF.
            d.Add((byte)(value & 0xFF));
            d.Add((byte)(value >> 8));
        }
    }
}
