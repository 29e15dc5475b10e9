/*
 * Tests the plugin's input handling and lifecycle by scripting a Session and reading its text
 * screen dump or querying ZInput directly. Holding LeftAlt or opening the menu with O frees the
 * cursor and holds back the mouse-bound actions, while Jump still works. Notices follow the
 * configured mode and go after their duration, and the Enabled setting shuts both the menu and the
 * hotkey. Destroying the plugin removes its UI and its own Harmony patches but leaves another
 * owner's patch, and it writes the boat state.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WayfarerRecall.Tests
{
    public class InputTests
    {
        /// <summary>
        /// Holds every mouse button plus Space; Space stands for Jump, which must never be blocked.
        /// </summary>
        private static readonly string[] MouseKeys = { "hold Mouse0", "hold Mouse1", "hold Mouse2", "hold Mouse3", "hold Mouse4", "hold Space" };

        [Fact]
        public void CursorKeyFreesTheCursorAndHoldsBackMouseActions()
        {
            using var session = new Session();
            session.Run(MouseKeys);
            // While LeftAlt is held, the cursor is free and no action counts as held, though the
            // buttons are still down; Jump still reads as pressed through ZInput.
            string held = session.Run("hold LeftAlt", "screen");
            Assert.Contains("cursor: free, visible\nmenu: closed\ncamera: still\nheld: none\n", held);
            Assert.True(ZInput.GetButton("Jump"));

            // Releasing LeftAlt locks the cursor again, and the five mouse actions come back as
            // held at once, since their keys were never released.
            string released = session.Run("release LeftAlt", "screen");
            Assert.Contains("cursor: locked, hidden\nmenu: closed\ncamera: turned\nheld: Attack, Block, SecondaryAttack, BuildMenu, Remove\n", released);

            // Opening the menu with O frees the cursor in the same way.
            Assert.Contains("cursor: free, visible\nmenu: closed\ncamera: still\nheld: none\n", session.Run("press O", "screen"));
        }

        [Fact]
        public void NoticesFollowTheModeAndGoAfterTheirDuration()
        {
            using var session = new Session();
            const string Error = "notice: Wayfarer Recall: No death location is available in this world.";
            const string Success = "notice: Wayfarer Recall: Recalled to spawn and saved your departure location.";
            // Both causes one error, since a fresh world has no death location, and one success, a
            // spawn recall, under the given mode. It waits 1.1 before each, so the previous
            // 1-second notice is gone, and it joins the two screens.
            string Both(string mode) => session.Run("config Notifications Mode " + mode, "wait 1.1", "press O", "click WayfarerRecall_LastDeathButton", "screen") +
                session.Run("wait 1.1", "press O", "click WayfarerRecall_SpawnButton", "screen");

            session.Run("config Notifications DurationSeconds 1");
            string errorsOnly = Both("ErrorsOnly");
            Assert.Contains(Error, errorsOnly);
            Assert.DoesNotContain(Success, errorsOnly);
            string all = Both("All");
            Assert.Contains(Error, all);
            Assert.Contains(Success, all);
            Assert.DoesNotContain("notice:", Both("Off"));

            // With a 1-second duration, the notice is still shown after 0.9 and gone after a
            // further 0.2.
            session.Run("config Notifications Mode All", "wait 1.1", "press O", "click WayfarerRecall_LastDeathButton");
            Assert.Contains(Error, session.Run("wait 0.9", "screen"));
            Assert.DoesNotContain("notice:", session.Run("wait 0.2", "screen"));
        }

        [Fact]
        public void EnabledSwitchShutsTheMenuAndTheHotkey()
        {
            using var session = new Session();
            // Turning Enabled off while the menu is open closes it, and O then no longer opens it;
            // turning it back on restores the hotkey.
            session.Run("press O", "config General Enabled false");
            Assert.DoesNotContain("ui: WayfarerRecall_PlayerMenu\n", session.Run("screen"));
            Assert.DoesNotContain("ui: WayfarerRecall_PlayerMenu\n", session.Run("wait 0.4", "press O", "screen"));

            Assert.Contains("ui: WayfarerRecall_PlayerMenu\n", session.Run("config General Enabled true", "press O", "screen"));
        }

        /// <summary>
        /// Harmony postfix from another owner that makes Use read as pressed; __result is ORed, so
        /// every other button keeps its own answer.
        /// </summary>
        private static void ForceUse(string name, ref bool __result) => __result |= name == "Use";

        [Fact]
        public void UnloadingRemovesTheUiAndOwnPatchesAndWritesTheState()
        {
            // The patch is made under its own Harmony id, so the test can show that the plugin's
            // unload removes only its own patches.
            var other = new Harmony("tests.other");
            other.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton)), postfix: new HarmonyMethod(typeof(InputTests), nameof(ForceUse)));
            try
            {
                using var session = new Session();
                session.Run("boat Karve 0 0 0", "board 1", "frames 1", "sail 25 0 0", "frames 1", "press O", "hold LeftAlt", "hold Mouse0");
                // Destroying the plugin's GameObject while the menu is open and LeftAlt and Mouse0
                // are held runs the unload path.
                Object.Destroy(session.Host.Plugin.gameObject);

                // Afterwards the HUD has no children, the minimap root's parent keeps one child,
                // Attack reads as held again and Use stays forced.
                Assert.Empty(Hud.instance.transform.children);
                Assert.Single(Minimap.instance.m_smallRoot.transform.parent.children);
                Assert.True(ZInput.GetButton("Attack"));
                Assert.True(ZInput.GetButton("Use"));
                // The fallback holds the boat's sailed spot although the player never left the
                // boat, so unloading writes the state itself.
                Assert.Contains("BoatFallback = 25|0|0|0", session.State);
            }
            finally
            {
                // Removes the other patch even when an assertion fails, so later tests see ZInput
                // without it.
                other.UnpatchAll("tests.other");
            }
        }

        [Fact]
        public void SuppressedActionsAndTheEscapeFrame()
        {
            using var session = new Session();
            session.Run("press O");
            session.Run(MouseKeys);
            // With the menu open, the five mouse-bound actions read as not pressed.
            foreach (string action in new[] { "Attack", "Block", "SecondaryAttack", "BuildMenu", "Remove" })
            {
                Assert.False(ZInput.GetButton(action), action);
            }
            Assert.True(ZInput.GetButton("Jump"));
            // Down and up events are held back the same way for the blocked actions, while Jump
            // passes through.
            Assert.False(ZInput.GetButtonDown("Attack"));
            Assert.True(ZInput.GetButtonDown("Jump"));
            session.Run("release Mouse0", "release Space");
            Assert.False(ZInput.GetButtonUp("Attack"));
            Assert.True(ZInput.GetButtonUp("Jump"));

            // Escape shuts the menu and that same press doesn't reach the game; the next one does.
            Assert.Contains("menu: closed", session.Run("press Escape", "screen"));
            Assert.Contains("menu: open", session.Run("press Escape", "screen"));
        }
    }
}
