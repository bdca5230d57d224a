/*
 * Static helpers for reading and formatting numbers and key/value text. They include a
 * hand-written decimal parser over part of a string, prefix matching and key/value splitting,
 * fixed-point formatting, and TryParse wrappers that zero their output first. Several of them keep
 * '.' as the decimal separator whatever the current culture.
 */
using System.Globalization;

namespace mp.wiz
{
    class ParseHelper
    {
        public static bool WriteTrailingZeros = false;

        static int[] POW10 = {
            1,
            10,
            100,
            1000,
            10000,
            100000,
            1000000
        };

        static System.Text.StringBuilder sb = new System.Text.StringBuilder(12);

        /// <summary>
        /// Set up with '.' as the decimal separator, so test_double and test_hex read input the
        /// same way under any current culture.
        /// </summary>
        static NumberFormatInfo nfi;

        static ParseHelper()
        {
            nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
        }

        /// <summary>
        /// Compare-function. Returns whether string str starts with
        /// a certain prefix pref.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="pref"></param>
        /// <returns></returns>
        public static bool StartsWith(string str, string pref)
        {
            // Compares char by char. An empty prefix matches any string, and a string shorter than
            // the prefix never matches.
            int n = pref.Length;
            if (n == 0)
            {
                return true;
            }
            if (str.Length < n)
            {
                return false;
            }
            for (int i = 0; i < n; ++i)
            {
                if (str[i] != pref[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits at the first '=' only: "a=b=c" gives {"a", "b=c"}, "a=" gives {"a", ""}, and text
        /// without '=' gives a single element.
        /// </summary>
        public static string[] SplitKeyValue(string str)
        {
            int n0 = 0;
            int l = str.Length;
            for (; n0 < l && str[n0] != '='; ++n0) { }
            if (n0 == l)
            {
                return new[] { str };
            }
            return new[] { str.Substring(0, n0), str.Substring(n0 + 1) };
        }

        /// <summary>
        /// Try parsing a string in the form [-+](0-9)+(.(0-9)+)? where (0-9) stands for
        /// the decimal chars 0 to 9 to a double.
        /// </summary>
        /// <param name="inp">the string to parse</param>
        /// <param name="pos1">the first position to take into account from inp</param>
        /// <param name="len">the amount of chars to take into account</param>
        /// <param name="outp">the output double. undefined when returning false</param>
        /// <returns>returns true if the string was sucessfully parsed and completely, false else.</returns>
        public static bool TryParse(string inp, int pos1, int len, ref double outp)
        {
            if (len < 1)
            {
                return false;
            }
            // Only the window from pos1 to pos2 is read. Spaces at both ends are skipped, then an
            // optional sign, the integer digits up to a '.', and the fraction digits.
            int pos2 = pos1 + len - 1;
            double whole = 0.0;
            double fraction = 0.0;
            bool isneg = false;
            bool digit = false;
            // skip leading spaces
            for (; pos1 <= pos2 && inp[pos1] == ' '; ++pos1) { }
            // skip trailing spaces
            for (; pos2 > pos1 && inp[pos2] == ' '; --pos2) { }
            if (pos1 > pos2)
            {
                return false;
            }
            if (inp[pos1] == '-')
            {
                isneg = true;
                ++pos1;
            }
            else if (inp[pos1] == '+')
            {
                ++pos1;
            }
            for (; pos1 <= pos2; ++pos1)
            {
                char c = inp[pos1];
                if (c >= '0' && c <= '9')
                {
                    whole = whole * 10 + (c - 48);
                    digit = true;
                }
                else if (c == '.')
                {
                    break;
                }
                else
                {
                    return false;
                }
            }
            // The fraction is read right to left back to the '.', dividing by ten at each step.
            // For "3.25" this gives (0+5)/10 = 0.5, then (0.5+2)/10 = 0.25, so the result is 3.25.
            if (pos1 <= pos2)
            {
                for (; pos2 > pos1; --pos2)
                {
                    char c = inp[pos2];
                    if (c >= '0' && c <= '9')
                    {
                        fraction = (fraction + (c - 48)) / 10.0;
                        digit = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            outp = (whole + fraction) * (isneg ? -1 : 1);
            // Success needs at least one digit: "-" or "." alone fail, while ".5" and "5."
            // succeed.
            return digit;
        }

        public static string DoubleToString(double val, int precision)
        {
            // The precision is appended as a single character, so it must lie between 0 and 9. A
            // precision of 2 yields "F2", and 3.14159 becomes "3.14".
            string format = "F" + (char)(precision + 48);
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static bool test_double(string s, out double d)
        {
            d = 0.0;
            // NumberStyles.Any also accepts exponents, ',' as a thousands separator and currency
            // symbols, so "1,234.5" parses as 1234.5.
            return double.TryParse(s, NumberStyles.Any, nfi, out d);
        }

        public static bool test_long(string s, out long l)
        {
            l = 0L;
            return long.TryParse(s, out l);
        }

        public static bool test_ulong(string s, out ulong l)
        {
            l = 0ul;
            return ulong.TryParse(s, out l);
        }

        public static bool test_int(string s, out int l)
        {
            l = 0;
            return int.TryParse(s, out l);
        }

        public static bool test_uint(string s, out uint l)
        {
            l = 0;
            return uint.TryParse(s, out l);
        }

        public static bool test_hex(string s, out long l)
        {
            l = 0L;
            // HexNumber takes bare hex digits with no "0x" prefix. "FF" gives 255, and sixteen F
            // digits give -1 because the bits fill the signed long.
            return long.TryParse(s, NumberStyles.HexNumber, nfi, out l);
        }
    }
}
