using System;
using System.Collections.Generic;

namespace mp.wiz
{
    class mpw_split_self_touch : mpw_function
    {
        const string COMCHAR = "";
        const string COMSTRING = "-split_self_touch";
        const string COMNAME = "split at self touching nodes";

        /// <summary>
        /// Both constructors exist for the registration and creation pattern of mpw_function.
        /// </summary>
        public mpw_split_self_touch(bool add) : base(add)
        {
        }

        public mpw_split_self_touch()
        {
        }

        /// <summary>
        /// COMCHAR is an empty string, so an empty argument also matches this command.
        /// </summary>
        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMCHAR))
            {
                return true;
            }
            if (s.Equals(COMSTRING))
            {
                return true;
            }
            return false;
        }

        public override bool IsLevelDependant()
        {
            return false;
        }

        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            mpw_split_self_touch ret = new mpw_split_self_touch();
            parsed = PARSE_OK;
            return ret;
        }

        public override int Parse(string sw, string arg)
        {
            return PARSE_NOPE;
        }

        public override int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg(COMNAME + ": splitting polylines at self touching (multiple) nodes ...");
            sbyte skind = MpwObject.POLYLINE_INT;
            int n = s.mpw_object_get_kind_number(skind);
            for(int i = 0; i < n; ++i)
            {
                Polynode p = (Polynode)s.mpw_object_get_object(skind, i);
                var newvls = new LinkedList<VertexList>();
                for(int j = 0; j < p.num_contours; ++j)
                {
                    VertexList vl = p.contour[j];
                    Dictionary<Vertex, int> touch = new Dictionary<Vertex, int>();
                    // Scans backwards and remembers each vertex's index. When a vertex repeats,
                    // the line is split halfway between its two occurrences. The map is then reset
                    // to hold only the vertices from the split point down to the current one, which
                    // stay in the line, so touches in the part cut off are not found again.
                    for(int k = vl.num_vertices - 1; k >= 0; --k)
                    {
                        var v = vl.vertex[k];
                        // Two equal neighbouring vertices are no self-touch.
                        if (touch.ContainsKey(v) && touch[v] != k + 1)
                        {
                            int split = (k + touch[v]) /2;
                            newvls.AddLast(vl.Split(split));
                            touch = new Dictionary<Vertex, int>();
                            for (int q = split; q >= k; --q)
                            {
                                touch[vl.vertex[q]] = q;
                            }
                        }
                        else
                        {
                            touch[v] = k;
                        }
                    }
                }
                // Parts cut off are added back as extra contours of the same polyline after the
                // scan, so the contour count does not change during the loop.
                if (newvls.Count > 0)
                {
                    foreach (var vx in newvls)
                    {
                        p.AddContour(vx);
                    }
                }
            }
            mpw_msgs.msg(" done\n");
            return 0;
        }
    }
}
