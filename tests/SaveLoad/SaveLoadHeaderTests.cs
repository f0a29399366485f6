/*
 * Tests how save headers are read back and how saves are listed. Each header is written with
 * SavedGameInfo.Serialize and read with Deserialize. Deserialize returns null for versions outside
 * 1.08–1.15, for legacy or unknown mission names and for truncated bytes. A second test puts files
 * in the save directory and checks the list GetSavedGameInfos returns: its entries, their order
 * and a delete. The constructor points GAME_DATA_DIR at a directory unique to the instance, and
 * Dispose clears the variable and removes that directory.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SaveLoadHeaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own GUID-named
        /// directory.
        /// </summary>
        readonly string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "saveheader-" + Guid.NewGuid().ToString("N"));

        public SaveLoadHeaderTests()
        {
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
            // The recursive delete clears saves in subdirectories too; the guard covers a test
            // that never created the directory.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// With date left at default the header carries DateTime.MinValue; 61.5 seconds checks that
        /// fractional play time survives.
        /// </summary>
        static byte[] Header(string mission, string version, DateTime date = default)
        {
            var info = new SaveGameSerializer.SavedGameInfo
            {
                mission = mission, difficulty = "Normal", date = date, timePlayed = TimeSpan.FromSeconds(61.5),
                version = version, screenshot = new byte[] { 1, 2, 3 }
            };
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream)) info.Serialize(writer);
                // Disposing the BinaryWriter closes the MemoryStream, but ToArray still returns
                // its bytes after closing.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null result is how Deserialize marks a header the game cannot use.
        /// </summary>
        static SaveGameSerializer.SavedGameInfo Read(byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
                return SaveGameSerializer.SavedGameInfo.Deserialize(reader);
        }

        [Fact]
        public void HeaderAcceptsOnlyKnownMissionsAndVersions108To115()
        {
            var local = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Local);
            SaveGameSerializer.SavedGameInfo info = Read(Header("GE01", GameParams.finalVersionText, local));
            Assert.NotNull(info);
            Assert.Equal(local, info.date);
            Assert.Equal(DateTimeKind.Local, info.date.Kind);
            Assert.Equal(61.5, info.timePlayed.TotalSeconds);
            Assert.Equal(new byte[] { 1, 2, 3 }, info.screenshot);

            // Commas read as dots, only major.minor count, and the comparison is by float.
            Assert.Equal("v1.10", Read(Header("GE01", "v1,10")).version);
            // "v1.08.7" counts as 1.08, so it is accepted.
            Assert.NotNull(Read(Header("GE01", "v1.08.7")));
            // "v1.9" reads as the float 1.9, which is above 1.15, while "v1.10" reads as 1.10 and
            // is inside the range.
            Assert.Null(Read(Header("GE01", "v1.9")));
            Assert.Null(Read(Header("GE01", "v1.07")));
            Assert.Null(Read(Header("GE01", "v1.16")));
            // A version with no minor part is rejected.
            Assert.Null(Read(Header("GE01", "v1")));
            // Legacy saves and missions the game does not know are incompatible.
            Assert.Null(Read(Header("SuddenStrike4_GE01", "v1.10")));
            Assert.Null(Read(Header("NoSuchMission", "v1.10")));
            // Cutting the header to 20 bytes gives null, not an exception.
            Assert.Null(Read(Header("GE01", "v1.10").Take(20).ToArray()));
        }

        [Fact]
        public void UnreadableSavesAreListedAsIncompatibleOldestFirst()
        {
            string saves = GameLogic.GetSaveGameDirectory();
            Directory.CreateDirectory(saves + "/old");
            File.WriteAllBytes(saves + "/old/Broken.savegame", new byte[] { 9, 9 });
            // The 2019 write time is older than the other save, so Broken is listed first.
            File.SetLastWriteTimeUtc(saves + "/old/Broken.savegame", new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllBytes(GameLogic.GetSaveGameFilePath("20200101120000000"), Header("GE02", "v1.12"));
            // Not a save file, so it is left out of the count of two.
            File.WriteAllBytes(saves + "/notes.txt", new byte[] { 1 });

            var infos = SaveGameSerializer.GetSavedGameInfos();

            // Broken.savegame in the old subdirectory is listed, so the listing also scans
            // subdirectories.
            Assert.Equal(2, infos.Count);
            Assert.Equal("Broken", infos[0].mission);
            // An unreadable save takes its mission from the file name, is marked incompatible and
            // dates from its write time.
            Assert.Equal("incompatible", infos[0].version);
            Assert.Equal(new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc), infos[0].date.ToUniversalTime());
            Assert.Equal("GE02", infos[1].mission);
            Assert.False(infos[1].loadParam.IsQuickSave);
            Assert.EndsWith("/SaveGames/20200101120000000.savegame2", ((SaveGameSerializer.LoadParamFilename)infos[1].loadParam).filename.Replace('\\', '/'));

            // Deleting through the entry's loadParam removes the file, so the next listing holds
            // only the GE02 save.
            infos[0].loadParam.Delete();
            Assert.Single(SaveGameSerializer.GetSavedGameInfos());
        }
    }
}
