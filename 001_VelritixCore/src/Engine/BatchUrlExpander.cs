/*
 * Turns pasted multi-line text into a capped, deduplicated list of absolute http/https URLs,
 * expanding bracket ranges such as [1-10], [01-50:5] or [a-f] in each line. ExpandInput splits and
 * filters the lines and hands each one to ExpandSingleLine. ExpandSingleLine lazily replaces the
 * first numeric range, or failing that the first letter range, and recurses on each result until
 * no range remains, so several ranges in one line multiply out.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velritix.Core.Engine
{
    public static partial class BatchUrlExpander
    {
        [GeneratedRegex(@"\[(\d+)-(\d+)(?::(\d+))?\]")]
        private static partial Regex NumericRangeRegex();

        [GeneratedRegex(@"\[([a-zA-Z])-([a-zA-Z])\]")]
        private static partial Regex AlphaRangeRegex();

        /// <summary>
        /// Returns at most maxTotal URLs, in the order they are produced. Each line gets the
        /// remaining budget, which is maxTotal minus the URLs kept so far. The check in the inner
        /// loop returns as soon as the cap is reached, which also stops the lazy expansion of the
        /// current line. Null text gives an empty list.
        /// </summary>
        public static List<string> ExpandInput(string rawText, int maxTotal = 2000)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var lines = (rawText ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Splitting on both CR and LF with empty entries removed handles either line
                // ending, and a line whose first non-blank character is # is skipped.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#')) continue;

                var expanded = ExpandSingleLine(trimmed, maxTotal - result.Count);
                foreach (var url in expanded)
                {
                    if (result.Count >= maxTotal) return result;
                    // Yalnızca mutlak http/https adreslerini kabul et
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    {
                        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                        {
                            if (seen.Add(url))
                            {
                                result.Add(url);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A string with no recognised range is yielded unchanged, which ends the recursion. limit
        /// counts values of the bracket expanded at this level, not strings yielded by deeper
        /// levels, so [1-3][1-3] with limit 5 still yields 9 strings; the count in ExpandInput caps
        /// the total.
        /// </summary>
        private static IEnumerable<string> ExpandSingleLine(string pattern, int limit)
        {
            if (limit <= 0) yield break;

            // 1. Numeric patterns: [1-100] or [01-50] or [1-100:2]
            var numMatch = NumericRangeRegex().Match(pattern);
            if (numMatch.Success)
            {
                var startStr = numMatch.Groups[1].Value;
                var endStr = numMatch.Groups[2].Value;
                var stepStr = numMatch.Groups[3].Value;

                // If either bound overflows int, parsing fails and the line falls through to the
                // letter-range check and then to being returned as is.
                if (int.TryParse(startStr, out int start) &&
                    int.TryParse(endStr, out int end))
                {
                    // A missing or zero step becomes 1, so [1-10:3] gives 1, 4, 7, 10.
                    int step = int.TryParse(stepStr, out var s) && s > 0 ? s : 1;
                    // Zero padding comes from the start bound only: [01-12] gives 01 to 12, and
                    // [001-100:50] gives 001 and 051. [1-12] gives 1 to 12 unpadded.
                    int padWidth = startStr.StartsWith('0') ? startStr.Length : 0;

                    int count = 0;
                    if (start <= end)
                    {
                        for (int i = start; i <= end; i += step)
                        {
                            var rep = padWidth > 0 ? i.ToString().PadLeft(padWidth, '0') : i.ToString();
                            // Only this match is replaced; later brackets stay in the string for
                            // the recursive call.
                            var next = pattern[..numMatch.Index] + rep + pattern[(numMatch.Index + numMatch.Length)..];
                            foreach (var child in ExpandSingleLine(next, limit - count))
                            {
                                yield return child;
                            }
                            count++;
                            if (count >= limit) break;
                        }
                    }
                    else
                    {
                        // A start above the end counts down by the same step, so [10-1:3] gives
                        // 10, 7, 4, 1.
                        for (int i = start; i >= end; i -= step)
                        {
                            var rep = padWidth > 0 ? i.ToString().PadLeft(padWidth, '0') : i.ToString();
                            var next = pattern[..numMatch.Index] + rep + pattern[(numMatch.Index + numMatch.Length)..];
                            foreach (var child in ExpandSingleLine(next, limit - count))
                            {
                                yield return child;
                            }
                            count++;
                            if (count >= limit) break;
                        }
                    }
                    yield break;
                }
            }

            // 2. Alphabetical patterns: [a-z] or [A-Z]
            var alphaMatch = AlphaRangeRegex().Match(pattern);
            if (alphaMatch.Success)
            {
                char startChar = alphaMatch.Groups[1].Value[0];
                char endChar = alphaMatch.Groups[2].Value[0];

                bool isLower = char.IsLower(startChar);

                // Both letters must share case. A range like [a-Z] is not expanded, and the line
                // passes through unchanged.
                if (isLower == char.IsLower(endChar))
                {
                    int direction = startChar <= endChar ? 1 : -1;
                    int count = 0;
                    char ch = startChar;
                    while (true)
                    {
                        // Sınırlama (Limit) aşılırsa karakter artışını kır
                        if (count >= limit) break;
                        string next = pattern[..alphaMatch.Index] + ch + pattern[(alphaMatch.Index + alphaMatch.Length)..];
                        foreach (var child in ExpandSingleLine(next, limit - count))
                        {
                            yield return child;
                        }
                        count++;

                        // The loop stops after emitting the end letter, so [c-a] walks backwards
                        // and yields c, b, a.
                        if (ch == endChar) break;
                        ch = (char)(ch + direction);
                    }
                    yield break;
                }
            }

            // Hiç parantez grubu yoksa veya tanınmıyorsa, olduğu gibi bırak
            yield return pattern;
        }
    }
}
