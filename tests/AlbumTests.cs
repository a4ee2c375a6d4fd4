/*
 * Tests the album tool through Run.Album on two ROMs compiled in mode 3, covering append, title
 * listing, delete and refusal of bad input. Each test builds its files in a new folder through
 * TwoSongs and then checks the printed message and the album's bytes: a song count at 0x394 and
 * 0x4000-byte song blocks from 0x3C000.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class AlbumTests
    {
        static byte[] Read(string dir, string name)
        {
            return File.ReadAllBytes(Path.Combine(dir, name));
        }

        // FAVORITE.gbc with THIS.gbc appended; FIRST.gbc is FAVORITE.gbc as GBMC wrote it.
        static string TwoSongs(out string output)
        {
            string dir = Run.Folder();
            Run.Gbmc(dir, "FAVORITE", "#mode 3\n#TITLE \"Favorite\"\n'A c\n");
            Run.Gbmc(dir, "THIS", "#mode 3\n#TITLE \"日本語の曲\"\n'A d\n");
            // FAVORITE.gbc is changed in place, so this copy keeps the single-song ROM to compare
            // against.
            File.Copy(Path.Combine(dir, "FAVORITE.gbc"), Path.Combine(dir, "FIRST.gbc"));
            output = Run.Album(dir, "FAVORITE.gbc", "THIS.gbc");
            return dir;
        }

        [Fact]
        public void AppendPutsThisSongAfterFavorite()
        {
            string dir = TwoSongs(out string output);
            Assert.Equal("append complete.\n", output);
            byte[] album = Read(dir, "FAVORITE.gbc");
            // The count goes from 1 to 2, and the new song's block follows the first at 0x40000.
            Assert.Equal(2, album[0x394]);
            Assert.Equal(Read(dir, "FIRST.gbc")[0x3C000..0x40000], album[0x3C000..0x40000]);
            Assert.Equal(Read(dir, "THIS.gbc")[0x3C000..0x40000], album[0x40000..0x44000]);
            Run.AssertRom(album);
        }

        [Fact]
        public void ListNamesEverySong()
        {
            string dir = TwoSongs(out _);
            string[] lines = Run.Album(dir, "FAVORITE.gbc", "-l").Split('\n');
            Assert.StartsWith("#0 - Favorite\0", lines[0]);
            // Titles print with their zero padding, so only the start is compared; the second
            // title is Shift_JIS text and is expected to list as the same Japanese title.
            Assert.StartsWith("#1 - 日本語の曲\0", lines[1]);
        }

        /// <summary>
        /// With -d 0 the first song goes and THIS moves into the first block; with -d alone the
        /// test expects the last song to go, leaving FIRST's block.
        /// </summary>
        [Theory]
        [InlineData(new[] { "FAVORITE.gbc", "-d", "0" }, "THIS.gbc")]
        [InlineData(new[] { "FAVORITE.gbc", "-d" }, "FIRST.gbc")]
        public void DeleteMovesTheOtherSongIntoPlace(string[] args, string kept)
        {
            string dir = TwoSongs(out _);
            Assert.Equal("delete complete.\n", Run.Album(dir, args));
            byte[] album = Read(dir, "FAVORITE.gbc");
            Assert.Equal(1, album[0x394]);
            Assert.Equal(Read(dir, kept)[0x3C000..0x40000], album[0x3C000..0x40000]);
            Run.AssertRom(album);
        }

        [Fact]
        public void RefusesWhatIsNoAlbumOrSongAndLeavesTheFile()
        {
            string dir = TwoSongs(out _);
            File.WriteAllBytes(Path.Combine(dir, "small.gbc"), new byte[0x8000]);
            // The 0x8000-byte file has the wrong size; the all-zero 0x40000-byte file has the
            // right size but is refused as not a ROM of this player.
            File.WriteAllBytes(Path.Combine(dir, "plain.gbc"), new byte[0x40000]);
            byte[] album = Read(dir, "FAVORITE.gbc");
            Assert.Equal("File not found.\n", Run.Album(dir, "none.gbc", "-l"));
            Assert.Equal("Invalid file size.\n", Run.Album(dir, "FAVORITE.gbc", "small.gbc"));
            Assert.Equal("Not a gbdsp rom.\n", Run.Album(dir, "FAVORITE.gbc", "plain.gbc"));
            // A two-song album has only songs 0 and 1.
            Assert.Equal("Invalid song number.\n", Run.Album(dir, "FAVORITE.gbc", "-d", "2"));
            // None of the refused calls may change the album's bytes.
            Assert.Equal(album, Read(dir, "FAVORITE.gbc"));
            Assert.StartsWith("# GBDSP Album Maker #\n> AlbumGBDSP FAVORITE.gbc THIS.gbc", Run.Album(dir));
        }
    }
}
