/*
 * Appends, deletes and lists songs inside a Game Boy ROM whose song data is stored as runs of 16
 * KiB banks starting at bank 15. LoadROM checks a ROM, reads the song count byte at 0x394, and
 * builds a StartBank/UseBank table by walking the banks. Each song's first bank says how many
 * banks that song spans. MergeSong and DeleteSong edit a byte list of the ROM, then call FixROM to
 * pad it to a standard size and rewrite the header size byte and checksums. Both then overwrite
 * the base file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlbumGBDSP
{
    internal class Program
    {
		/// <summary>
		/// The loaders append to these shared lists. Each command calls LoadROM for a given list
		/// only once per run.
		/// </summary>
		public static List<SongInfo> SrcSongInfo = new List<SongInfo>();
		public static List<SongInfo> AddSongInfo = new List<SongInfo>();

        private static void Main(string[] args)
		{
			// GetEncoding("shift_jis") in ListSong needs this provider registered first.
			Encoding.RegisterProvider( CodePagesEncodingProvider.Instance );
			if( args.Length < 1 )
			{
				Console.WriteLine( "# GBDSP Album Maker #" );
				Console.WriteLine( "> AlbumGBDSP FAVORITE.gbc THIS.gbc ... Append THIS.gbc to FAVORITE.gbc" );
				Console.WriteLine( "> AlbumGBDSP FAVORITE.gbc -d 1     ... Delete song #1 from FAVORITE.gbc" );
				Console.WriteLine( "> AlbumGBDSP FAVORITE.gbc -d       ... Delete last song from FAVORITE.gbc" );
				Console.WriteLine( "> AlbumGBDSP FAVORITE.gbc -l       ... List all songs in FAVORITE.gbc" );
				return;
			}

			// The merge form is checked first, so a second argument ending in .gb or .gbc is never
			// taken as a flag. Argument sets that match no form exit without output.
			if( args.Length == 2
				&& ( ( Path.GetExtension( args[ 0 ] ).ToLower() == ".gbc" || Path.GetExtension( args[ 0 ] ).ToLower() == ".gb" )
					 && ( Path.GetExtension( args[ 1 ] ).ToLower() == ".gbc" || Path.GetExtension( args[ 1 ] ).ToLower() == ".gb" ) ) )
			{
				MergeSong( args[ 0 ], args[ 1 ] );
				return;
			}
			if( args.Length == 2 && args[ 1 ].ToLower() == "-d" )
			{
				DeleteSong( args[ 0 ], -1 );
				return;
			}
			if( args.Length == 2 && args[ 1 ].ToLower() == "-l" )
			{
				ListSong( args[ 0 ] );
				return;
			}
			if( args.Length == 3 && args[ 1 ].ToLower() == "-d" && Regex.IsMatch( args[ 2 ], "^[0-9]+$" ) )
			{
				DeleteSong( args[ 0 ], int.Parse( args[ 2 ] ) );
				return;
			}
		}

		/// <summary>
		/// Returns false after printing a reason. The ref outputs are valid only on success.
		/// </summary>
		private static bool LoadROM( string FileName, ref byte[] Bin, ref List<SongInfo> SInfo, ref int SongMax, ref int EndBank )
		{
			if( !File.Exists( FileName ) )
			{
				Console.WriteLine( "File not found." );
				return false;
			}

			var info = new FileInfo( FileName );
			// Accepts files from 256 KiB to 4 MiB inclusive.
			if( info.Length > 4194304 || info.Length < 262144 )
			{
				Console.WriteLine( "Invalid file size." );
				return false;
			}

			try
			{
				Bin = File.ReadAllBytes( FileName );
			}
			catch
			{
				Console.WriteLine( "File read error." );
				return false;
			}

			var PlayID = new byte[]
			{
				0x47, 0x42, 0x44, 0x53, 0x50
			};
			// The five bytes at 0x134..0x138 must equal PlayID exactly.
			for( int i = 0x134; i < 0x139; i++ )
			{
				if( Bin[ i ] != PlayID[ i - 0x134 ] )
				{
					Console.WriteLine( "Not a gbdsp rom." );
					return false;
				}
			}

			SongMax = Bin[ 0x394 ];

			var cur = 15; // first song bank
			// Each song starts where the previous one ended. Two songs of 3 and 2 banks give
			// StartBank 15 and 18, and EndBank 20.
			for( int i = 0; i < SongMax; i++ )
			{
				var sInfo = new SongInfo();
				sInfo.StartBank = cur;
				sInfo.UseBank = Bin[ cur * 0x4000 + 0x7d ];
				cur += sInfo.UseBank;
				SInfo.Add( sInfo );
			}

			// EndBank is the first bank after the last song. Anything from there on is padding.
			EndBank = cur;

			return true;
		}

		private static void MergeSong( string BaseGBC, string AddGBC )
		{
			byte[] SrcBin = null;
			byte[] AddBin = null;

			var SongMax = 1;
			var EndBank = 1;
			var AddSongMax = 1;
			var AddEndBank = 1;
			if( !LoadROM( BaseGBC, ref SrcBin, ref SrcSongInfo, ref SongMax, ref EndBank ) )
			{
				return;
			}
			if( !LoadROM( AddGBC, ref AddBin, ref AddSongInfo, ref AddSongMax, ref AddEndBank ) )
			{
				return;
			}

			var newROM = SrcBin.ToList();
			// Truncates the base at its last song, so the added banks follow directly. For
			// example, EndBank 20 gives a cut at 0x50000.
			var EOF = EndBank * 0x4000;
			if( EOF != SrcBin.Length )
			{
				newROM.RemoveRange( EOF, SrcBin.Length - EOF );
			}

			// Only the song banks of the added ROM are copied, in order. Its code and padding are
			// not copied.
			for( var i = 0; i < AddSongMax; i++ )
			{
				for( var j = 0; j < AddSongInfo[ i ].UseBank; j++ )
				{
					for( var k = 0; k < 0x4000; k++ )
					{
						newROM.Add( AddBin[ ( AddSongInfo[ i ].StartBank + j ) * 0x4000 + k ] );
					}
				}
			}

			// The count is stored as a single byte.
			newROM[ 0x394 ] = (byte)( SongMax + AddSongMax );

			FixROM( ref newROM );

			// FixROM has already padded to a power of two here, so a result over 4 MiB has grown
			// to 8 MiB and is not written.
			if( newROM.Count > 4194304 )
			{
				Console.WriteLine( "over 4,194,304 bytes, failed." );
				return;
			}

			File.WriteAllBytes( BaseGBC, newROM.ToArray() );
			Console.WriteLine( "append complete." );
		}

		private static void DeleteSong( string BaseGBC, int DeleteNum )
		{
			byte[] SrcBin = null;

			var SongMax = 1;
			var EndBank = 1;
			if( !LoadROM( BaseGBC, ref SrcBin, ref SrcSongInfo, ref SongMax, ref EndBank ) )
			{
				return;
			}

			if( DeleteNum == -1 )
			{
				DeleteNum = SongMax - 1;
			}

			// Song numbers are zero-based, matching the numbers ListSong prints.
			if( DeleteNum < 0 || SongMax <= DeleteNum )
			{
				Console.WriteLine( "Invalid song number." );
				return;
			}

			var newROM = SrcBin.ToList();
			// Removing the song's banks shifts later songs down. Their start banks stay
			// consistent, because LoadROM derives them by summing bank counts.
			newROM.RemoveRange( SrcSongInfo[ DeleteNum ].StartBank * 0x4000,
				SrcSongInfo[ DeleteNum ].UseBank * 0x4000 );
			newROM[ 0x394 ]--;

			FixROM( ref newROM );

			File.WriteAllBytes( BaseGBC, newROM.ToArray() );
			Console.WriteLine( "delete complete." );
		}

		private static void ListSong( string BaseGBC )
		{
			byte[] SrcBin = null;

			var SongMax = 1;
			var EndBank = 1;
			if( !LoadROM( BaseGBC, ref SrcBin, ref SrcSongInfo, ref SongMax, ref EndBank ) )
			{
				return;
			}

			for( var i = 0; i < SongMax; i++ )
			{
				var b = new byte[ 32 ];
				// A song's title is read as the first 32 bytes of its first bank.
				Array.Copy( SrcBin, SrcSongInfo[ i ].StartBank * 0x4000, b, 0, 32 );
				var s = Encoding.GetEncoding( "shift_jis" ).GetString( b );
				Console.WriteLine( "#{0} - {1}", i, s );
			}
		}

		/// <summary>
		/// Picks the smallest size class that holds the data and writes its index to the 0x148 size
		/// byte. It then pads with 0xFF up to that size and recomputes the header checksum and
		/// global checksum.
		/// </summary>
		private static void FixROM( ref List<byte> targetList )
		{
			var RomSizeList = new long[]
			{
				0x8000, 0x10000, 0x20000, 0x40000, 0x80000, 0x100000, 0x200000, 0x400000, 0x800000
			};

			var ID = 0;
			long EOD = targetList.Count;

			// Checks run from largest to smallest, so the last true test wins. For example, 300000
			// bytes gives ID 4, which pads to 0x80000.
			if( EOD <= 8388608 )
			{
				ID = 8;
			}
			if( EOD <= 4194304 )
			{
				ID = 7;
			}
			if( EOD <= 2097152 )
			{
				ID = 6;
			}
			if( EOD <= 1048576 )
			{
				ID = 5;
			}
			if( EOD <= 524288 )
			{
				ID = 4;
			}
			if( EOD <= 262144 )
			{
				ID = 3;
			}
			if( EOD <= 131072 )
			{
				ID = 2;
			}
			if( EOD <= 65536 )
			{
				ID = 1;
			}
			if( EOD <= 32768 )
			{
				ID = 0;
			}

			targetList[ 0x148 ] = (byte)ID;

			for( var i = EOD; i < RomSizeList[ ID ]; i++ )
			{
				targetList.Add( 0xFF );
			}

			// The header checksum covers 0x134..0x14C.
			var txsum = 0;
			for( var i = 0x134; i <= 0x14c; i++ )
			{
				txsum += targetList[ i ];
			}
			txsum = -( txsum + 0x19 ) & 0xff;

			targetList[ 0x14D ] = (byte)( 0x100 + txsum );
			// The global checksum bytes are zeroed before summing, so they do not count toward it.
			// The low 16 bits of the sum are then stored high byte first.
			targetList[ 0x14E ] = 0;
			targetList[ 0x14F ] = 0;

			ulong sum = 0;
			for( var i = 0; i < RomSizeList[ ID ]; i++ )
			{
				sum += targetList[ i ];
			}

			targetList[ 0x14E ] = (byte)( sum >> 8 );
			targetList[ 0x14F ] = (byte)( sum & 0xFF );
		}
	}

	/// <summary>
	/// Holds a song's location in bank units of 0x4000 bytes.
	/// </summary>
	internal struct SongInfo
	{
		public int StartBank;
		public int UseBank;
	}


}
