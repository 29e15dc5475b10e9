/*
 * Checks the header recalls end to end: spawn, last location, last death, the refusals and the
 * button pictures. Each test drives a fresh Session, waits long enough for the teleport and any
 * cooldown to pass, and then compares the local player's position, the saved state or the notices.
 * Waits of 1.6 s or more between recalls keep the later clicks clear of the cooldown that the
 * refusal test exercises.
 */
using System.Linq;
using Xunit;

namespace WayfarerRecall.Tests
{
    public class RecallTests
    {
        [Fact]
        public void SpawnRecallGoesToTheCustomSpawnOrHomeAndSavesTheDeparture()
        {
            using var session = new Session();
            // Notification mode All makes the success notice appear, since the default shows only
            // errors.
            string screen = session.Run("config Notifications Mode All", "home 100 0 0", "me 5 0 5", "press O", "click WayfarerRecall_SpawnButton", "screen");
            Assert.Contains("notice: Wayfarer Recall: Recalled to spawn and saved your departure location.", screen);
            session.Run("wait 3.1");
            session.AssertAt(100f, 0f, 0f);
            // The departure (5,0,5) is stored in slot 1 before the player moves to home.
            Assert.Contains("SavedLocation1 = 5|0|5|0", session.State);

            // A custom spawn takes priority over home. The new departure at (100,0,0) is more than
            // a metre from the old one, so (5,0,5) shifts to slot 2.
            session.Run("spawn 200 0 0", "press O", "click WayfarerRecall_SpawnButton", "wait 2.1");
            session.AssertAt(200f, 0f, 0f);
            Assert.Contains("SavedLocation2 = 5|0|5|0", session.State);
        }

        [Fact]
        public void LastLocationGoesToTheNewestDepartureThenAlternates()
        {
            using var session = new Session();
            Assert.Contains("notice: Wayfarer Recall: No saved departure location is available yet.", session.Run("press O", "click WayfarerRecall_LastLocationButton", "screen"));

            // Two spawn recalls save departures at x=10 and then x=20, so slot 1 holds 20 and slot
            // 2 holds 10.
            session.Run("wait 0.4", "me 10 0 0", "press O", "click WayfarerRecall_SpawnButton", "wait 1.6", "me 20 0 0", "press O", "click WayfarerRecall_SpawnButton", "wait 1.6");
            float[] visited = new float[3];
            for (int i = 0; i < 3; i++)
            {
                session.Run("press O", "click WayfarerRecall_LastLocationButton", "wait 1.6");
                visited[i] = session.Host.LocalPlayer.transform.position.x;
            }
            // The visits alternate newest, older, newest because each recall advances the index
            // across the two filled slots.
            Assert.Equal(new[] { 20f, 10f, 20f }, visited);
        }

        [Fact]
        public void RefusedTeleportShowsItsErrorAndKeepsTheNextLocation()
        {
            using var session = new Session();
            session.Run("me 10 0 0", "press O", "click WayfarerRecall_SpawnButton", "wait 1.6", "me 20 0 0", "press O", "click WayfarerRecall_SpawnButton", "wait 1.6");
            // This recall goes to x=20 and moves the index to 1.
            session.Run("press O", "click WayfarerRecall_LastLocationButton");
            Assert.Contains("NextLocationIndex = 1", session.State);

            // The compass reopens the menu while the teleport is still running, so the second
            // recall is refused.
            string underWay = session.Run("click WayfarerRecall_MinimapCompass", "click WayfarerRecall_LastLocationButton", "screen");
            Assert.Contains("notice: Wayfarer Recall: A teleport is already in progress.", underWay);
            // Half a second later the teleport has ended but the cooldown still holds. Neither
            // refusal moves the index off 1 or the player off x=20.
            string coolingDown = session.Run("wait 0.5", "click WayfarerRecall_MinimapCompass", "click WayfarerRecall_LastLocationButton", "screen");
            Assert.Contains("notice: Wayfarer Recall: Teleport is cooling down; try again in a moment.", coolingDown);
            Assert.Contains("NextLocationIndex = 1", session.State);
            session.AssertAt(20f, 0f, 0f);
        }

        [Fact]
        public void LastDeathGoesToTheDeathPoint()
        {
            using var session = new Session();
            Assert.Contains("notice: Wayfarer Recall: No death location is available in this world.", session.Run("press O", "click WayfarerRecall_LastDeathButton", "screen"));

            // A recorded death at (7,1,-7) is the target, and it is reached exactly, with no
            // offset.
            session.Run("death 7 1 -7", "wait 0.4", "press O", "click WayfarerRecall_LastDeathButton", "wait 1");
            session.AssertAt(7f, 1f, -7f);
        }

        [Fact]
        public void EachHeaderButtonShowsItsOwnPicture()
        {
            using var session = new Session();
            session.Run("press O");
            string[] pictures = new[] { "Spawn", "LastLocation", "LastBoat", "LastDeath" }
                .Select(name => session.Run("icon WayfarerRecall_" + name + "Button")).ToArray();

            // Every picture must contain '#' and all four must differ, so none is blank and no
            // button reuses another's picture.
            Assert.All(pictures, picture => Assert.Contains("#", picture));
            Assert.Equal(4, pictures.Distinct().Count());
        }
    }
}
