/*
 * Tests the stored-point rules directly, without a session: the text form of a saved point, and
 * the two departure slots with their alternating index. NewState backs the state with a config
 * file in a fresh temp directory, so every test starts with empty slots and shares nothing. At
 * builds points that differ only in x and yaw, so the slot contents can be read back by x alone.
 */
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace WayfarerRecall.Tests
{
    /// <summary>The rules that the recalls rest on: saved points and the two departure slots.</summary>
    public class RulesTests
    {
        private static RecallPoint At(float x, float yaw = 0f) => new RecallPoint(new Vector3(x, 2f, -3f), yaw);

        private static RecallState NewState() =>
            new RecallState(new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory("wayfarer").FullName, "state.cfg"), false), "Section");

        [Fact]
        public void RecallPointRoundTripsInAnyCultureAndRejectsBadText()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting writes a comma as the decimal separator, so the round trip proves
            // that Serialize and TryParse ignore the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var point = new RecallPoint(new Vector3(1.1f, -2.5e-7f, 30000.3f), 359.9f);
                Assert.True(RecallPoint.TryParse(point.Serialize(), out RecallPoint parsed));
                // The components are compared exactly, including a tiny negative y and a large z,
                // so the text form must keep full float precision.
                Assert.Equal((point.Position.x, point.Position.y, point.Position.z, point.Yaw), (parsed.Position.x, parsed.Position.y, parsed.Position.z, parsed.Yaw));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // The parser rejects empty text, three or five fields, any NaN or infinity, and any
            // non-numeric field.
            foreach (string text in new[] { "", "1|2|3", "1|2|3|4|5", "NaN|2|3|4", "1|Infinity|3|4", "1|2|-Infinity|4", "1|2|3|NaN", "1|2|x|4" })
            {
                Assert.False(RecallPoint.TryParse(text, out _), text);
            }
        }

        [Fact]
        public void PushReplacesTheNewestWithinOneMetreAndShiftsItOtherwise()
        {
            RecallState state = NewState();
            state.PushLocation(At(0f));
            // The index is set to 1 only to show that a push resets it to 0.
            state.NextLocationIndex.Value = 1;
            // 0.9 is within one metre of 0, so the newest slot is overwritten, yaw included, and
            // slot 2 stays empty.
            state.PushLocation(At(0.9f, 90f));
            Assert.Equal((At(0.9f, 90f).Serialize(), "", 0), (state.SavedLocation1.Value, state.SavedLocation2.Value, state.NextLocationIndex.Value));

            state.NextLocationIndex.Value = 1;
            // 5 is 4.1 away from 0.9, so the old newest point shifts to slot 2.
            state.PushLocation(At(5f));
            Assert.Equal((At(5f).Serialize(), At(0.9f, 90f).Serialize(), 0), (state.SavedLocation1.Value, state.SavedLocation2.Value, state.NextLocationIndex.Value));
        }

        [Fact]
        public void NextLocationAlternatesBetweenTwoSlotsAndFallsBack()
        {
            RecallState state = NewState();
            // With both slots empty there is no point and the count is 0.
            Assert.False(state.TryGetNextLocation(out _, out int count));
            Assert.Equal(0, count);

            state.PushLocation(At(10f));
            state.PushLocation(At(20f));
            float[] visited = new float[3];
            for (int i = 0; i < 3; i++)
            {
                Assert.True(state.TryGetNextLocation(out RecallPoint point, out count));
                visited[i] = point.Position.x;
                // The count of valid slots is passed back; with two, the index flips between 0 and
                // 1, giving 20, 10, 20.
                state.AdvanceLocation(count);
            }
            Assert.Equal(new[] { 20f, 10f, 20f }, visited);

            // An index out of range counts as 0, the newest.
            state.NextLocationIndex.Value = 7;
            Assert.True(state.TryGetNextLocation(out RecallPoint newest, out _));
            Assert.Equal(20f, newest.Position.x);
            // Index 7 is read as 0, so advancing with a count of 2 gives 1.
            state.AdvanceLocation(2);
            Assert.Equal(1, state.NextLocationIndex.Value);

            // One valid slot wins whatever the index, and the index goes back to 0.
            state.SavedLocation2.Value = "not a point";
            state.NextLocationIndex.Value = 1;
            // Slot 2 no longer parses, so index 1 still yields slot 1 with a count of 1.
            Assert.True(state.TryGetNextLocation(out RecallPoint only, out count));
            Assert.Equal((20f, 1), (only.Position.x, count));
            state.SavedLocation1.Value = "";
            state.SavedLocation2.Value = At(30f).Serialize();
            state.NextLocationIndex.Value = 0;
            Assert.True(state.TryGetNextLocation(out only, out count));
            Assert.Equal((30f, 1), (only.Position.x, count));
            state.NextLocationIndex.Value = 1;
            // With a single valid slot, advancing from 1 returns the index to 0.
            state.AdvanceLocation(count);
            Assert.Equal(0, state.NextLocationIndex.Value);
        }
    }
}
