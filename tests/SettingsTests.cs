/*
 * Checks how the config and state files are created, read, migrated from the legacy identifier and
 * kept between runs. NewDir seeds a fresh temp directory with the given files, and Session(dir)
 * starts the plugin against it. The session exposes the config and state text, the directory and
 * the log output. Tests assert on those texts, on which files exist, and on in-game behaviour
 * wherever a setting should change it.
 */
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

namespace WayfarerRecall.Tests
{
    public class SettingsTests
    {
        private static string NewDir(params (string Name, string Text)[] files)
        {
            string dir = Directory.CreateTempSubdirectory("wayfarer").FullName;
            // Names are joined to the directory exactly as given, so legacy and new files can be
            // planted side by side.
            foreach ((string name, string text) in files) { File.WriteAllText(Path.Combine(dir, name), text); }
            return dir;
        }

        [Fact]
        public void FirstStartWritesTheDefaults()
        {
            using var session = new Session();
            // Carriage returns are stripped so that the newline-anchored checks pass with either
            // line ending; the trailing newline stops a key from matching a longer value.
            string config = session.Config.Replace("\r", "");

            foreach (string expected in new[] { "[General]", "Enabled = true", "[Hotkeys]", "PlayerMenu = O", "CursorKey = LeftAlt", "[Player Travel]", "StatusFontSize = 18", "[Notifications]", "Mode = ErrorsOnly", "DurationSeconds = 4" })
            {
                Assert.Contains(expected + "\n", config);
            }
            // The state file exists after the first start even though no recall has been saved.
            Assert.True(File.Exists(Path.Combine(session.Dir, "ZallaTra.WayfarerRecall.state.cfg")));
        }

        [Fact]
        public void SettingsWrittenByHandAreObeyed()
        {
            // The hand-written file sets only some keys, and the rest fall back to their defaults.
            string dir = NewDir(("ZallaTra.WayfarerRecall.cfg", "[Hotkeys]\nPlayerMenu = P\n[Player Travel]\nStatusFontSize = 50\n[Notifications]\nMode = All\n"));
            using var session = new Session(dir);

            // Once P is configured, O no longer opens the menu.
            Assert.DoesNotContain("WayfarerRecall_PlayerMenu\n", session.Run("press O", "screen"));
            Assert.Contains("ui: WayfarerRecall_PlayerMenu", session.Run("press P", "screen"));
            // The configured 50 ends up as 30, so the status font size is limited before use.
            Assert.Equal(30f, Hud.instance.transform.Find("WayfarerRecall_PlayerMenu").Find("WayfarerRecall_Status").GetComponent<TMP_Text>().fontSize);
            Assert.Contains("notice: Wayfarer Recall: Recalled to spawn and saved your departure location.", session.Run("click WayfarerRecall_SpawnButton", "screen"));
        }

        [Fact]
        public void LegacyFilesMigrateToTheNewIdentifier()
        {
            string dir = NewDir(
                ("ZaldeDor.WayfarerRecall.cfg", "[Hotkeys]\nSpawnPoint = F1\nLastLocations = F2\nKilledLocation = F3\nLastBoat = F4\n\n[Player Travel]\nShowInventoryButton = true\nInterfaceVersion = 2\n\n[Notifications]\nMode = All\n"),
                ("ZaldeDor.WayfarerRecall.state.cfg", Session.Section + "\nSavedLocation1 = 40|5|-8|90\n"));
            using var session = new Session(dir);

            string config = session.Config;
            // The setting carries over to the new file, and all six retired keys are gone.
            Assert.Contains("Mode = All", config);
            foreach (string retired in new[] { "SpawnPoint", "LastLocations", "KilledLocation", "LastBoat", "ShowInventoryButton", "InterfaceVersion" })
            {
                Assert.DoesNotContain(retired, config);
            }
            // Each legacy file is renamed with a .migrated suffix rather than deleted.
            foreach (string legacy in new[] { "ZaldeDor.WayfarerRecall.cfg", "ZaldeDor.WayfarerRecall.state.cfg" })
            {
                Assert.False(File.Exists(Path.Combine(dir, legacy)));
                Assert.True(File.Exists(Path.Combine(dir, legacy + ".migrated")));
            }
            Assert.Contains("Migrated settings from ZaldeDor.WayfarerRecall.cfg to ZallaTra.WayfarerRecall.cfg.", session.Output);
            Assert.Contains("Migrated saved recall state from ZaldeDor.WayfarerRecall.state.cfg to ZallaTra.WayfarerRecall.state.cfg.", session.Output);

            // The migrated slot 1 at (40,5,-8) is the target of Last Location.
            session.Run("press O", "click WayfarerRecall_LastLocationButton", "wait 1");
            session.AssertAt(40f, 5f, -8f);
        }

        [Fact]
        public void MigrationKeepsAnExistingNewFileAndRemovesOnlyRetiredKeysInTheirSections()
        {
            string dir = NewDir(
                ("ZaldeDor.WayfarerRecall.cfg", "[Notifications]\nMode = All\n"),
                ("ZaldeDor.WayfarerRecall.state.cfg", Session.Section + "\nSavedLocation1 = 1|1|1|0\n"),
                ("ZallaTra.WayfarerRecall.cfg", "[hotkeys]\nspawnpoint = F1\nPlayerMenu = P\n\n[General]\nLastBoat = F4\n\n[PLAYER TRAVEL]\nINTERFACEVERSION = 2\n\n[Notifications]\nMode = Off\n"),
                ("ZallaTra.WayfarerRecall.state.cfg", Session.Section + "\nSavedLocation1 = 2|2|2|0\n"));
            using var session = new Session(dir);

            string config = session.Config;
            // The existing new file wins: Mode Off stays and the legacy All is not copied over it.
            Assert.Contains("Mode = Off", config);
            // LastBoat is only removed from its retired section, so the copy under [General]
            // stays.
            Assert.Contains("LastBoat = F4", config);
            // Sections and keys match ignoring case, so spawnpoint under [hotkeys] and
            // INTERFACEVERSION under [PLAYER TRAVEL] are the two removals counted below.
            Assert.DoesNotContain("spawnpoint", config);
            Assert.DoesNotContain("INTERFACEVERSION", config);
            Assert.Contains("SavedLocation1 = 2|2|2|0", session.State);
            // Nothing was copied, so no migration line is logged, yet both legacy files are still
            // renamed.
            Assert.DoesNotContain("Migrated", session.Output);
            Assert.True(File.Exists(Path.Combine(dir, "ZaldeDor.WayfarerRecall.cfg.migrated")));
            Assert.True(File.Exists(Path.Combine(dir, "ZaldeDor.WayfarerRecall.state.cfg.migrated")));
            Assert.Contains("Removed 2 retired Wayfarer Recall config entries.", session.Output);
        }

        [Fact]
        public void SavedStateLastsIntoTheNextRunAndKeepsOtherSections()
        {
            // The state file is seeded with a section that belongs to another character and world.
            string dir = NewDir(("ZallaTra.WayfarerRecall.state.cfg", "[Character_5_World_9]\nSavedLocation1 = 9|9|9|0\n"));
            using (var first = new Session(dir))
            {
                // "quit" ends the first run right after the departure is saved, so the state must
                // already be on disk.
                first.Run("me 12 0 -4", "press O", "click WayfarerRecall_SpawnButton", "quit");
            }
            using var second = new Session(dir);
            second.Run("press O", "click WayfarerRecall_LastLocationButton", "wait 1");

            second.AssertAt(12f, 0f, -4f);
            // Saving the new departure keeps the foreign section and its slot untouched.
            Assert.Contains("[Character_5_World_9]", second.State);
            Assert.Contains("SavedLocation1 = 9|9|9|0", second.State);
        }
    }
}
