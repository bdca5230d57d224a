/*
 * Writes a tab-separated extra report to a file, overwriting any existing one and writing UTF-8
 * with a byte-order mark. Without -extras, it counts over all objects of every real kind how many
 * objects carry each extra name, optionally split by kind code. With -extras, it collects the
 * extra names that match the regex, groups objects by their combination of values for those names
 * (and kind), and writes a header and one row per group with its object count. With -nodes it adds
 * the sum, minimum, maximum, mean and population standard deviation of vertex counts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace mp.wiz
{
    class mpw_statistics : mpw_function
    {
        const string COMSTRING = "-statistics";
        const string COMNAME = "statistics";

        string filename;
        string extraregex;
        bool dokind = false;
        bool mathstat = false;

        /// <summary>
        /// Accumulator for one value combination. values follows the order of extrastoprint, n
        /// counts objects, num_vertices holds one entry per object, and the remaining fields are
        /// filled only under -nodes.
        /// </summary>
        private class statrec
        {
            public List<string> values;
            public int n;
            public LinkedList<int> num_vertices;
            public int count;
            public int min;
            public int max;
            public double avg;
            public double dev;

            public statrec()
            {
                this.values = new List<string>();
                n = 0;
                num_vertices = new LinkedList<int>();
                count = 0;
                min = 0;
                max = 0;
                avg = 0.0d;
                dev = 0.0d;
            }
        }

        public mpw_statistics()
            : base()
        {
        }
        public mpw_statistics(bool add)
            : base(add)
        {
        }
        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMSTRING)) return true;
            return false;
        }
        public override bool IsLevelDependant()
        {
            return false;
        }
        /// <summary>
        /// The argument is the output path and must be non-empty. The file itself is only opened in
        /// Exec.
        /// </summary>
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            mpw_statistics f = new mpw_statistics();
            if (arg == null || arg.Length == 0)
                throw new Exception("statistics: requires a file name argument");
            f.filename = arg;
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return f;
        }
        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                // -nodes only affects the regex branch; -kind affects both branches.
                case "-nodes": mathstat = true; parsed = PARSE_OK; break;
                case "-kind": parsed = PARSE_OK; dokind = true; break;
                case "-extras":
                    if (arg == null || arg.Length == 0) throw new Exception("statistics: requires a regex to match extra names");
                    extraregex = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
            }
            return parsed;
        }
        public override int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg("statistics: creating  extra statistics...");
            StreamWriter file = new StreamWriter(new FileStream(this.filename, FileMode.Create), Encoding.UTF8);


            if (extraregex == null)
            {
                Dictionary<string, int> stats = new Dictionary<string, int>();
                foreach (sbyte kind in MpwObject.REAL_KINDS)
                {
                    int num = s.mpw_object_get_kind_number(kind);
                    for (int i = 0; i < num; i++)
                    {
                        MpwObject o = s.mpw_object_get_object(kind, i);
                        foreach (KeyValuePair<string, string> s2 in o)
                        {
                            int oldval;
                            string statname = s2.Key;
                            if (dokind)
                            {
                                statname = o.code + "=" + statname;
                            }

                            // Increments the count by removing the entry and adding it again.
                            // Output order is the dictionary's enumeration order, not a sorted
                            // one.
                            if (stats.TryGetValue(statname, out oldval))
                            {
                                stats.Remove(statname);
                                stats.Add(statname, oldval + 1);
                            }
                            else
                            {
                                stats.Add(statname, 1);
                            }

                        }
                    }
                }

                foreach (KeyValuePair<string, int> s2 in stats)
                {
                    string statname = s2.Key;
                    if (dokind)
                    {
                        string kn = MpwObject.kindname(MpwObject.getKind(statname.Substring(0, 1)));
                        statname = statname.Substring(2);
                        file.Write(kn);
                        file.Write("\t");
                    }
                    file.WriteLine(statname + "\t" + s2.Value);
                }
            }
            else
            {
                // with extraregex
                HashSet<string> extrastoprint = new HashSet<string>();

                // First pass: collects every extra name in which the regex matches anywhere, since
                // IsMatch is unanchored. For example, the pattern "ab" also selects "xaby". The
                // set is not changed later, so the key, the values and the header all follow one
                // enumeration order.
                foreach (sbyte kind in MpwObject.REAL_KINDS)
                {
                    int num = s.mpw_object_get_kind_number(kind);
                    for (int i = 0; i < num; i++)
                    {
                        MpwObject o = s.mpw_object_get_object(kind, i);
                        foreach (KeyValuePair<string, string> s2 in o)
                        {
                            if (Regex.IsMatch(s2.Key, extraregex))
                            {
                                extrastoprint.Add(s2.Key);
                            }
                        }
                    }
                }
                Dictionary<string, statrec> stats = new Dictionary<string, statrec>();
                foreach (sbyte kind in MpwObject.REAL_KINDS)
                {
                    int num = s.mpw_object_get_kind_number(kind);
                    for (int i = 0; i < num; i++)
                    {
                        MpwObject o = s.mpw_object_get_object(kind, i);
                        // The group key joins the kind code and each selected value, each followed
                        // by a control-character separator. A missing extra adds an empty segment,
                        // so a missing value and an empty value fall into the same group.
                        string statname = "";
                        if (dokind)
                        {
                            statname = o.code + "\x8";
                        }
                        foreach (string s2 in extrastoprint)
                        {
                            string value = null;
                            if ((value = o.GetExtra(s2)) != null)
                            {
                                statname += value + "\x8";
                            }
                            else
                            {
                                statname += "\x8";
                            }
                        }
                        statrec rec;

                        // A group's values are taken from the first object that creates it, with
                        // missing extras stored as empty strings.
                        if (!stats.TryGetValue(statname, out rec))
                        {
                            rec = new statrec();
                            stats.Add(statname, rec);
                            foreach (string s2 in extrastoprint)
                            {
                                string value = null;
                                if ((value = o.GetExtra(s2)) != null)
                                {
                                    rec.values.Add(value);
                                }
                                else
                                {
                                    rec.values.Add("");
                                }
                            }
                        }
                        rec.n++;
                        rec.num_vertices.AddLast(o.num_vertices);
                    }
                }
                // min and max start at the opposite extremes so the first count replaces both.
                // Every group holds at least one count, so the divisions are by one or more. For
                // example, counts 2 and 4 give sum 6, min 2, max 4, mean 3 and deviation 1, since
                // the variance is divided by N.
                if (mathstat)
                {
                    foreach (KeyValuePair<string, statrec> s2 in stats)
                    {
                        statrec sr = s2.Value;
                        sr.min = int.MaxValue;
                        sr.max = int.MinValue;
                        foreach (int ni in sr.num_vertices)
                        {
                            sr.count += ni;
                            sr.min = (sr.min > ni) ? ni : sr.min;
                            sr.max = (sr.max < ni) ? ni : sr.max;
                            sr.avg += ni;
                        }
                        sr.avg = sr.avg / sr.num_vertices.Count;
                        double stddev = 0;
                        foreach (int ni in sr.num_vertices)
                        {
                            double t = ni - sr.avg;
                            stddev += t * t;
                        }
                        stddev = stddev / sr.num_vertices.Count;
                        sr.dev = Math.Sqrt(stddev);
                    }
                }
                // write it:
                {
                    // The header has an optional <kind> column, then the selected extra names
                    // separated by tabs, then <count> and the optional node columns.
                    bool hasnoextra = true;
                    if (dokind)
                    {
                        hasnoextra = false;
                        file.Write("<kind>");
                    }
                    foreach (string s2 in extrastoprint)
                    {
                        if (!hasnoextra)
                        {
                            file.Write("\t");
                        }
                        file.Write(s2);
                        hasnoextra = false;
                    }
                    file.Write("\t<count>");
                    if (mathstat)
                    {
                        file.Write("\t<nodecount>\t<nodemin>\t<nodemax>\t<nodeavg>\t<nodestddev>");
                    }
                    file.Write(Environment.NewLine);
                    foreach (KeyValuePair<string, statrec> s2 in stats)
                    {
                        if (dokind)
                        {
                            // The kind is read from the first character of the group key, which is
                            // the object's code when -kind is set.
                            file.Write(MpwObject.kindname(MpwObject.getKind(s2.Key[0].ToString())) + "\t");
                        }
                        foreach (string s3 in s2.Value.values)
                        {
                            file.Write(s3 + "\t");
                        }
                        file.Write(s2.Value.n);
                        if (mathstat)
                        {
                            file.Write("\t");
                            file.Write(s2.Value.count);
                            file.Write("\t");
                            file.Write(s2.Value.min);
                            file.Write("\t");
                            file.Write(s2.Value.max);
                            file.Write("\t");
                            file.Write(s2.Value.avg);
                            file.Write("\t");
                            file.Write(s2.Value.dev);
                        }
                        file.Write(Environment.NewLine);
                    }
                }
            }

            // Closing flushes the buffered writer. Nothing is closed if an exception happens
            // earlier in Exec.
            file.Close();
            mpw_msgs.msg(" done.\n");
            return 0;
        }
    }

}
