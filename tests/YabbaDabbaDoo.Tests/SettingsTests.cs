/*
 * Tests how settings are carried over from old section names, how key shortcuts count, and how
 * translation files are read and written. Each test first calls Host.Start, which can take config
 * text or a callback that prepares the plugin folder before the plugin loads. It then checks
 * MainConfig values, what Localization returns and the files left on disk. The last test saves
 * files while the game runs, so it polls for the new texts instead of checking once.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

namespace YabbaDabbaDoo.Tests
{
    // Job 22 (settings) and job 23 (translations).
    public class SettingsTests
    {
        /// <summary>
        /// The English file under the plugin's own folder. WriteEnglish builds the same path under
        /// the folder that Host.Start hands its callback, so a test can put a file there before
        /// loading.
        /// </summary>
        private static string English => Path.Combine(Host.PluginFolder, "Translations", "English", "YabbaDabbaDoo.json");

        private static void WriteEnglish(string folder, string json)
        {
            Directory.CreateDirectory(Path.Combine(folder, "Translations", "English"));
            File.WriteAllText(Path.Combine(folder, "Translations", "English", "YabbaDabbaDoo.json"), json);
        }

        [Fact]
        public void ValuesUnderOldSectionNames_AreCarriedOverToSettingsStillAtTheirDefault()
        {
            // Cruise Speed appears twice in old sections: 10 under [Driving] and 12 under [1 -
            // Driving]. Full Speed appears as 25 under [Driving] and is set to 20 in the current
            // [Two Seat Car] section.
            Host.Start("[Driving]\nCruise Speed = 10\nFull Speed = 25\nTurn Rate = 500\nUnknown = 1\n\n" +
                "[1 - Driving]\nCruise Speed = 12\n\n[Building]\nCost = Wood:1\n\n[Two Seat Car]\nFull Speed = 20\n");

            // The 12 from [1 - Driving] wins over the 10 from [Driving].
            Assert.Equal(12f, MainConfig.cruiseSpeed.Value);
            // Full Speed is already set to 20 in its current section, so it is not at its default
            // and the old 25 is not carried over.
            Assert.Equal(20f, MainConfig.runSpeed.Value);
            Assert.Equal("Wood:1", MainConfig.buildCost.Value);
            // A Turn Rate of 500 is refused and logged, so the setting keeps its 70.
            Assert.Equal(70f, MainConfig.turnRate.Value);
            Assert.True(Host.Logged("Could not carry over Driving / Turn Rate"));
            // The saved file loses the carried sections and the superseded Cruise Speed = 10, but
            // keeps the Unknown key that no setting claims.
            string saved = File.ReadAllText(Host.ConfigPath);
            Assert.DoesNotContain("[1 - Driving]", saved);
            Assert.DoesNotContain("[Building]", saved);
            Assert.Contains("Cruise Speed = 12", saved);
            Assert.Contains("Unknown = 1", saved);
            Assert.DoesNotContain("Cruise Speed = 10", saved);
        }

        [Fact]
        public void AShortcut_CountsOnlyWithItsModifiers_AndIsPressedOnlyInItsFrame()
        {
            // The setting is read as the main key H with the modifier LeftShift.
            Host.Start("[General Settings]\nHorn Key = H + LeftShift\n");
            var horn = MainConfig.hornKey.Value;

            // H alone does not count. The shortcut is held only once LeftShift is also down, and
            // it is pressed only in that frame; after Engine.Frame it is still held but no longer
            // pressed.
            Engine.Press(KeyCode.H);
            Assert.False(MainConfig.Held(horn));
            Engine.Press(KeyCode.LeftShift);
            Assert.True(MainConfig.Held(horn));
            Assert.True(MainConfig.Pressed(horn));
            Engine.Frame();
            Assert.True(MainConfig.Held(horn));
            Assert.False(MainConfig.Pressed(horn));
        }

        [Fact]
        public void WithNoTranslationFiles_TheEnglishTextsAreBuiltInAndWrittenOut()
        {
            // With no Translations folder, the built-in English is used and written out with CRLF
            // endings and a two-space indent, starting with the car piece's name key.
            Host.Start();

            Assert.Equal("Drive", Localization.instance.Localize("$ydd_drive"));
            string json = File.ReadAllText(English);
            Assert.StartsWith("{\r\n  \"piece_mm_flintstone_car\": \"YabbaDoo Car\",\r\n", json);
            Assert.EndsWith("\"\r\n}\r\n", json);
        }

        [Theory]
        [InlineData("{\n  \"ydd_drive\": \"Go\"\n}\n", "\n")]
        [InlineData("{\r\n  \"ydd_drive\": \"Go\"\r\n}", "\r\n")]
        public void MissingEnglishKeys_AreSplicedIntoTheFile_InItsOwnLineEndings(string file, string newline)
        {
            // The file holds only ydd_drive. The plugin keeps that entry first, adds a comma after
            // it and appends the missing keys, using the newline the file already has.
            Host.Start(plugin: folder => WriteEnglish(folder, file));

            string json = File.ReadAllText(English);
            Assert.StartsWith("{" + newline + "  \"ydd_drive\": \"Go\"," + newline + "  \"piece_mm_flintstone_car\": ", json);
            // The CRLF row has no final newline, so none is added at the end.
            Assert.EndsWith("\"" + newline + "}" + (file.EndsWith("\n") ? "\n" : ""), json);
            Assert.Equal("Go", Localization.instance.Localize("$ydd_drive"));
            Assert.Equal("Ride along", Localization.instance.Localize("$ydd_ride"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{ \"ydd_drive\": \"Go\"")]
        public void AnEmptyOrBrokenEnglishFile_IsWrittenAnewOrLeftAlone(string file)
        {
            // An empty file is written anew like a fresh one. A file that cannot be parsed is left
            // byte for byte and logged. Either way the game falls back to the built-in English.
            Host.Start(plugin: folder => WriteEnglish(folder, file));

            string json = File.ReadAllText(English);
            if (file.Length == 0)
            {
                Assert.StartsWith("{\r\n  \"piece_mm_flintstone_car\"", json);
            }
            else
            {
                Assert.Equal(file, json);
                Assert.True(Host.Logged("Could not read the translation files"));
            }
            Assert.Equal("Drive", Localization.instance.Localize("$ydd_drive"));
        }

        // Saved the way an editor does: written aside, then moved in whole.
        private static void SaveGerman(string json)
        {
            string saved = Path.Combine(Host.PluginFolder, "German.json");
            File.WriteAllText(saved, json);
            // Overwrite is true, so the second save replaces the first German file in a single
            // move.
            File.Move(saved, Path.Combine(Host.PluginFolder, "Translations", "German", "YabbaDabbaDoo.json"), true);
        }

        // Whether the game shows both texts at once within 5 s.
        private static bool Shows(string drive, string ride)
        {
            // Polls every 50 ms for up to 5 s, because the reload lands some time after the file
            // changes. Both texts are checked in the same pass.
            Stopwatch wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < 5000)
            {
                if (Localization.instance.Localize("$ydd_drive") == drive && Localization.instance.Localize("$ydd_ride") == ride)
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        [Fact]
        public void AnEditedTranslationFile_IsReadAgainWhileTheGameRuns_AndARemovedKeyGoesBackToEnglish()
        {
            // Only an empty German folder exists at load; its file appears only after the game is
            // running.
            Host.Start(plugin: folder => Directory.CreateDirectory(Path.Combine(folder, "Translations", "German")));
            World.SetLanguage("German");

            // The first file sets only ydd_drive, so ride stays English. The second drops
            // ydd_drive, which must then go back to "Drive" rather than keep "Fahren".
            SaveGerman("{ \"ydd_drive\": \"Fahren\" }");
            Assert.True(Shows("Fahren", "Ride along"));
            SaveGerman("{ \"ydd_ride\": \"Mitfahren\" }");
            Assert.True(Shows("Drive", "Mitfahren"));
        }
    }
}
