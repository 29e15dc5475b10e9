using System;
using System.Globalization;
using UnityEngine;

namespace WayfarerRecall
{
    /// <summary>
    /// Holds a position and a horizontal facing. It is stored as four invariant-culture floats
    /// joined by '|', in the order x, y, z, yaw.
    /// </summary>
    internal struct RecallPoint
    {
        private const char Separator = '|';

        internal Vector3 Position { get; }

        internal float Yaw { get; }

        internal RecallPoint(Vector3 position, float yaw)
        {
            Position = position;
            Yaw = yaw;
        }

        /// <summary>
        /// Only yaw is kept, so the restored rotation is always upright, with zero pitch and roll.
        /// </summary>
        internal Quaternion Rotation => Quaternion.Euler(0f, Yaw, 0f);

        internal string Serialize()
        {
            string separator = Separator.ToString();
            string[] fields = new string[4];

            // "R" formatting lets the text parse back to the same float. The invariant culture
            // always writes '.' as the decimal mark, so a locale's decimal comma cannot mix with
            // the separator.
            fields[0] = Position.x.ToString("R", CultureInfo.InvariantCulture);
            fields[1] = Position.y.ToString("R", CultureInfo.InvariantCulture);
            fields[2] = Position.z.ToString("R", CultureInfo.InvariantCulture);
            fields[3] = Yaw.ToString("R", CultureInfo.InvariantCulture);

            return string.Join(separator, fields);
        }

        internal static bool TryParse(string value, out RecallPoint point)
        {
            point = default(RecallPoint);

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // A field count other than four, such as "1|2|3", is rejected.
            string[] fields = value.Split(Separator);

            if (fields.Length != 4 ||
                !TryFloat(fields[0], out float x) ||
                !TryFloat(fields[1], out float y) ||
                !TryFloat(fields[2], out float z) ||
                !TryFloat(fields[3], out float yaw))
            {
                return false;
            }

            point = new RecallPoint(new Vector3(x, y, z), yaw);
            // float.TryParse accepts "NaN" and "Infinity" text, so values that parsed still need
            // this finiteness check.
            return IsFinite(point.Position) &&
                   !float.IsNaN(yaw) &&
                   !float.IsInfinity(yaw);
        }

        private static bool TryFloat(string value, out float result)
        {
            return float.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) &&
                   !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) &&
                   !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) &&
                   !float.IsInfinity(value.z);
        }
    }
}
