/*
 * Parses text such as "1d 4h 30m" into day, hour and minute counts, converts them to a TimeSpan
 * and prints them back in words. Parse accepts only number-and-unit parts separated by whitespace.
 * Repeated units add up, and nothing is normalised until ToTimeSpan.
 */
using System.Text.RegularExpressions;

namespace Bpm.Timing
{
    /// <summary>
    /// A duration written as days, hours and minutes, e.g. "2d", "4h", "1d 4h 30m".
    /// </summary>
    public class TimeDuration
    {
        /// <summary>
        /// Digits, optional whitespace, then one unit letter d, h or m, in either case.
        /// </summary>
        private static readonly Regex Part = new Regex(@"(\d+)\s*([dhm])", RegexOptions.IgnoreCase);

        public int Days { get; set; }

        public int Hours { get; set; }

        public int Minutes { get; set; }

        public TimeSpan ToTimeSpan()
        {
            // TimeSpan carries overflowing parts over, e.g. Hours 30 gives 1 day 6 hours.
            return new TimeSpan(Days, Hours, Minutes, 0);
        }

        public static TimeDuration Parse(string expression)
        {
            // Null is treated as empty text, so it finds no match and throws. The Replace below is
            // never reached with null.
            var matches = Part.Matches(expression ?? string.Empty);
            // Removing every match must leave only whitespace. For example, "2d x" leaves "x" and
            // throws, while "2d 4h" leaves " " and passes.
            if (matches.Count == 0 || Part.Replace(expression, string.Empty).Trim().Length > 0)
            {
                throw new FormatException($"'{expression}' is not a duration such as 2d, 4h or 30m.");
            }
            var duration = new TimeDuration();
            foreach (Match match in matches)
            {
                // A digit run larger than int.MaxValue makes int.Parse throw OverflowException.
                var value = int.Parse(match.Groups[1].Value);
                // IgnoreCase lets "H" through, so the unit letter is lowered before the switch.
                switch (char.ToLowerInvariant(match.Groups[2].Value[0]))
                {
                    case 'd': duration.Days += value; break;
                    case 'h': duration.Hours += value; break;
                    // Only m reaches this branch, because the pattern admits only d, h and m. "1h
                    // 2h" gives Hours 3.
                    default: duration.Minutes += value; break;
                }
            }
            return duration;
        }

        /// <summary>
        /// The duration in words, e.g. "1 day 4 hours".
        /// </summary>
        public override string ToString()
        {
            // Values are printed as stored and not normalised, so "90m" prints "90 minutes".
            var parts = new List<string>();
            if (Days > 0) parts.Add(Days + (Days == 1 ? " day" : " days"));
            if (Hours > 0) parts.Add(Hours + (Hours == 1 ? " hour" : " hours"));
            // A zero duration still prints "0 minutes", because the list would otherwise be empty.
            if (Minutes > 0 || parts.Count == 0) parts.Add(Minutes + (Minutes == 1 ? " minute" : " minutes"));
            return string.Join(" ", parts);
        }
    }
}
