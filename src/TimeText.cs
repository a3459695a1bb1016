using UnityEngine;

namespace Vittles
{
    // A span of hours in words: under an hour, whole hours under a day,
    // days and hours under three days, and whole days past that.
    internal static class TimeText
    {
        internal static string Span(float hours)
        {
            if (hours < 1f) return "under an hour";
            var h = Mathf.RoundToInt(hours);
            if (h < 24) return h + (h == 1 ? " hour" : " hours");
            var d = h / 24;
            var r = h % 24;
            var days = d + (d == 1 ? " day" : " days");
            // From three days on, the whole span is rounded to days, so 90 hours gives 4 days, not
            // 3.
            if (d >= 3 || r == 0) return d < 3 ? days : Mathf.RoundToInt(hours / 24f) + " days";
            return days + " " + r + (r == 1 ? " hour" : " hours");
        }
    }
}
