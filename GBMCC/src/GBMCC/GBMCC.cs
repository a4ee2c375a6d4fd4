/*
 * Declares the command byte codes and three plain value types that hold four modulation
 * parameters, a short-note record and delay state.
 */
using System.Collections.Generic;

namespace GBMCC
{
    /// <summary>
    /// The codes fill 0xdb to 0xff without gaps, 37 values at the top of the byte range, counting
    /// down from AND.
    /// </summary>
    enum CMD
    {
        AND = 0xff,
        TIE = 0xfe,
        RST = 0xfd,
        VOL = 0xfc,
        PAN = 0xfb,
        WFORM = 0xfa,
        DUTY = 0xf9,
        SWEEP = 0xf8,
        DETUNE = 0xf7,
        TEMPO = 0xf6,
        REG = 0xf5,
        NOP = 0xf4,
        SETMF = 0xf3,
        SETMW = 0xf2,
        SETMV = 0xf1,
        SETMP = 0xf0,
        SETARPG = 0xef,
        SETPORTU = 0xee,
        SETPORTD = 0xed,
        LOOP = 0xec,
        SONGLOOP = 0xeb,
        MACROPUSH = 0xea,
        MACROPOP = 0xe9,
        GATETIMEP = 0xe8,
        GATETIMEM = 0xe7,
        GATETIMEQ = 0xe6,
        NOISE = 0xe5,
        NOISENOTE = 0xe4,
        SETPCM = 0xe3,
        PCMOUT = 0xe2,
        MASVOL = 0xe1,
        SETIMA = 0xe0,
        MACROPAT1 = 0xdf,
        MACROPAT2 = 0xde,
        WMORPH1 = 0xdd,
        WMORPH2 = 0xdc,
        DIRSKIP = 0xdb
    }

    struct ModParam
    {
        public int p0;
        public int p1;
        public int p2;
        public int p3;
    }

    struct SmallNote
    {
        public bool Enable;
        public int Diff;
        public int Leng;
        public bool AndFlag;
    }

    /// <summary>
    /// Because this is a struct, its default value leaves the five lists null, and copying it
    /// copies only the list references, so the copies share the same lists.
    /// </summary>
    struct DelayStatus
    {
        public bool EnableDelay;
        public bool SetDelay;

        public int DelayGate;
        public int BackNote;
        public int RelativeVol;
        public int Pan;

        public List<string> DelayBuffer;
        public List<int> DelayWaveform;
        public List<int> DelayPan;
        public List<int> DelaySweep;
        public List<int> DelayVol;
    }
}
