/*
 * Drives the player-travel menu through a scripted session and checks the text dump that the
 * "screen" command returns. Each test builds a fresh Session, feeds it commands such as key
 * presses, clicks, joins, parts and waits, and then asserts on substrings of the dump or on the
 * saved state text. The menu's presence is tested by its "ui:" line ending in a newline, so the
 * longer blocker name cannot match by accident.
 */
using System.Linq;
using Xunit;

namespace WayfarerRecall.Tests
{
    public class PlayerMenuTests
    {
        /// <summary>
        /// Keeps only the dropdown's option lines and returns the first double-quoted text on each,
        /// which is the label: splitting `WayfarerRecall_PlayerOption_0 "bob"` on quotes puts bob
        /// at index 1. The result is empty when the dropdown is closed, which the tests use to
        /// prove that a selection closed it.
        /// </summary>
        private static string[] Options(string screen) =>
            screen.Split('\n').Where(line => line.Contains("WayfarerRecall_PlayerOption_")).Select(line => line.Split('"')[1]).ToArray();

        [Fact]
        public void HotkeyOpensTheMenuUnlessAPanelIsOpenOrThePlayerIsTeleporting()
        {
            using var session = new Session();
            string screen = session.Run("press O", "screen");

            // The blocker line must come directly before the menu line, and the cursor must be
            // freed and shown while the menu is open.
            foreach (string part in new[] { "ui: WayfarerRecall_PlayerMenuBlocker\nui: WayfarerRecall_PlayerMenu\n", "WayfarerRecall_Title \"Port to Player\"", "WayfarerRecall_SpawnButton", "WayfarerRecall_LastLocationButton", "WayfarerRecall_LastBoatButton", "WayfarerRecall_LastDeathButton", "WayfarerRecall_PlayerDropdown", "WayfarerRecall_Status", "WayfarerRecall_Port", "WayfarerRecall_Refresh", "WayfarerRecall_Close", "cursor: free, visible" })
            {
                Assert.Contains(part, screen);
            }
            foreach (string panel in new[] { "inventory", "map", "menu", "console", "chat", "store", "text" })
            {
                // Each round closes the menu left open by the previous round. It then opens one
                // panel and waits 0.4 s before pressing the hotkey, and closes the panel again so
                // that the next round starts clean.
                string blocked = session.Run("click WayfarerRecall_Close", "open " + panel, "wait 0.4", "press O", "screen", "close " + panel);
                Assert.DoesNotContain("ui: WayfarerRecall_PlayerMenu\n", blocked);
            }
            // Spawn recall starts a teleport, so a hotkey press 0.4 s later must be ignored while
            // the dump still reports teleporting.
            string teleporting = session.Run("home 500 0 0", "press O", "click WayfarerRecall_SpawnButton", "wait 0.4", "press O", "screen");
            Assert.Contains("teleporting", teleporting);
            Assert.DoesNotContain("ui: WayfarerRecall_PlayerMenu\n", teleporting);
        }

        [Fact]
        public void CompassClickOpensTheMenu()
        {
            using var session = new Session();
            Assert.Contains("ui: WayfarerRecall_PlayerMenu\n", session.Run("frames 1", "click WayfarerRecall_MinimapCompass", "screen"));
        }

        [Fact]
        public void TheListShowsOtherPlayersAndRefreshesAndTheMenuCloses()
        {
            using var session = new Session();
            // With nobody else joined, the dropdown shows a placeholder and Port stays disabled.
            string empty = session.Run("press O", "screen");
            Assert.Contains("WayfarerRecall_PlayerDropdown \"No players connected\"", empty);
            Assert.Contains("WayfarerRecall_Port \"Port\" [button, not interactable]", empty);

            // The joins happen after the menu opened and less than a second passes, so Refresh is
            // needed to see them; carl joins with the hidden flag.
            session.Run("join bob 1 0 1", "join carl 2 0 2 hidden", "click WayfarerRecall_Refresh", "click WayfarerRecall_PlayerDropdown");
            Assert.Equal(new[] { "bob", "carl — location hidden" }, Options(session.Run("screen")));
            // Option 1 is carl. Choosing a hidden player disables Port, explains why in the status
            // line, and closes the dropdown.
            string hidden = session.Run("click WayfarerRecall_PlayerOption_1", "screen");
            Assert.Contains("WayfarerRecall_Status \"This player is hiding their map position, so travel to them is unavailable.\"", hidden);
            Assert.Contains("WayfarerRecall_Port \"Port\" [button, not interactable]", hidden);
            Assert.Empty(Options(hidden));

            // An open menu reads the list again by itself each second.
            session.Run("join alice 3 0 3", "wait 1.1", "click WayfarerRecall_PlayerDropdown");
            Assert.Equal(new[] { "alice", "bob", "carl — location hidden" }, Options(session.Run("screen")));

            // Close dismisses the menu, and Escape does too without opening the game menu, hence
            // "menu: closed".
            Assert.DoesNotContain("WayfarerRecall_PlayerMenu\n", session.Run("click WayfarerRecall_Close", "screen"));
            string escaped = session.Run("press O", "press Escape", "screen");
            Assert.DoesNotContain("WayfarerRecall_PlayerMenu\n", escaped);
            Assert.Contains("menu: closed", escaped);
        }

        [Fact]
        public void PortTeleportsBesideTheSelectedPlayerAndSavesTheDeparture()
        {
            using var session = new Session();
            // The player stands at (4,0,4) facing yaw 90, and that point is saved to slot 1 as the
            // departure so that Last Location can return there.
            session.Run("me 4 0 4 90", "join alice 10 0 5", "press O", "click WayfarerRecall_Port");
            Assert.DoesNotContain("WayfarerRecall_PlayerMenu\n", session.Run("screen"));
            Assert.Contains("SavedLocation1 = 4|0|4|90", session.State);

            // After a second the player is beside alice at (10,0,5): the expected spot is 1.25
            // higher and 1.5 lower on z than her position.
            session.Run("wait 1");
            session.AssertAt(10f, 1.25f, 3.5f);
        }

        [Fact]
        public void PortToAPlayerWhoLeftShowsANoticeAndStays()
        {
            using var session = new Session();
            // bob leaves after the menu has listed him, so the Port lookup fails with a notice and
            // no teleport starts.
            string screen = session.Run("join bob 50 0 50", "press O", "part bob", "click WayfarerRecall_Port", "screen");

            Assert.Contains("notice: Wayfarer Recall: bob is no longer connected.", screen);
            Assert.DoesNotContain("teleporting", screen);
        }

        [Fact]
        public void RefreshSortsByNameInAnyCaseLeavesOutTheLocalPlayerAndKeepsTheSelection()
        {
            using var session = new Session();
            // The sort ignores case, so the order is bob, Carl, Wayfarer2, and option 1 selects
            // Carl.
            session.Run("join bob 1 0 1", "join Carl 2 0 2", "join Wayfarer2 3 0 3", "press O", "click WayfarerRecall_PlayerDropdown", "click WayfarerRecall_PlayerOption_1");
            // alice sorts ahead of Carl and shifts his index, so Refresh must keep the selection
            // by name rather than by position.
            string kept = session.Run("join alice 4 0 4", "click WayfarerRecall_Refresh", "screen");
            Assert.Contains("WayfarerRecall_PlayerDropdown \"Carl\"", kept);
            Assert.Equal(new[] { "alice", "bob", "Carl", "Wayfarer2" }, Options(session.Run("click WayfarerRecall_PlayerDropdown", "screen")));

            // Once the selected player has left, Refresh falls back to the first entry, alice.
            Assert.Contains("WayfarerRecall_PlayerDropdown \"alice\"", session.Run("part Carl", "click WayfarerRecall_Refresh", "screen"));
        }
    }
}
