/*
 * Parses a template into literal and parameter entries, then fills it in for one object. Parse
 * scans the template once in two states. Text outside angle brackets is literal. Text inside is a
 * parameter name with an optional "=start,length" slice. A doubled bracket stands for one bracket
 * character. Any malformed template makes Parse return null, so callers must check the result
 * before passing the list to Apply. Apply looks each parameter up on the object and appends its
 * value or the requested slice.
 */
using System.Collections.Generic;
using System.Text;

namespace mp.wiz
{
    class ExtraNameParser
    {

        /// <summary>
        /// type is S_LITERAL or S_PARAMETER, and fstring holds the literal text or the parameter
        /// name. start and length are zero for literals and for parameters without a slice; Apply
        /// then uses such a value whole.
        /// </summary>
        public struct mpw_replace_entry
        {
            public byte type;
            public string fstring;
            public int start;
            public int length;
        }

        const byte S_LITERAL = 0;
        const byte S_PARAMETER = 1;

        /// <summary>
        /// Empty pieces add no entry, so "&lt;&gt;" vanishes, as does the empty literal between
        /// "&lt;a&gt;&lt;b&gt;".
        /// </summary>
        static void add_to_replace_array(string b, byte typ, int start, int length, List<mpw_replace_entry> lines)
        {
            if (b != null && b.Length > 0)
            {
                mpw_replace_entry mre;
                mre.fstring = b;
                mre.type = typ;
                mre.start = start;
                mre.length = length;
                lines.Add(mre);
            }
        }

        public static List<mpw_replace_entry> Parse(string v)
        {
            byte st;
            int i, count;

            List<mpw_replace_entry> lines = new List<mpw_replace_entry>();

            count = 0;
            i = 0;

            st = S_LITERAL;

            StringBuilder sb = new StringBuilder();

            // The loop runs one step past the end so that i == v.Length can flush the last piece;
            // an empty template gives an empty list, not null.
            for (; i <= v.Length; i++)
            {
                if (i != v.Length && v[i] != '<' && v[i] != '>')
                {
                    sb.Append(v[i]);
                    count++;
                    continue;
                }
                else if (i + 1 < v.Length && v[i + 1] == '<' && v[i] == '<')
                {
                    sb.Append('<');
                    count++;
                    i++;
                    continue;
                }
                else if (i + 1 < v.Length && v[i + 1] == '>' && v[i] == '>')
                {
                    sb.Append('>');
                    count++;
                    i++;
                    continue;
                }
                else if (i == v.Length)
                {/* in literal mode, flush */
                    add_to_replace_array(sb.ToString(), st, 0, 0, lines);
                    break;
                }
                else if (st == S_LITERAL)
                {
                    if (v[i] == '<')
                    {/* flush literal */
                        add_to_replace_array(sb.ToString(), st, 0, 0, lines);
                        sb = new StringBuilder();
                        st = S_PARAMETER;
                        continue;
                    }
                    else return null;

                }
                else if (st == S_PARAMETER)
                {
                    int start = 0, length = 0;
                    bool err = true;

                    if (v[i] == '>')
                    {
                        // Only the first '=' splits. "ref=1,3" gives name "ref", start 1, length
                        // 3, while "ref=1" or "ref=1,0" fail the parse. Without '=' the whole text
                        // is the name, with start and length 0.
                        string[] parts =  sb.ToString().Split("=".ToCharArray(),2);
                        if (parts != null && parts.Length == 2)
                        {
                            string[] commaparts = parts[1].Split(',');
                            if (commaparts.Length == 2 &&
                                ParseHelper.test_int(commaparts[0], out start) &&
                                ParseHelper.test_int(commaparts[1], out length)&& start>=0&&length>0)
                            {
                                err = false;
                                // The flush below must store the bare name, not the text together
                                // with its slice.
                                sb = new StringBuilder(parts[0]);
                            }
                            if (err)
                            {
                                return null;
                            }

                        }
                        add_to_replace_array(sb.ToString(), st, start, length, lines);
                        sb = new StringBuilder();
                        st = S_LITERAL;
                        continue;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            if (st == S_PARAMETER)
            {
                return null;
            }

            return lines;
        }

        /// <summary>
        /// sdecimals is the numeric format passed to ToString for the coordinate fallbacks. A
        /// parameter whose value stays null adds nothing, so unknown names drop out of the output
        /// rather than failing it.
        /// </summary>
        public static string Apply(MpwObject o, List<mpw_replace_entry> lines, string sdecimals)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].type == S_LITERAL)
                {
                    sb.Append(lines[i].fstring);
                }
                else /* parameter */
                {
                    /* fetch value from different sources */
                    string sub = o.GetExtra(lines[i].fstring);

                    /* attributes from special objects */
                    if (sub == null)
                    {
                        // These fallbacks run only when GetExtra returns null, so a stored extra
                        // named "°" or "@" wins. A Point gives its position as "y,x" for either
                        // name.
                        if (lines[i].fstring.Equals("°") ||
                            lines[i].fstring.Equals("@"))
                        {/* special point attributes */
                            if (o is Point)
                            {
                                Point p = (Point)o;
                                sub = p.position.y.ToString(sdecimals) + "," + p.position.x.ToString(sdecimals);

                            }
                        }
                        if (lines[i].fstring.Equals("°") ||
                            lines[i].fstring.Equals("@"))
                        {/* special polygon attribute */
                            // Polygons tell the two names apart: "°" uses Centroid and "@" uses
                            // Center, also written y first.
                            if (o is Polynode && o.kind == MpwObject.POLYGON_INT)
                            {
                                Polynode p = (Polynode)o;
                                Vertex v;
                                if (lines[i].fstring.Equals("°"))
                                {
                                    v = p.Centroid();
                                }
                                else
                                {
                                    v = p.Center();
                                }
                                sub = v.y.ToString(sdecimals) + "," + v.x.ToString(sdecimals);
                            }
                        }
                    }

                    /* if fetching was successful in a specific case */
                    if (sub != null)
                    {
                        string substr = sub;
                        int substr_len = sub.Length;

                        /* did they want a substring? */
                        if (lines[i].length > 0)
                        {
                            // With the value "ABCDEFG": start 2, length 3 gives "CDE"; start 5,
                            // length 10 is clipped to "FG"; start 9 gives nothing.
                            if (lines[i].start < substr_len)
                            {
                                substr = substr.Substring(lines[i].start);
                                substr_len = substr.Length;
                                substr_len = System.Math.Min(lines[i].length, substr_len);
                            }
                            else
                            {
                                substr_len = 0;
                            }
                        }
                        /* is there content even after substringing */
                        if (substr_len > 0)
                        {
                            sb.Append(substr.Substring(0, substr_len));
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }

}
