/*
 * Replaces a literal substring in the values of every extra whose name matches a regex, for all
 * objects of the real kinds. Create takes the text to find, and the switches set the replacement,
 * the name pattern and whether every occurrence is replaced. Exec gathers an object's changed
 * values first and writes them back only after walking its extras, so the extras are not modified
 * while they are being enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace mp.wiz
{
    class mpw_str_replace : mpw_function
    {
        private const string COMCHAR = "-y";
        private const string COMSTRING = "-yank_off_string_and_replace";
        private const string COMNAME = "yank off string and replace";

        string find;
        /// <summary>
        /// The replacement defaults to the empty string, so without -to_be_replaced the found text
        /// is simply removed.
        /// </summary>
        string replace = "";
        bool all = false;
        /// <summary>
        /// Matched with Regex.IsMatch, unanchored, so this default accepts every extra name, and a
        /// plain name also matches longer names that contain it.
        /// </summary>
        string extraname = ".*";

        public mpw_str_replace(bool add)
            : base(add)
        {
        }
        public mpw_str_replace()
            : base()
        {
        }
        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMCHAR)) return true;
            if (s.Equals(COMSTRING)) return true;
            return false;
        }
        public override bool IsLevelDependant()
        {
            return false;
        }
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            mpw_str_replace f = new mpw_str_replace();
            if (arg == null) throw new Exception("yank off string and replace: requires an argument: the string to be found");
            f.find = arg;
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return f;
        }
        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                case "-R":
                case "-to_be_replaced":
                    if (arg == null) throw new Exception("yank off string and replace: requires an argument: the string to be replaced");
                    replace = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-N":
                case "-name_of_extra":
                    if (arg == null) throw new Exception("yank off string and replace: requires an argument: the extra name of string to be searched for");
                    extraname = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-A":
                case "-all":
                    all = true;
                    parsed = PARSE_OK;
                    break;
            }
            return parsed;
        }
        /// <summary>
        /// Returns 1 if the value contains find and 0 otherwise, so each extra counts once however
        /// many occurrences it has. The new value is put in s. For example, "a-b-c" with find "-"
        /// and the default replacement gives "ab-c", or "abc" with -all.
        /// </summary>
        private int str_replace_extra(string value, out string s)
        {
            int matches = value.Contains(find) ? 1 : 0;
            s = null;
            if (all)
            {
                // Replace and the Contains test above both compare ordinally. s is assigned even
                // when nothing matched, but the caller ignores it when 0 is returned.
                s = value.Replace(find, replace);
            }
            else
            {
                int fi = value.IndexOf(find, StringComparison.Ordinal);
                if (fi != -1)
                {
                    matches = 1;
                    s = value.Substring(0, fi) + replace + value.Substring(fi + find.Length);
                }
                else
                {
                    matches = 0;
                }
            }
            return matches;
        }
        public override int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg("yank off string and replace: replacing string extra... ");
            int matches = 0;
            foreach (sbyte kind in MpwObject.REAL_KINDS)
            {
                int num = s.mpw_object_get_kind_number(kind);
                for (int i = 0; i < num; i++)
                {
                    MpwObject o = s.mpw_object_get_object(kind, i);
                    List<KeyValuePair<string, string>> dirty_extras = new List<KeyValuePair<string, string>>();
                    foreach (KeyValuePair<string, string> s2 in o)
                    {
                        if (Regex.IsMatch(s2.Key, extraname))
                        {
                            int matched = 0;
                            string result = null;
                            matched = str_replace_extra(s2.Value, out result);
                            // Extras whose value does not contain the search text are not
                            // rewritten.
                            if (matched > 0)
                            {
                                dirty_extras.Add(new KeyValuePair<string, string>(s2.Key, result));
                                matches += matched;
                            }
                        }
                    }
                    foreach (KeyValuePair<string, string> s2 in dirty_extras)
                    {
                        o.SetExtra(s2.Key, s2.Value);
                    }
                }
            }
            // The reported count is the number of extras changed, not the number of occurrences
            // replaced.
            mpw_msgs.msg("done, # of replaced strings: " + matches + "\n");
            return 0;
        }
    }
}
