/*
 * Packs the compiled song data held in static Program fields into one byte block and writes it as
 * .gbs, .bin, .gbc and/or .gb files. FileOutput builds the block: a 32-byte header of
 * little-endian 16-bit offsets, then per-bank sequence data, wave table, MODF/MODW/MODV/MODP
 * blocks, their pointer tables and PCM descriptors. It also appends to Program.WAVELIST. BinWriter
 * prefixes a driver image read from an embedded resource and trimmed per format, then appends PCM
 * samples in 0x4000-byte banks. For ROM formats, FixRom then sets the size byte and both
 * checksums. isFileExistsAndLocked guards each write so a file held open elsewhere is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GBMCC
{
    /// <summary>
    /// Stateless helpers; every input comes from static Program fields, which must be filled by
    /// compilation before FileOutput is called.
    /// </summary>
    class FileOut
    {
        //lockされていないことが動作条件
        static public bool isFileExistsAndLocked(string path)
        {
            //存在するならtrue
            if (File.Exists(path))
            {
                // Starts null so the finally block closes the stream only when the open succeeded.
                FileStream fs = null;
                try
                {
                    // Opening for read/write while allowing shared read/write succeeds unless
                    // another handle blocks it, so success means the file is not locked.
                    fs = new FileStream(
                        path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    return false;
                }
                catch (DirectoryNotFoundException)
                {
                    return false;
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
                catch (IOException)
                {
                    // An IOException is treated as a lock only if the file still exists; if it
                    // vanished meanwhile, control falls through to the final false.
                    if (File.Exists(path))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Any other failure, such as a permission error, reports "not locked", so
                    // callers go on and hit the error when they write.
                    return false;
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns false on an undefined wave number in MODW or an oversized block; otherwise
        /// writes the formats chosen by gMODE and returns true even if a write was skipped.
        /// </summary>
        static public bool FileOutput(string DstFileName)
        {
            List<byte> dat = new List<byte>();
            // Offsets start at 32 because the 32-byte header is inserted in front of dat at the
            // end, so every offset is relative to the block start.
            int pos = 32;
            byte[] header = new byte[32];
            int[] MODF_pos = new int[Program.MODFLIST.Count];
            int[] MODW_pos = new int[Program.MODWLIST.Count];
            int[] MODV_pos = new int[Program.MODVLIST.Count];
            int[] MODP_pos = new int[Program.MODPLIST.Count];

            //ヘッダ
            for (int i = 0; i < 8; i++)  //i=BANK
            {
                //アドレス
                header[i * 2] = (byte)(pos & 0xFF);
                // Header bytes 0–15 hold the start of each of the 8 banks; if bank 0 has 100
                // bytes, header[0..1] is 32,0 and bank 1 starts at 132.
                header[i * 2 + 1] = (byte)(pos >> 8);
                for (int j = 0; j < Program.gDatP[i]; j++)
                {
                    dat.Add(Program.gData[i][j]);
                }
                pos += Program.gDatP[i];
            }

            //MODWの音色位置たち
            //音色データ要素数(16byte*wave数)
            header[16] = (byte)(pos & 0xFF);
            // header[16..17] is the offset of the wave table, 16 bytes per wave.
            header[17] = (byte)(pos >> 8);
            for (int i = 0; i < Program.WAVELIST.Count; i++)
            {
                for (int k = 0; k < 16; k++)
                {
                    dat.Add(Program.WAVEDAT[Program.WAVELIST[i]][k]);
                }
            }
            //追加音色波形を加える
            for (int i = 0; i < Program.MODWLIST.Count; i++)
            {
                for (int j = 0; j < Program.MODWDATA[Program.MODWLIST[i]].Length; j++)
                {
                    int value = Program.MODWDATA[Program.MODWLIST[i]][j];
                    // Values of 1000 or more refer to wave tone value−1000, for example 1005
                    // refers to wave 5.
                    if (value >= 1000)//追加音色
                    {
                        value -= 1000;
                        if (!Program.WAVEDAT.ContainsKey(value))
                        {
                            Console.WriteLine("undefined wave tone number @{0} in MODW.", value);
                            return false;
                        }
                        // Each newly referenced wave is appended once to WAVELIST and to the
                        // table, so its list index equals its slot in the table.
                        if (Program.WAVELIST.IndexOf(value) == -1)
                        {
                            Program.WAVELIST.Add(value);
                            for (int k = 0; k < 16; k++)
                            {
                                dat.Add(Program.WAVEDAT[value][k]);
                            }
                        }
                    }
                }
            }
            // Advanced only after both loops, so the count includes the waves added from MODW.
            pos += 16 * Program.WAVELIST.Count;

            //MODFの位置たち
            for (int i = 0; i < Program.MODFLIST.Count; i++)
            {
                // Block starts are recorded here and written into the pointer tables after all
                // blocks are laid out.
                MODF_pos[i] = pos;
                for (int j = 0; j < Program.MODFDATA[Program.MODFLIST[i]].Length; j++)
                {
                    dat.Add(Program.MODFDATA[Program.MODFLIST[i]][j]);
                }
                pos += Program.MODFDATA[Program.MODFLIST[i]].Length;
            }

            //MODWの位置たち
            for (int i = 0; i < Program.MODWLIST.Count; i++)
            {
                MODW_pos[i] = pos;
                for (int j = 0; j < Program.MODWDATA[Program.MODWLIST[i]].Length; j++)
                {
                    int value = Program.MODWDATA[Program.MODWLIST[i]][j];
                    if (value >= 1000)//追加音色
                    {
                        value -= 1000;
                        int position = Program.WAVELIST.IndexOf(value);
                        // The wave reference is stored as the complement of its table index: index
                        // 2 becomes 0xFD. The first MODW pass guarantees the index is found.
                        dat.Add((byte)(~position & 0xFF));
                    }
                    else
                    {
                        // Plain values are cast to byte, keeping only their low 8 bits.
                        dat.Add((byte)Program.MODWDATA[Program.MODWLIST[i]][j]);
                    }
                }
                pos += Program.MODWDATA[Program.MODWLIST[i]].Length;
            }

            //MODVの位置たち
            for (int i = 0; i < Program.MODVLIST.Count; i++)
            {
                MODV_pos[i] = pos;
                for (int j = 0; j < Program.MODVDATA[Program.MODVLIST[i]].Length; j++)
                {
                    dat.Add(Program.MODVDATA[Program.MODVLIST[i]][j]);
                }
                pos += Program.MODVDATA[Program.MODVLIST[i]].Length;
            }

            //MODPの位置たち
            for (int i = 0; i < Program.MODPLIST.Count; i++)
            {
                MODP_pos[i] = pos;
                for (int j = 0; j < Program.MODPDATA[Program.MODPLIST[i]].Length; j++)
                {
                    dat.Add(Program.MODPDATA[Program.MODPLIST[i]][j]);
                }
                pos += Program.MODPDATA[Program.MODPLIST[i]].Length;
            }

            //MODFのポインタアドレス
            header[20] = (byte)(pos & 0xFF);
            // header[20..27] locate four tables of 2-byte little-endian offsets, one entry per
            // MODF, MODW, MODV and MODP block, in list order.
            header[21] = (byte)(pos >> 8);
            for (int i = 0; i < Program.MODFLIST.Count; i++)
            {
                dat.Add((byte)(MODF_pos[i] & 0xFF));
                dat.Add((byte)(MODF_pos[i] >> 8));
            }
            pos += Program.MODFLIST.Count * 2;

            //MODWのポインタアドレス
            header[22] = (byte)(pos & 0xFF);
            header[23] = (byte)(pos >> 8);
            for (int i = 0; i < Program.MODWLIST.Count; i++)
            {
                dat.Add((byte)(MODW_pos[i] & 0xFF));
                dat.Add((byte)(MODW_pos[i] >> 8));
            }
            pos += Program.MODWLIST.Count * 2;

            //MODVのポインタアドレス
            header[24] = (byte)(pos & 0xFF);
            header[25] = (byte)(pos >> 8);
            for (int i = 0; i < Program.MODVLIST.Count; i++)
            {
                dat.Add((byte)(MODV_pos[i] & 0xFF));
                dat.Add((byte)(MODV_pos[i] >> 8));
            }
            pos += Program.MODVLIST.Count * 2;

            //MODPのポインタアドレス
            header[26] = (byte)(pos & 0xFF);
            header[27] = (byte)(pos >> 8);
            for (int i = 0; i < Program.MODPLIST.Count; i++)
            {
                dat.Add((byte)(MODP_pos[i] & 0xFF));
                dat.Add((byte)(MODP_pos[i] >> 8));
            }
            pos += Program.MODPLIST.Count * 2;

            //section size
            header[18] = (byte)(pos & 0xFF);
            // header[18..19] is the offset just past the pointer tables, where the PCM descriptors
            // begin.
            header[19] = (byte)(pos >> 8);

            //PCMList
            for (int i = 0; i < Program.PCMLIST.Count; i++)
            {
                // Each sample gets a 4-byte descriptor: length+0x4000 and loop+0x4000, or 0 when
                // loop is −1. Length 0x1000 with loop 0x200 gives 00 50 00 42.
                int length = Program.PCMDAT[Program.PCMLIST[i]].Length;
                int loop = Program.PCMLOOP[Program.PCMLIST[i]];
                length += 0x4000;
                if (loop == -1)
                {
                    loop = 0;
                }
                else
                {
                    loop += 0x4000;
                }

                dat.Add((byte)(length & 0xFF));
                dat.Add((byte)(length >> 8));
                dat.Add((byte)(loop & 0xFF));
                dat.Add((byte)(loop >> 8));
            }
            //plist sr(f)
            header[28] = (byte)Program.gFRQ;
            //plist leg(b) -+1 (true=0,false=1)
            header[29] = (byte)(0x01 + Program.PCMLIST.Count);
            //Direction(j)
            header[30] = (byte)Program.DIR1;
            header[31] = 0;

            // The header goes in last because its offsets need the whole body laid out; inserting
            // at index i keeps byte order.
            for (int i = 0; i < 32; i++)
            {
                dat.Insert(i, header[i]);
            }

            // Checked after the header is inserted, so the 0x3FA0-byte limit includes those 32
            // bytes.
            if (dat.Count > 0x3FA0)
            {
                Console.WriteLine("data size error.");
                return false;
            }

            //書き出し
            if ((Program.gMODE == 0) || (Program.gMODE == 2))   //GBS
            {
                // gMODE 2 writes both .gbs and .bin; 3 writes .gbc, 4 writes .gb, and other values
                // write nothing yet still return true.
                BinWriter(DstFileName, dat, "gbs");
            }
            if ((Program.gMODE == 1) || (Program.gMODE == 2))   //通常BIN
            {
                BinWriter(DstFileName, dat, "bin");
            }
            if (Program.gMODE == 3) //GBC
            {
                BinWriter(DstFileName, dat, "gbc");
            }
            if (Program.gMODE == 4) //GB
            {
                BinWriter(DstFileName, dat, "gb");
            }

            return true;
        }

        /// <summary>
        /// Failures only print a message; there is no return value, so FileOutput cannot see them.
        /// </summary>
        private static void BinWriter(string DstFileName, List<byte> Bin, string MODE)
        {
            string ext = "." + MODE;
            List<byte> header = new List<byte>();
            if (isFileExistsAndLocked(DstFileName + ext))
            {
                Console.WriteLine("[{0}] : File output failed !!!", DstFileName + ext);
                return;
            }
            var assm = Assembly.GetExecutingAssembly();
            Stream srcStream;
            // Every mode except gb reads the GBC driver resource, including bin, which discards it
            // below.
            if (MODE != "gb") { srcStream = assm.GetManifestResourceStream("GBMC.SDRV.GBC"); }
            else { srcStream = assm.GetManifestResourceStream("GBMC.SDRV.GB"); }

            for (int i = 0; i < srcStream.Length; i++)
            {
                header.Add((byte)srcStream.ReadByte());
            }
            if (MODE == "gbs")
            {
                // RemoveRange throws unless the resource holds at least 0x40000 bytes. GBS keeps
                // only its first 0x4000 bytes minus the leading 912.
                header.RemoveRange(0x4000, 0x3C000);
                header.RemoveRange(0, 912);

                for (int i = 0; i < Program.SongInfoTitle.Length; i++)
                {
                    header[0x0010 + i] = Program.SongInfoTitle[i];
                }
                for (int i = 0; i < Program.SongInfoAuthor.Length; i++)
                {
                    header[0x0030 + i] = Program.SongInfoAuthor[i];
                }
                for (int i = 0; i < Program.SongInfoCopyright.Length; i++)
                {
                    header[0x0050 + i] = Program.SongInfoCopyright[i];
                }
            }
            if (MODE == "gbc" || MODE == "gb")
            {
                header.RemoveRange(0x3C000, header.Count - 0x3C000);
                header.AddRange(Program.SongInfoTitle);
                header.AddRange(Program.SongInfoAuthor);
                header.AddRange(Program.SongInfoCopyright);
            }

            FileStream fs = null;
            try
            {
                // FileMode.Create truncates an existing file, so a shorter output leaves no stale
                // tail.
                fs = new FileStream(DstFileName + ext, FileMode.Create, FileAccess.Write);
            }
            catch (IOException)
            {
                if (fs != null)
                    fs.Close();
                Console.WriteLine("[{0}] : File output failed !!!", DstFileName + ext);
                return;
            }

            if (MODE == "gbs" || MODE == "gbc" || MODE == "gb")
            {
                for (int i = 0; i < header.Count; i++)
                {
                    fs.WriteByte(header[i]);
                }
            }
            //BIN SECTION
            for (int i = 0; i < Bin.Count; i++)
            {
                fs.WriteByte(Bin[i]);
            }

            //PCM section (0x4000)
            if (MODE == "gbs" || MODE == "gbc" || MODE == "gb")
            {
                // Samples must start on a 0x4000 bank boundary, so the song data is padded with
                // zeros to the next multiple of 0x4000; with no samples no padding is written.
                // In a .gbc/.gb the bank also holds the 96 bytes of song info before the data.
                int used = Bin.Count + ((MODE == "gbs") ? 0 : 96);
                // For example, a 0x1234-byte .gbs block is followed by 0x4000−0x1234 = 0x2DCC zero
                // bytes before the first sample.
                if ((used % 0x4000 != 0) && (Program.PCMLIST.Count != 0))//not 16Kbyte-aligned pcm bind
                {
                    for (int i = 0; i < 0x4000 - (used % 0x4000); i++)
                    {
                        fs.WriteByte(0x00);
                    }
                }
                for (int i = 0; i < Program.PCMLIST.Count; i++)     //PCMList
                {
                    for (int j = 0; j < Program.PCMDAT[Program.PCMLIST[i]].Length; j++)
                    {
                        fs.WriteByte(Program.PCMDAT[Program.PCMLIST[i]][j]);
                    }
                    // Shorter samples are filled with 0xFF to a full 0x4000 bank, so the sample
                    // with list index i starts i banks after the first.
                    if (Program.PCMDAT[Program.PCMLIST[i]].Length < 0x4000)//not 16Kbyte-aligned pcm, fill 0xFF
                    {
                        for (int j = 0; j < 0x4000 - Program.PCMDAT[Program.PCMLIST[i]].Length; j++)
                        {
                            fs.WriteByte(0xFF);
                        }
                    }
                }
            }

            fs.Close();
            // FixRom runs after Close because it rereads and rewrites the whole file.
            if (MODE == "gbc" || MODE == "gb") { FixRom(DstFileName + ext); }

            Console.WriteLine("[{0}] is successfully compiled.\n", Path.GetFileName(DstFileName + ext));
        }

        /// <summary>
        /// Does nothing if the file is locked or larger than 0x800000 bytes; otherwise rewrites it
        /// padded to a standard ROM size with its header fields set.
        /// </summary>
        public static void FixRom(string File_Name)
        {
            if (isFileExistsAndLocked(File_Name)) { return; }
            FileInfo Size = new FileInfo(File_Name);
            long[] RomSizeList = { 0x08000, 0x10000, 0x20000, 0x40000, 0x80000, 0x100000, 0x0200000, 0x400000, 0x800000 };
            if (Size.Length > 0x800000) { return; }
            byte[] BinaryData = System.IO.File.ReadAllBytes(File_Name);

            //0x0148 ROMサイズフラグ
            int ID = 0;
            long FileSize = Size.Length;
            // The chain picks the smallest listed size that holds the file: 0x41000 bytes gives ID
            // 4, a size of 0x80000.
            if (FileSize <= 0x800000)
                ID = 8;
            if (FileSize <= 0x400000)
                ID = 7;
            if (FileSize <= 0x200000)
                ID = 6;
            if (FileSize <= 0x100000)
                ID = 5;
            if (FileSize <= 0x080000)
                ID = 4;
            if (FileSize <= 0x040000)
                ID = 3;
            if (FileSize <= 0x020000)
                ID = 2;
            if (FileSize <= 0x010000)
                ID = 1;
            if (FileSize <= 0x008000)
                ID = 0;
            BinaryData[0x148] = (byte)ID;

            //0x014D ヘッダ・チェックサム
            int Sum = 0;
            for (int Adrs = 0x134; Adrs <= 0x14C; Adrs++)
                Sum = Sum + BinaryData[Adrs];
            // The header checksum subtracts each byte plus 1 over the 25 bytes 0x134–0x14C, so 25
            // is added once.
            Sum += 25;
            // C# % keeps the sign, so Sum is in −255..0. A sum of 4660 becomes −77 here and 179
            // when stored; a result of 0 wraps to 0 in the byte cast.
            Sum = (0 - Sum) % 256;
            BinaryData[0x14D] = (byte)(256 + Sum);

            //0x014E-0x014F チェックサム(空で処理)
            List<byte> NewBinData;

            // The global checksum excludes its own two bytes; zeroing them makes them add nothing
            // to the sum below.
            BinaryData[0x14E] = 0x00;
            BinaryData[0x14F] = 0x00;

            BinaryData[0x394] = 0x01;

            //ROMサイズとなるように0xFFを付加
            NewBinData = BinaryData.ToList();
            // 0xFF fills the file to RomSizeList[ID]; a file under 0x8000 bytes is padded to 32
            // KiB.
            for (int i = 0; i < (RomSizeList[ID] - FileSize); i++)
            {
                NewBinData.Add(0xFF);
            }

            //0x014E-0x014F チェックサムを再計算
            ulong Sum2;
            Sum2 = 0;
            for (int Adrs = 0; Adrs < RomSizeList[ID]; Adrs++)
                Sum2 = Sum2 + NewBinData[Adrs];

            // The global checksum is the low 16 bits of the sum, stored high byte first, unlike
            // the little-endian offsets in FileOutput.
            NewBinData[0x14E] = (byte)(Sum2 >> 8);
            NewBinData[0x14F] = (byte)(Sum2 & 0xFF);

            System.IO.File.WriteAllBytes(File_Name, NewBinData.ToArray());
        }
    }
}
