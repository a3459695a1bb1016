using UnityEngine;

namespace Vittles
{
    /// <summary>Four small numbers (0..63 each) packed into one float, and a piecewise-linear lookup.</summary>
    internal static class Pack
    {
        internal static float Encode(int q, int a, int b, int c)
        {
            // Six bits each, 24 bits in all, which a float holds exactly; Encode(1, 2, 0, 0) gives
            // 1 + 2·64 = 129.
            return Mathf.Clamp(q, 0, 63) | Mathf.Clamp(a, 0, 63) << 6 | Mathf.Clamp(b, 0, 63) << 12 | Mathf.Clamp(c, 0, 63) << 18;
        }

        internal static void Decode(float v, out int q, out int a, out int b, out int c)
        {
            // Rounding absorbs float drift, and the clamp keeps the value to 24 bits.
            int packed = Mathf.Clamp(Mathf.RoundToInt(v), 0, 16777215);
            q = packed & 63;
            a = packed >> 6 & 63;
            b = packed >> 12 & 63;
            c = packed >> 18 & 63;
        }

        // Points sorted by x; below the first or past the last the end value holds.
        internal static float Interp(Vector2[] pts, float x)
        {
            if (x <= pts[0].x) return pts[0].y;
            for (int i = 1; i < pts.Length; i++)
            {
                if (x <= pts[i].x)
                {
                    // Max avoids dividing by zero when two points share an x.
                    float t = (x - pts[i - 1].x) / Mathf.Max(1e-06f, pts[i].x - pts[i - 1].x);
                    return Mathf.Lerp(pts[i - 1].y, pts[i].y, t);
                }
            }
            return pts[pts.Length - 1].y;
        }
    }
}
