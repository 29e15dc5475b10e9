using BepInEx.Configuration;
using UnityEngine;

namespace WayfarerRecall
{
    /// <summary>
    /// Config-backed recall data, holding two departure slots (newest first), the slot the next
    /// recall uses, and the identity and fallback pose of the last-used boat.
    /// </summary>
    internal sealed class RecallState
    {
        internal ConfigEntry<string> SavedLocation1 { get; }
        internal ConfigEntry<string> SavedLocation2 { get; }
        internal ConfigEntry<int> NextLocationIndex { get; }

        internal ConfigEntry<string> BoatUserId { get; }
        internal ConfigEntry<string> BoatObjectId { get; }
        internal ConfigEntry<string> BoatFallback { get; }
        internal ConfigEntry<string> BoatToken1 { get; }
        internal ConfigEntry<string> BoatPrefab1 { get; }

        internal RecallState(ConfigFile file, string section)
        {
            SavedLocation1 = file.Bind(
                section,
                "SavedLocation1",
                string.Empty,
                "Newest non-boat departure point saved by the spawn recall.");

            SavedLocation2 = file.Bind(
                section,
                "SavedLocation2",
                string.Empty,
                "Second-newest non-boat departure point saved by the spawn recall.");

            NextLocationIndex = file.Bind(
                section,
                "NextLocationIndex",
                0,
                "Which saved location the Last Location key will use next.");

            BoatUserId = file.Bind(
                section,
                "BoatUserId",
                string.Empty,
                "Network owner portion of the last-used boat identifier.");

            BoatObjectId = file.Bind(
                section,
                "BoatObjectId",
                string.Empty,
                "Object portion of the last-used boat identifier.");

            BoatFallback = file.Bind(
                section,
                "BoatFallback",
                string.Empty,
                "Last observed position and facing of the last-used boat.");

            BoatToken1 = file.Bind(
                section,
                "BoatToken1",
                string.Empty,
                "Persistent Wayfarer Recall identity token for the last-used boat.");

            BoatPrefab1 = file.Bind(
                section,
                "BoatPrefab1",
                string.Empty,
                "Prefab name of the last-used boat.");
        }

        /// <summary>
        /// A point less than 1 unit from the newest slot replaces it in place. This keeps both
        /// slots from holding nearly the same spot. Otherwise the newest slot moves down to the
        /// second slot and the old second value is dropped. Both paths reset the index so the next
        /// recall goes to the newest point.
        /// </summary>
        internal void PushLocation(RecallPoint point)
        {
            if (RecallPoint.TryParse(SavedLocation1.Value, out RecallPoint existing) &&
                Vector3.Distance(existing.Position, point.Position) < 1f)
            {
                SavedLocation1.Value = point.Serialize();
                NextLocationIndex.Value = 0;
                return;
            }

            SavedLocation2.Value = SavedLocation1.Value;
            SavedLocation1.Value = point.Serialize();
            NextLocationIndex.Value = 0;
        }

        internal bool TryGetNextLocation(out RecallPoint point, out int count)
        {
            bool firstExists = RecallPoint.TryParse(
                SavedLocation1.Value,
                out RecallPoint first);

            bool secondExists = RecallPoint.TryParse(
                SavedLocation2.Value,
                out RecallPoint second);

            // Only slots that parse count. Empty, malformed or non-finite entries are treated as
            // absent.
            count = (firstExists ? 1 : 0) + (secondExists ? 1 : 0);
            point = default(RecallPoint);

            if (count == 0)
            {
                return false;
            }

            if (count == 1)
            {
                // With one usable slot, the stored index is ignored and that slot is always
                // returned.
                point = firstExists ? first : second;
                return true;
            }

            int index = NextLocationIndex.Value;

            // An out-of-range index, such as one edited into the settings file, falls back to the
            // newest slot.
            if (index < 0 || index > 1)
            {
                index = 0;
            }

            point = index == 0 ? first : second;
            return true;
        }

        internal void AdvanceLocation(int count)
        {
            // With fewer than two usable slots there is nothing to alternate, so the index stays
            // at 0.
            if (count < 2)
            {
                NextLocationIndex.Value = 0;
                return;
            }

            int index = NextLocationIndex.Value;

            if (index < 0 || index > 1)
            {
                index = 0;
            }

            // The index toggles between the two slots: 0 becomes 1, and 1 becomes 0.
            NextLocationIndex.Value = (index + 1) % 2;
        }
    }
}
