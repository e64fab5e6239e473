/*
 * Holds a six-number adjustment that ToString and TryParse convert to and from text in the
 * invariant culture.
 */
using System.Globalization;
using System.Linq;

namespace FulingHeckler
{
    /// <summary>
    /// An offset, angle and size adjustment, written as six comma-separated numbers:
    /// up, forward, side, tilt, turn, size.
    /// </summary>
    public class Fit
    {
        public static readonly Fit Identity = new Fit();

        public float Up;
        public float Forward;
        public float Side;
        public float Tilt;
        public float Turn;
        /// <summary>
        /// 1 means unscaled, so Identity leaves size unchanged.
        /// </summary>
        public float Size = 1f;

        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            // Up to three decimals, so Identity prints as "0, 0, 0, 0, 0, 1".
            return string.Join(", ", new[] { Up, Forward, Side, Tilt, Turn, Size }
                .Select(v => v.ToString("0.###", c)).ToArray());
        }

        public static bool TryParse(string s, out Fit fit)
        {
            fit = null;
            var parts = (s ?? "").Split(',');
            // Any count other than exactly six fails, leaving fit null.
            if (parts.Length != 6) return false;
            var values = new float[6];
            for (int i = 0; i < 6; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return false;
            }
            fit = new Fit
            {
                Up = values[0], Forward = values[1], Side = values[2], Tilt = values[3], Turn = values[4],
                Size = values[5] <= 0f ? 1f : values[5]
            };
            return true;
        }
    }
}
