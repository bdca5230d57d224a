/*
 * Reorders the store's point, line and area lists in place by the values of one or more named
 * extras. Create starts an ordered list of sort keys from its argument, and Parse either appends
 * another key or changes the most recently added one: its compare type, its direction or where
 * missing values go. Parse can also limit the sort to a single kind. Exec hands compareMore to
 * each selected list's Sort. compareMore tries the keys in order and returns the first non-zero
 * result, so later keys only break ties left by earlier ones.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
    class mpw_sort : mpw_function
    {
        public static readonly string COMCHAR = "";
        public static readonly string COMNAME = "sort objects";
        public static readonly string COMSTRING = "-sort";

        /// <summary>
        /// Chooses how two present extra values are compared: as text, as hexadecimal or decimal
        /// 64-bit integers, or as invariant-culture doubles.
        /// </summary>
        private enum comparetype { as_string, as_hex, as_dec, as_float };
        /// <summary>
        /// One sort key: the extra to read, how to compare its values, whether to reverse the order
        /// and on which side objects lacking the extra are placed.
        /// </summary>
        private class sortparam
        {
            public string extraname;
            public comparetype ctype;
            public bool desc;
            public bool emptys_to_start;

            public sortparam(string en, comparetype ct, bool d, bool ets)
            {
                this.extraname = en;
                this.ctype = ct;
                this.desc = d;
                this.emptys_to_start = ets;
            }
        };
        /// <summary>
        /// Keys in priority order. Create always adds the first node, and Parse's modifier switches
        /// edit Last.Value, so Parse depends on Create having run first.
        /// </summary>
        private LinkedList<sortparam> sortparams;
        /// <summary>
        /// ALL_INT sorts all three kinds; POI_INT, POLYLINE_INT and POLYGON_INT restrict the sort to
        /// points, lines or areas respectively.
        /// </summary>
        private int kind = MpwObject.ALL_INT;

        public mpw_sort(bool add)
            : base(add)
        {
        }
        public mpw_sort()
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
        /// <summary>
        /// The new instance gets one key made from the argument: string compare, ascending, with
        /// missing extras going to the end. A missing argument throws.
        /// </summary>
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            if (arg == null) throw new Exception(COMNAME + ": requires an extra name argument");
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            mpw_sort f = new mpw_sort();
            f.sortparams = new LinkedList<sortparam>();
            f.sortparams.AddLast(new sortparam(arg, comparetype.as_string, false, false));
            return f;
        }
        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            // Read again on every call, so a modifier edits whichever key was added last. For
            // example, "-sort NAME -desc -additional_sort TYPE -as_dec" gives NAME descending as
            // text, then TYPE ascending as decimal.
            LinkedListNode<sortparam> last = sortparams.Last;
            switch (sw)
            {
                case "-additional_sort":
                    if (arg == null) throw new Exception(COMNAME + ": -additional_extra requires an extraname argument");
                    sortparams.AddLast(new sortparam(arg, comparetype.as_string, false, false));
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-as_string":
                    last.Value.ctype = comparetype.as_string;
                    parsed = PARSE_OK;
                    break;
                case "-as_hex":
                    last.Value.ctype = comparetype.as_hex;
                    parsed = PARSE_OK;
                    break;
                case "-as_dec":
                    last.Value.ctype = comparetype.as_dec;
                    parsed = PARSE_OK;
                    break;
                case "-as_float":
                    last.Value.ctype = comparetype.as_float;
                    parsed = PARSE_OK;
                    break;
                case "-desc":
                    last.Value.desc = true;
                    parsed = PARSE_OK;
                    break;
                case "-emptys":
                        // Only the exact words to_start and to_end are accepted; anything else,
                        // including no argument, throws.
                        if (arg == null || (!arg.Equals("to_start") && !arg.Equals("to_end"))) throw new Exception(COMNAME + ": -emptys reqiures 'to_start' or 'to_end' parameter");
                        last.Value.emptys_to_start = arg.Equals("to_start");
                        parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                // The single ALL_INT default is replaced by one kind, so a repeated -kind keeps
                // only the last kind given.
                case "-kind":
                    if (arg == null) throw new Exception(COMNAME + ": -kind requires an argument");
                    switch (arg)
                    {
                        case "POI": kind = MpwObject.POI_INT; break;
                        case "POLYLINE": kind = MpwObject.POLYLINE_INT; break;
                        case "POLYGON": kind = MpwObject.POLYGON_INT; break;
                        default: throw new Exception(COMNAME + ": -kind requires one of them: POI, POLYLINE, POLYGON");
                    }
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                
                
            }
            // Unknown switches fall through and return PARSE_NOPE.
            return parsed;
        }
        /// <summary>
        /// Descending order negates the whole result, including the placement of missing extras.
        /// For example, a missing value under to_start gives -1 in comp, which becomes 1 here, so
        /// with -desc such objects end up last.
        /// </summary>
        private int compare(MpwObject o1, MpwObject o2, sortparam sp)
        {
            if (!sp.desc) return comp(o1, o2, sp);
            else return comp(o1, o2, sp) * (-1);
        }
        private int comp(MpwObject o1, MpwObject o2, sortparam sp) {
            string en = sp.extraname;
            bool emptys_to_start = sp.emptys_to_start;
            comparetype ctype = sp.ctype;
            int ret = 0;
            string o1st = o1.GetExtra(en);
            string o2st = o2.GetExtra(en);
            long dec1, dec2;
            Double double1, double2;

            // Two objects that both lack the extra compare equal. If only one lacks it, that
            // object goes first under to_start and last otherwise, before any value is parsed.
            if ((o1st == null) && (o2st == null)) return 0;
            if (o1st == null) return emptys_to_start ? -1 : 1;
            if (o2st == null) return emptys_to_start ? 1 : -1;

            switch (ctype)
            {
                case comparetype.as_string:
                    // string.CompareTo compares by the current culture, not by ordinal value.
                    ret = o1st.CompareTo(o2st);
                    break;
                case comparetype.as_dec:
                    // A present but unparsable value is mapped to the same extreme as missing
                    // values, so it groups with them. For example, under to_end, "abc" becomes
                    // Int64.MaxValue and sorts after "5".
                    if (!Int64.TryParse(o1st, out dec1))
                        dec1 = emptys_to_start ? Int64.MinValue : Int64.MaxValue;
                    if (!Int64.TryParse(o2st, out dec2))
                        dec2 = emptys_to_start ? Int64.MinValue : Int64.MaxValue;

                    // A three-way test is used instead of subtraction, which would overflow with
                    // the MinValue and MaxValue placeholders.
                    ret = (dec1 < dec2) ? -1 : ((dec1 == dec2) ? 0 : 1);
                    break;
                case comparetype.as_hex:
                    // The 0x prefix is stripped because AllowHexSpecifier accepts bare hex digits
                    // only. For example, "0x1F" becomes "1F", which parses as 31.
                    if (o1st.StartsWith("0x") || o1st.StartsWith("0X"))
                        o1st = o1st.Substring(2);
                    if (o2st.StartsWith("0x") || o2st.StartsWith("0X"))
                        o2st = o2st.Substring(2);
                    if (!Int64.TryParse(o1st, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out dec1))
                        dec1 = emptys_to_start ? Int64.MinValue : Int64.MaxValue;
                    if (!Int64.TryParse(o2st, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out dec2))
                        dec2 = emptys_to_start ? Int64.MinValue : Int64.MaxValue;

                    ret = (dec1 < dec2) ? -1 : ((dec1 == dec2) ? 0 : 1);
                    break;
                case comparetype.as_float:
                    // Invariant culture means "1.5" parses while "1,5" fails and falls back to the
                    // placeholder for its side.
                    if (!double.TryParse(o1st, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double1))
                        double1 = emptys_to_start ? double.MinValue : double.MaxValue;
                    if (!double.TryParse(o2st, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double2))
                        double2 = emptys_to_start ? double.MinValue : double.MaxValue;

                    ret = double1.CompareTo(double2);
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Returns the result of the first key that tells the two objects apart, or 0 if all keys
        /// tie. An empty key list would also give 0.
        /// </summary>
        private int compareMore(MpwObject o1, MpwObject o2)
        {
            int ret = 0;
            foreach (sortparam sp in sortparams)
            {
                ret = compare(o1, o2, sp);
                if (ret != 0) return ret;
            }
            return ret;
        }
        /// <summary>
        /// Only the lists chosen by kind are sorted. Progress goes to mpw_msgs, and the method
        /// always returns 0.
        /// </summary>
        public override int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg(COMNAME + ": sorting objects... ");
            if (kind == MpwObject.ALL_INT || kind == MpwObject.POI_INT) s.pois.Sort(compareMore);
            if (kind == MpwObject.ALL_INT || kind == MpwObject.POLYLINE_INT) s.polylines.Sort(compareMore);
            if (kind == MpwObject.ALL_INT || kind == MpwObject.POLYGON_INT) s.polygons.Sort(compareMore);
            mpw_msgs.msg("done.\n");
            return 0;
        
        }
    }
}
