using BepInEx.Configuration;
using UnityEngine;

namespace WayfarerRecall;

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
        SavedLocation1 = file.Bind(section, "SavedLocation1", string.Empty,
            "Newest non-boat departure point saved by the spawn recall.");
        SavedLocation2 = file.Bind(section, "SavedLocation2", string.Empty,
            "Second-newest non-boat departure point saved by the spawn recall.");
        NextLocationIndex = file.Bind(section, "NextLocationIndex", 0,
            "Which saved location the Last Location key will use next.");
        BoatUserId = file.Bind(section, "BoatUserId", string.Empty,
            "Network owner portion of the last-used boat identifier.");
        BoatObjectId = file.Bind(section, "BoatObjectId", string.Empty,
            "Object portion of the last-used boat identifier.");
        BoatFallback = file.Bind(section, "BoatFallback", string.Empty,
            "Last observed position and facing of the last-used boat.");
        BoatToken1 = file.Bind(section, "BoatToken1", string.Empty,
            "Persistent Wayfarer Recall identity token for the last-used boat.");
        BoatPrefab1 = file.Bind(section, "BoatPrefab1", string.Empty,
            "Prefab name of the last-used boat.");
    }

    /// <summary>
    /// A point within 1 unit of the newest replaces it instead of shifting. Repeated departures
    /// from one spot therefore keep the older second entry. Either path resets the cycle to the
    /// newest.
    /// </summary>
    internal void PushLocation(RecallPoint point)
    {
        if (RecallPoint.TryParse(SavedLocation1.Value, out RecallPoint newest)
            && Vector3.Distance(newest.Position, point.Position) < 1f)
        {
            SavedLocation1.Value = point.Serialize();
            NextLocationIndex.Value = 0;
            return;
        }

        // Slot 1 must be copied into slot 2 before it is overwritten. The raw text moves even if
        // it does not parse.
        SavedLocation2.Value = SavedLocation1.Value;
        SavedLocation1.Value = point.Serialize();
        NextLocationIndex.Value = 0;
    }

    internal bool TryGetNextLocation(out RecallPoint point, out int count)
    {
        bool hasFirst = RecallPoint.TryParse(SavedLocation1.Value, out RecallPoint first);
        bool hasSecond = RecallPoint.TryParse(SavedLocation2.Value, out RecallPoint second);
        // Only slots that parse count. With one valid slot, that slot is returned whatever the
        // index says.
        count = (hasFirst ? 1 : 0) + (hasSecond ? 1 : 0);
        point = default;

        if (count == 0)
        {
            return false;
        }

        if (count == 1)
        {
            point = hasFirst ? first : second;
            return true;
        }

        int index = NextLocationIndex.Value;
        // An out-of-range stored index, such as one edited by hand in the config, is treated as 0.
        if (index < 0 || index > 1)
        {
            index = 0;
        }

        point = index == 0 ? first : second;
        return true;
    }

    /// <summary>
    /// Pass the count from TryGetNextLocation. With two points the index alternates, for example 1
    /// becomes (1 + 1) % 2 = 0.
    /// </summary>
    internal void AdvanceLocation(int count)
    {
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

        NextLocationIndex.Value = (index + 1) % 2;
    }
}
