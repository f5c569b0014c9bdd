using System;
using System.Collections.Generic;
using System.Globalization;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// One parsed body row of the shipped shader table.
    /// </summary>
    internal sealed class ShippedRow
    {
        internal string Shader { get; private set; }
        internal string Source { get; private set; }
        internal int Queue { get; private set; }

        internal string[] Keywords { get; private set; }
        internal Dictionary<string, float> Blend { get; private set; }

        // The AssetBundle the row was measured from (source=bundle:<file>), or null.
        internal string SourceBundle { get; private set; }

        /// <summary>
        /// Parses one data row. Returns null if ANY field is unusable.
        /// </summary>
        internal static ShippedRow Parse(string[] cols)
        {
            // Columns used: 1 shader, 2 source, 3 queue, 4 keywords, 5 blend; column 0 is not
            // read. Empty shader or source rejects the row.
            if (cols.Length < 6 || cols[1].Length == 0 || cols[2].Length == 0) return null;

            if (!int.TryParse(cols[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int queue))
                return null;

            // "-" stands for no keywords; runs of spaces yield no empty entries.
            string[] keywords = cols[4] == "-"
                ? Array.Empty<string>()
                : cols[4].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Sorted so keyword sets from different rows compare position by position.
            Array.Sort(keywords, StringComparer.Ordinal);

            // Reject ANY malformed entry rather than skipping it: a row with a bad value must
            // contribute nothing, including none of its well-formed ones.
            var blend = new Dictionary<string, float>(StringComparer.Ordinal);
            if (cols[5] != "-")
            {
                foreach (string kv in cols[5].Split(';'))
                {
                    int eq = kv.IndexOf('=');
                    // An entry with no '=' or an empty key rejects the row; this includes the
                    // empty entry a trailing ';' produces.
                    if (eq <= 0) return null;
                    if (!float.TryParse(kv.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        return null;
                    // A duplicated key keeps its last value.
                    blend[kv.Substring(0, eq)] = v;
                }
            }

            // Only a "bundle:" source names the bundle the row was measured from.
            string bundle = cols[2].StartsWith("bundle:", StringComparison.Ordinal)
                ? cols[2].Substring("bundle:".Length)
                : null;

            return new ShippedRow { Shader = cols[1], Source = cols[2], SourceBundle = bundle, Queue = queue, Keywords = keywords, Blend = blend };
        }
    }
}
