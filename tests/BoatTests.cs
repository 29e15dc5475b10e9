/*
 * Tests the plugin's last-used boat recall by scripting a Session with text commands and then
 * checking the notices on the screen, where the player lands and the saved key-value state. The
 * commands spawn, board, sail, leave, unload, reload or sink boats, then open the menu with O and
 * click the last-boat button. Boats are numbered in the order the commands create them. Each
 * recall first runs Away, which places the player at 300, 0, 300, so the teleport has distance to
 * cover.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WayfarerRecall.Tests
{
    public class BoatTests
    {
        private const string Away = "me 300 0 300";
        private const string RecallBoat = "click WayfarerRecall_LastBoatButton";

        /// <summary>
        /// Reads one key from the state text: Multiline lets ^ and $ match a whole "key = value"
        /// line, and the group takes what follows " = ". A missing key gives an empty string,
        /// because a failed match's group is empty. The key goes into the pattern unescaped, so it
        /// must be a plain word.
        /// </summary>
        private static string Value(string file, string key) => Regex.Match(file, "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();

        [Fact]
        public void BoardingMarksTheBoatAndSavesItAtOnceAndOnLeaving()
        {
            using var session = new Session();
            session.Run("boat Karve 0 0 0", "board 1", "frames 1");
            string state = session.State;
            // BoatUserId and BoatObjectId together form the boarded boat's ZDOID, and that ZDO
            // holds the boat's token under a fixed key; the saved BoatToken1 must equal it and be
            // 32 lowercase hex digits.
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(Value(state, "BoatUserId")), uint.Parse(Value(state, "BoatObjectId"))));
            string token = zdo.GetString("ZaldeDor.WayfarerRecall.BoatToken");
            Assert.Matches("^[0-9a-f]{32}$", token);
            // BoatFallback is four numbers joined by "|"; right after boarding it holds the boat's
            // starting spot.
            Assert.Equal((token, "Karve", "0|0|0|0"), (Value(state, "BoatToken1"), Value(state, "BoatPrefab1"), Value(state, "BoatFallback")));

            // Sailing alone leaves the fallback as it was; the 10 from the sail appears only once
            // the player disembarks.
            session.Run("sail 10 0 0", "frames 1");
            Assert.Equal("0|0|0|0", Value(session.State, "BoatFallback"));
            session.Run("disembark", "frames 1");
            Assert.Equal("10|0|0|0", Value(session.State, "BoatFallback"));

            // Boarding a second boat replaces slot 1, so BoatPrefab1 now reads Raft.
            session.Run("boat Raft 30 0 0", "board 2", "frames 1");
            Assert.Equal("Raft", Value(session.State, "BoatPrefab1"));
        }

        [Fact]
        public void LastBoatLandsOnTheDeckOfTheLoadedBoat()
        {
            using var session = new Session();
            // The boat is turned by 90 here, so the deck offset turns with it. An unturned boat at
            // 40, 0, 0 in a later test lands the player at 40.6, that is +0.6 along x; here the
            // same offset shows up as -0.6 along z.
            session.Run("config Notifications Mode All", "boat Karve 20 0 0 90", "board 1", "frames 1", "disembark", "frames 1", Away, "press O", RecallBoat);
            string screen = session.Run("wait 2.1", "screen");
            Assert.Contains("notice: Wayfarer Recall: Recalled safely to the deck of your last-used boat.", screen);
            Assert.Contains("aboard boat 1", screen);
            session.AssertAt(20f, 1.3f, -0.6f);
        }

        [Fact]
        public void LastBoatLandsAboveAnUnloadedBoat()
        {
            using var session = new Session();
            // The boat is sailed to 40, 0, 10 before the player leaves, so the fallback holds that
            // spot; with the boat unloaded, the player is put 3 above it instead of on a deck.
            session.Run("config Notifications Mode All", "boat Karve 20 0 0", "board 1", "frames 1", "sail 40 0 10", "disembark", "frames 1", "unload 1", Away, "press O", RecallBoat);
            Assert.Contains("notice: Wayfarer Recall: Recalled above your last-used boat while it loads.", session.Run("wait 2.1", "screen"));
            session.AssertAt(40f, 3f, 10f);
        }

        [Fact]
        public void AfterAReloadTheTokenSearchFindsTheBoatOverFrames()
        {
            using var session = new Session();
            // Three boats of one type are spawned and the third is boarded; after the reload the
            // boat has to be found again by its token. The teleport has not begun right after the
            // click but has after one more frame.
            session.Run("boat Karve 0 0 0", "boat Karve 20 0 0", "boat Karve 40 0 0", "board 3", "frames 1", "disembark", "frames 1", Away, "reload", "press O", RecallBoat);
            Assert.False(session.Host.LocalPlayer.IsTeleporting());
            session.Run("frames 1");
            Assert.True(session.Host.LocalPlayer.IsTeleporting());

            session.Run("wait 2.1");
            session.AssertAt(40.6f, 1.3f, 0f);
            // After the search, the saved ids name the boat that was found (user 2, object 7).
            Assert.Equal((uint)7, uint.Parse(Value(session.State, "BoatObjectId")));
            Assert.Equal("2", Value(session.State, "BoatUserId"));
        }

        [Fact]
        public void LastBoatWithoutABoatOrWithItSunkSaysSoAndKeepsTheIdentity()
        {
            using var session = new Session();
            // With nothing boarded yet, the button only shows a notice.
            Assert.Contains("notice: Wayfarer Recall: No token-verified last-used boat is saved yet. Board a boat once to register it.", session.Run("press O", RecallBoat, "screen"));

            // Once the boat is sunk, the recall fails with a notice, but the saved prefab and
            // token stay in place.
            session.Run("boat Karve 0 0 0", "board 1", "frames 1", "disembark", "frames 1", "sink 1", "wait 0.4", "press O", RecallBoat);
            Assert.Contains("notice: Wayfarer Recall: The last-used boat could not be found. Its saved identity was preserved.", session.Run("screen"));
            Assert.Equal("Karve", Value(session.State, "BoatPrefab1"));
            Assert.Matches("^[0-9a-f]{32}$", Value(session.State, "BoatToken1"));
        }

        [Fact]
        public void LeavingABoatByPortOrSpawnSavesTheBoatAndNotADeparture()
        {
            using var session = new Session();
            // Leaving the boat by porting to another player, or later by the spawn button, saves
            // where the boat was (5, then 8) as the fallback.
            session.Run("config Notifications Mode All", "join alice 100 0 100", "boat Karve 0 0 0", "board 1", "frames 1", "sail 5 0 0");
            Assert.Contains("notice: Wayfarer Recall: Ported to alice. Your ordinary return locations were left unchanged.", session.Run("press O", "click WayfarerRecall_Port", "screen"));
            Assert.Equal("5|0|0|0", Value(session.State, "BoatFallback"));

            session.Run("wait 3.1", "board 1", "frames 1", "sail 8 0 0");
            Assert.Contains("notice: Wayfarer Recall: Recalled to spawn. Your ordinary return locations were left unchanged.", session.Run("press O", "click WayfarerRecall_SpawnButton", "screen"));
            Assert.Equal("8|0|0|0", Value(session.State, "BoatFallback"));
            // SavedLocation1 stays empty, so neither way of leaving recorded a departure point.
            Assert.Equal("", Value(session.State, "SavedLocation1"));
        }

        [Fact]
        public void TheDeckIsTheLargestEnabledSolidColliderAndTheOffsetIsCapped()
        {
            using var session = new Session();
            session.Run("boat Karve 0 0 0", "board 1", "frames 1");
            // The deck is the first box collider on this boat and the mast the third.
            BoxCollider[] boxes = Ship.GetLocalShip().GetComponentsInChildren<BoxCollider>(true);
            BoxCollider deck = boxes[0], mast = boxes[2];
            session.Run("disembark", "frames 1");

            // With the deck disabled, the trigger is passed over too and the mast is taken.
            deck.enabled = false;
            session.Run(Away, "press O", RecallBoat, "wait 2.1");
            // With the deck off, the player lands high above the boat, at 0.04, 7.3, 1, from the
            // mast.
            session.AssertAt(0.04f, 7.3f, 1f);

            deck.enabled = true;
            // The deck is shrunk to 6 by 0.5 by 10 but stays the largest enabled collider; the
            // landing moves to 0.65, 1.3, 0.
            deck.size = new Vector3(6f, 0.5f, 10f);
            session.Run("wait 1", Away, "press O", RecallBoat, "wait 2.1");
            session.AssertAt(0.65f, 1.3f, 0f);

            deck.enabled = mast.enabled = false;
            session.Run("wait 1", Away, "press O", RecallBoat, "wait 2.1");
            // With neither deck nor mast enabled, the player lands 3 above the boat's origin, the
            // same height used for an unloaded boat.
            session.AssertAt(0f, 3f, 0f);
        }
    }
}
