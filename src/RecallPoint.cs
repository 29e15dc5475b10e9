using System.Globalization;
using UnityEngine;

namespace WayfarerRecall;

internal struct RecallPoint
{
    private const char Separator = '|';

    internal Vector3 Position { get; }
    internal float Yaw { get; }
    internal Quaternion Rotation => Quaternion.Euler(0f, Yaw, 0f);

    internal RecallPoint(Vector3 position, float yaw)
    {
        Position = position;
        Yaw = yaw;
    }

    /// <summary>
    /// Round-trip format and invariant culture keep each float exact and make it parse back
    /// identically in TryParse, whatever the user's locale.
    /// </summary>
    internal string Serialize() => string.Join(Separator.ToString(), new[]
    {
        Position.x.ToString("R", CultureInfo.InvariantCulture),
        Position.y.ToString("R", CultureInfo.InvariantCulture),
        Position.z.ToString("R", CultureInfo.InvariantCulture),
        Yaw.ToString("R", CultureInfo.InvariantCulture)
    });

    internal static bool TryParse(string value, out RecallPoint point)
    {
        point = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string[] parts = value.Split(Separator);
        // Exactly four fields (x, y, z, yaw) are accepted; any other count is rejected.
        if (parts.Length != 4
            || !TryFloat(parts[0], out float x)
            || !TryFloat(parts[1], out float y)
            || !TryFloat(parts[2], out float z)
            || !TryFloat(parts[3], out float yaw))
        {
            return false;
        }

        point = new RecallPoint(new Vector3(x, y, z), yaw);
        // The point is assigned even when this returns false for a NaN or infinite value, so
        // callers must check the result first.
        return IsFinite(point.Position) && !float.IsNaN(yaw) && !float.IsInfinity(yaw);
    }

    private static bool TryFloat(string value, out float result)
        => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    private static bool IsFinite(Vector3 value)
        => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
           && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
           && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
}
