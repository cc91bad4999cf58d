/*
 * Converts a size written as a number plus a TB, GB, MB or KB unit into bytes, using powers of
 * 1024.
 */
using System;
using System.Text.RegularExpressions;

namespace Quest.Reactive.Utils
{
    public static class Utils
    {
        public static long ConvertReadableSizeToBytes(string size)
        {
            if (string.IsNullOrEmpty(size))
            {
                throw new ArgumentException("size cannot be null or empty.");
            }
            try
            {
                Regex re = new Regex(@"(\d+)\s*([T|G|M|K]B)", RegexOptions.IgnoreCase);
                // Input is uppercased, so "8116552 kB" matches as KB and gives 8116552 × 1024,
                // while "16 GB" gives 16 × 1024³ = 17179869184. With no match the number group is
                // empty and long.Parse throws, which the catch wraps in ArgumentException.
                Match m = re.Match(size.Trim().ToUpper());
                string number = m.Groups[1].Value;
                string unit = m.Groups[2].Value;
                long value = long.Parse(number);
                long realValue = 0;
                if (unit == "TB")
                {
                    realValue = value * 1024L * 1024L * 1024L * 1024L;
                }
                else if (unit == "GB")
                {
                    realValue = value * 1024L * 1024L * 1024L;
                }
                else if (unit == "MB")
                {
                    realValue = value * 1024L * 1024L;
                }
                else if (unit == "KB")
                {
                    realValue = value * 1024L;
                }
                return realValue;
            }
            catch (Exception e)
            {
                throw new ArgumentException("size format is invalid, should be one of TB, GB, MB or KB", e);
            }
        }
    }
}
