/*
 * Builds one extra from the delimiter-separated parts of several source extras, joining the parts
 * position by position. Create takes the target name and at least two source names from a
 * comma-separated argument. For every point, line and area, Exec splits each source value at
 * orig_delim and joins the n-th parts of all sources with new_delim. Groups are separated by
 * group_delim, and the text is written to the target extra. For example, sources "a/b" and "1/2"
 * with the default delimiters give "a-1,b-2".
 */
using System;
using System.Linq;
using System.Text;

namespace mp.wiz
{
    class mpw_str_concat : mpw_function
    {
        private const string COMCHAR = "-+";
        private const string COMSTRING = "-concat_string_parts";
        private const string COMNAME = "concat string-parts";

        string targetextra;
        string[] extras;
        bool set_blank;
        bool ignore_delimiter;
        /// <summary>
        /// The defaults can be replaced together by -delimiters, whose three characters are, in
        /// order, the split, join and group delimiters.
        /// </summary>
        char orig_delim = '/';
        char new_delim = '-';
        char group_delim = ',';

        public mpw_str_concat(bool add)
            : base(add)
        {
        }
        public mpw_str_concat()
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

            mpw_str_concat f = new mpw_str_concat();
            string[] args = null;
            if (arg != null)
                args = arg.Split(',');
            // At least three names are required: the first is the target and the rest become
            // extras.
            if (args == null || args.Length < 3)
                throw new Exception("concat string-partsrequires at least 3 extra name as parameter, separated by commas");

            f.targetextra = args[0];
            f.extras = new string[args.Length - 1];
            Array.Copy(args, 1, f.extras, 0, args.Length - 1);

            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return f;
        }


        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                case "-D":
                case "-delimiters":
                    if (arg == null || arg.Length != 3) throw new Exception("concat string-parts: D modifier of concat requires exactly three characters as parameter");
                    orig_delim = arg[0];
                    new_delim = arg[1];
                    group_delim = arg[2];
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-B":
                case "-set_blank":
                    set_blank = true;
                    parsed = PARSE_OK;
                    break;
                case "-i":
                case "-ignore_delimiter":
                    ignore_delimiter = true;
        			parsed = PARSE_OK;
        			break;
            }
            return parsed;
        }
        /// <summary>
        /// Returns the length of the part that starts at pos and runs up to, but not including, the
        /// next delim or the end of the string. It returns 0 when pos is at or past the end, or
        /// when delim sits right at pos.
        /// </summary>
        private int finddelimiter(string extras, int pos, char delim)
        {
            int i = 0;
            if (extras.Length <= pos) return 0;
            while (extras.Length > pos + i && extras[pos + i] != delim)
                i++;
            return i;
        }
        public override int Exec(mpw_store s, run_result rr)
        {
            sbyte k;
            int i, j;
            // Scratch arrays, one slot per source extra, reused for every object.
            string[] splitted = new string[extras.Length];
            int[] parsed = new int[extras.Length];
            int[] dlen = new int[extras.Length];

            mpw_msgs.msg("concat string-parts: concating extra parameters... ");
            // Doubling k visits the kinds between POI_INT and POLYGON_INT, which relies on those
            // constants being successive powers of two.
            for (k = MpwObject.POI_INT; k <= MpwObject.POLYGON_INT; k *= 2)
            {
                for (i = 0; i < s.mpw_object_get_kind_number(k); i++)
                {
                    bool once = true;
                    MpwObject ob = s.mpw_object_get_object(k, i);
                    StringBuilder target = new StringBuilder();

                    for (j = 0; j < extras.Length; j++)
                    {
                        string val = ob.GetExtra(extras[j]);
                        splitted[j] = (val == null ? "" : val);
                        parsed[j] = 0;
                    }
                    // Each round consumes one part from every source. It stops once all sources
                    // are used up, so the longest source sets the number of groups.
                    while (true)
                    {
                        bool nos = true;
                        for (j = 0; j < extras.Length; j++)
                        {
                            if (splitted[j].Length > parsed[j])
                            {
                                nos = false;
                                break;
                            }
                        }
                        if (nos) break;

                        if (!once)
                        {
                            target.Append(group_delim);
                        }
                        once = false;

                        for (j = 0; j < extras.Length; j++)
                        {
                            dlen[j] = finddelimiter(splitted[j], parsed[j], orig_delim);
                        }
                        for (j = 0; j < extras.Length; j++)
                        {
                            if (j > 0)
                            {
                                // A source that has run out still gets a join delimiter unless
                                // -ignore_delimiter is set. For example, "a/b" with "1" gives
                                // "a-1,b-" by default and "a-1,b" with the switch.
                                if ((!ignore_delimiter) || (dlen[j] > 0))
                                {
                                    target.Append(new_delim);
                                }
                            }

                            if (dlen[j] > 0) target.Append(splitted[j], parsed[j], dlen[j]);
                            parsed[j] += dlen[j];
                            // Skips the delimiter itself. At the end of the string parsed stays
                            // equal to Length, so a trailing delimiter adds no empty group.
                            if (splitted[j].Length > parsed[j])
                                parsed[j] += 1;
                        }
                    }
                    // An empty result leaves the target untouched unless -set_blank is given, in
                    // which case an empty string is written.
                    if (set_blank || target.Length > 0)
                    {
                        ob.SetExtra(targetextra, target.ToString());
                    }
                }
            }
            return 0;
        }
    }

}
