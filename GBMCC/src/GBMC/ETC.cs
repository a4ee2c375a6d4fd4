/*
 * Writes table.bin as sixteen 256-byte rows, one for each ratio i from 16 down to 1, and each row
 * is built by divtest from the ascending step sequence below 64 that divtab returns for that
 * ratio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GBMC
{
    class ETC
    {
        public static void divtest()
        {
            byte[] tab = new byte[256];
            byte[] divtabres;
            FileStream fs = new FileStream("table.bin", FileMode.Create, FileAccess.Write);
            for (int i = 16; i > 0; i--)
            {
                divtabres = divtab(i);
                Console.WriteLine("{0}% : {1}", (double)i / 16 * 100, divtabres.Length);
                int ti = 0;
                int tj = 0;
                // Bytes 0 to 162 repeat the sequence from its start, and bytes 163 to 255 run
                // backwards from its end, so each row overwrites the whole reused buffer.
                while (tj < 163)
                {
                    tab[tj++] = divtabres[ti++];
                    if (ti == divtabres.Length)
                    {
                        ti = 0;
                    }
                }
                tj = 255;
                ti = divtabres.Length - 1;
                while (tj > 162)
                {
                    tab[tj--] = divtabres[ti--];
                    if (ti < 0)
                    {
                        ti = divtabres.Length - 1;
                    }
                }
                fs.Write(tab, 0, 256);
            }
            fs.Close();
        }

        public static byte[] divtab(int i)
        {
            List<byte> divtab = new List<byte>();
            double max = 64;
            int dmax = 16;

            double speed = (double)i / dmax * 100;
            // The step works out to 16 / i, so i = 3 steps by 5.33 and gives twelve values: 0, 5,
            // 11, 16, 21, 27, 32, 37, 43, 48, 53, 59.
            double offset = 100 / speed;
            double current = 0;
            while (max > current)
            {
                divtab.Add((byte)Math.Round(current, MidpointRounding.AwayFromZero));
                current += offset;
            }
            return divtab.ToArray();
        }
    }
}
