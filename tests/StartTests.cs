/*
 * Checks that a session loads the plugin as the host would: the versioned load line appears in the
 * log, and the compass button and the player menu are attached to the HUD. It also checks that the
 * compass shows a picture and that the state file exists.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace WayfarerRecall.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadedByTheHostAttachesItsUi()
        {
            using var session = new Session();
            string screen = session.Run("screen");

            Assert.Contains("[Info   :Wayfarer Recall] Wayfarer Recall 1.2.1 loaded.", session.Output);
            Assert.Contains("ui: WayfarerRecall_MinimapCompass [button]", screen);
            Assert.NotNull(Hud.instance.transform.Find("WayfarerRecall_PlayerMenu"));
            Assert.Contains("*", session.Run("icon WayfarerRecall_MinimapCompass"));
            Assert.True(File.Exists(Path.Combine(session.Dir, "ZallaTra.WayfarerRecall.state.cfg")));
        }
    }
}
