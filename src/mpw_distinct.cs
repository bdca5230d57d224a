/*
 * Finds objects of the same kind that count as duplicates, then either tags each group or keeps
 * one object per group. Create turns the comma list into a set of extra names and a geometry flag,
 * Parse adds the -remove switch, and Exec works kind by kind. Objects are first bucketed by a
 * string key from makeindex. Without geometry, a shared key alone makes a group. With geometry, a
 * coarse grid over the kind's bounds limits CompareGeom calls to objects that share a cell and the
 * same extra values, and addTo keeps two group-membership maps in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace mp.wiz
{
    class mpw_distinct : mpw_function
    {
        const string COMSTRING = "-distinct";
        const string COMNAME = "distinct";
        const int MAXGRID = 100;
        const int ENLARGER = 5;


        /// <summary>
        /// Unordered pair of objects: Equals accepts either order and the XOR hash is symmetric, so
        /// (a,b) and (b,a) are one entry in the HashSet Exec uses to avoid comparing a pair again
        /// when both objects share several cells.
        /// </summary>
        public struct compared
        {
            public MpwObject o1;
            public MpwObject o2;
            public override bool Equals(object o)
            {
                if (!(o is compared))
                {
                    return false;
                }
                compared c = (compared)o;
                if ((o1 == c.o1 && o2 == c.o2)
                    || (o1 == c.o2 && o2 == c.o1))
                {
                    return true;
                }
                return false;
            }
            public override int GetHashCode() { return o1.GetHashCode() ^ o2.GetHashCode(); }
        }

        /// <summary>
        /// Distinct extra names to key on, or null when the argument named only &lt;geometry&gt;;
        /// makeindex appends their values in this array's order.
        /// </summary>
        private string[] extras;
        /// <summary>
        /// When set, grid cell indices go into the key and objects in a shared bucket are also
        /// checked with CompareGeom.
        /// </summary>
        private bool pos;
        /// <summary>
        /// True tags duplicates with a DistinctGroup extra; the -remove switch clears it so Exec
        /// keeps only the first object of each group.
        /// </summary>
        private bool markonly = true;
        public mpw_distinct(bool add): base(add)
        {
        }

        public mpw_distinct()
        { 
        }
        public override bool IsItsCommand(String s)
        {
            if (s.Equals(COMSTRING))
                return true;
            return false;
        }

        public override bool IsLevelDependant()
        {
            return false;
        }

        /// <summary>
        /// Returns a new instance rather than configuring this one. The literal &lt;geometry&gt;
        /// sets pos and is not used as an extra name; other items are deduplicated through a
        /// HashSet, so "a,b,a" gives two names. An empty argument still yields one empty extra
        /// name, since Split returns a single empty item.
        /// </summary>
        public override mpw_function Create(String sw, String arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            if (arg == null)
            {
                throw new Exception(COMNAME+": requires a parameter extra name(s separated by comma) or the string '<geometry>' (as a virtual extra name)");
            }
            mpw_distinct d = new mpw_distinct();
            string[] xs = arg.Split(',');
            HashSet<string> hs = new HashSet<string>();
            for (int i = 0; i < xs.Length; i++)
            {
                if ("<geometry>".Equals(xs[i]))
                {
                    d.pos = true;
                }
                else
                {
                    hs.Add(xs[i]);
                }
            }
            if (hs.Count != 0)
            {
                int p = 0;
                d.extras = new string[hs.Count];
                foreach (String s in hs)
                {
                    d.extras[p++] = s;
                }
            }
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return d;
        }

        /// <summary>
        /// Only -remove is recognised; any other switch is answered with PARSE_NOPE.
        /// </summary>
        public override int Parse(String sw, String arg)
        {
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                case "-remove":
                    this.markonly = false;
                    parsed = PARSE_OK;
                    break;
            
            }
            return parsed;
        }

        /// <summary>
        /// Builds the bucket key: with pos, the cell indices framed by newlines, then each extra
        /// value followed by a newline. A missing extra adds nothing before its newline, so it keys
        /// the same as an empty value. Example: pos set, cell (2,3), values "A" and missing gives
        /// \n2\n3\nA\n\n.
        /// </summary>
        private String makeindex(int x, int y, MpwObject o)
        {
            StringBuilder sb = new StringBuilder();
            if (this.pos)
            {
                sb.Append("\n");
                sb.Append(x.ToString());
                sb.Append("\n");
                sb.Append(y.ToString());
                sb.Append("\n");
            }
            if (this.extras != null)
            {
                for (int i = 0; i < this.extras.Length; i++)
                {
                    String s = o.GetExtra(this.extras[i]);
                    if(s!=null)
                        sb.Append(s);
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Records o in group n in both directions: result maps object to group and reverse maps
        /// group to its member list, creating the list on first use. Dictionary.Add throws if o
        /// already has a group, so callers check membership first.
        /// </summary>
        private void addTo(Dictionary<MpwObject,int> result, Dictionary<int, List<MpwObject>> reverse, MpwObject o, int n)
        {
            result.Add(o, n);
            List<MpwObject> os = null;
            if (!reverse.TryGetValue(n, out os))
            {
                os = new List<MpwObject>();
                reverse.Add(n, os);
            }
            os.Add(o);
        }

        public override int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg(COMNAME+": making distinction calculation... ");
            // Each kind is handled separately, so objects of different kinds are never grouped
            // together, and DistinctGroup numbering restarts at 0 for every kind.
            foreach (int kind in MpwObject.REAL_KINDS)
            {
                int kn = s.mpw_object_get_kind_number(kind);
                if (kn == 0)
                    continue;

                double mpny = 0, mpnx = 0;
                int num_y = 0, num_x = 0;
                double dy = 0, dx = 0;
                // Grid sizing: a cell edge is aimed at ENLARGER times the average object extent on
                // that axis.
                if (this.pos)
                {
                   
                    double avy = 0, avx = 0;
                    Bounds b = new Bounds(true);
                    for (int i = 0; i < kn; i++)
                    {
                        MpwObject o = s.mpw_object_get_object(kind, i);
                        avy += o.bounds.YDiff;
                        avx += o.bounds.XDiff;
                        b.Extend(o.bounds);
                    }
                    avy /= kn;
                    avx /= kn;
                    // A zero span on an axis, for example all objects on one vertical line, is
                    // widened by 0.1 on each side so that dx and dy below are not zero.
                    if (b.XDiff == 0)
                    {
                        b.min.x -= 0.1;
                        b.max.x += 0.1;
                    }
                    if (b.YDiff == 0)
                    {
                        b.min.y -= 0.1;
                        b.max.y += 0.1;
                    }
                    // The average is zero when no object has extent on that axis, as with points.
                    // The fallback then makes span/(avg*ENLARGER) about 5. Example: points spread
                    // over 10 units in y give avy = 10/25 = 0.4 and num_y = ceil(10/2) = 5.
                    if (avy == 0)
                        avy = b.YDiff / (ENLARGER * 5);
                    if (avx==0)
                        avx = b.XDiff / (ENLARGER * 5);

                    mpny = b.min.y;
                    mpnx = b.min.x;

                    // Cell counts are clamped to 1..MAXGRID per axis, so at most 100 by 100 cells.
                    // When clamped, cells grow past the target size. Example: span 1000 with
                    // average 1 gives ceil(200), clamped to 100, so dx = 10.
                    num_y = (int)Math.Ceiling(b.YDiff / (avy * ENLARGER));
                    num_x = (int)Math.Ceiling(b.XDiff / (avx * ENLARGER));

                    if (num_y > MAXGRID)
                        num_y = MAXGRID;
                    if (num_x > MAXGRID)
                        num_x = MAXGRID;
                    if (num_y < 1)
                        num_y = 1;
                    if (num_x < 1)
                        num_x = 1;
                    

                    dy = b.YDiff / num_y;
                    dx = b.XDiff / num_x;
                    
                    // Each object is entered in every cell its bounding box touches, under a key
                    // that also carries its extra values. Two objects therefore meet in a bucket
                    // only if they touch a common cell and have equal extra values. Example: mpnx
                    // 0, dx 10, x bounds 5..25 give columns 0, 1 and 2.
                    Dictionary<String, List<MpwObject>> grid = new Dictionary<string, List<MpwObject>>();
                    for (int k = 0; k < kn; k++)
                    {
                        MpwObject o = s.mpw_object_get_object(kind, k);
                        int minxi = (int)Math.Floor((o.bounds.min.x - mpnx) / dx);
                        int maxxi = (int)Math.Floor((o.bounds.max.x - mpnx) / dx);
                        int minyi = (int)Math.Floor((o.bounds.min.y - mpny) / dy);
                        int maxyi = (int)Math.Floor((o.bounds.max.y - mpny) / dy);
                        for (int j = minxi; j<=maxxi; j++)
                        {
                            for (int t=minyi; t<=maxyi; t++)
                            {
                                string x = makeindex(j, t, o);
                                List<MpwObject> os = null;
                                if (!grid.TryGetValue(x, out os))
                                {
                                    os = new List<MpwObject>();
                                    os.Add(o);
                                    grid.Add(x, os);
                                }
                                else
                                {
                                    os.Add(o);
                                }
                            }
                        }
                    }
                    // rg maps object to group number, ref_back maps group number to members, and
                    // gn is the next unused number; together they merge groups found in different
                    // cells.
                    Dictionary<MpwObject, int> rg = new Dictionary<MpwObject, int>();
                    HashSet<compared> compared = new HashSet<compared>();
                    Dictionary<int, List<MpwObject>> ref_back = new Dictionary<int, List<MpwObject>>();
                    int gn = 0;
                    foreach (KeyValuePair<String, List<MpwObject>> kvp in grid)
                    {
                        List<MpwObject> mos = kvp.Value;
                        // A lone object in a cell gets its own new group, unless another cell
                        // already placed it.
                        if (mos.Count == 1)
                        {
                            if (!rg.ContainsKey(mos[0]))
                            {
                                addTo(rg, ref_back, mos[0], gn++);
                            }
                            continue;
                        }
                        for (int i = 0; i < mos.Count - 1; i++)
                        {
                            for (int j = i + 1; j < mos.Count; j++)
                            {
                                MpwObject o1 = mos[i];
                                MpwObject o2 = mos[j];
                                compared cc = new compared();
                                cc.o1 = o1;
                                cc.o2 = o2;
                                if (!compared.Contains(cc))
                                {
                                    compared.Add(cc);
                                    int g1;
                                    int g2;
                                    bool o1g = rg.TryGetValue(o1, out g1);
                                    bool o2g = rg.TryGetValue(o2, out g2);
                                    // The -1 and -2 placeholders differ, so any pair with an
                                    // ungrouped object is checked with CompareGeom. Only two
                                    // objects already in the same group skip the check and count
                                    // as equal.
                                    if (!o1g)
                                    {
                                        g1 = -1;
                                    }
                                    if (!o2g)
                                    {
                                        g2 = -2;
                                    }
                                    bool cmp = true;
                                    if (g1 != g2)
                                    {
                                        cmp = o1.CompareGeom(o2); 
                                    }
                                    // On a mismatch, each object not yet in a group gets a fresh
                                    // group of its own.
                                    if (!cmp && !o1g)
                                    {
                                        addTo(rg, ref_back, o1, gn++);
                                    }
                                    if (!cmp && !o2g)
                                    {
                                        addTo(rg, ref_back, o2, gn++);
                                    }
                                    // On a match, an ungrouped object joins the other's group, and
                                    // two ungrouped objects open one new group together. When both
                                    // are grouped, g2's members are relabelled to g1 and moved
                                    // into g1's list. Matching is therefore transitive, so a group
                                    // can hold objects never compared with each other.
                                    if (cmp)
                                    {
                                        if (!o1g & o2g)
                                        {
                                            addTo(rg, ref_back, o1, g2);
                                        }
                                        else if (!o2g & o1g)
                                        {
                                            addTo(rg, ref_back, o2, g1);
                                        }
                                        else if (!o1g && !o2g)
                                        {
                                            addTo(rg, ref_back, o1, gn);
                                            addTo(rg, ref_back, o2, gn++);
                                        }
                                        else if (o1g && o2g)
                                        {
                                            // When g1 equals g2, members are relabelled to the
                                            // same number and the list is put back under g1,
                                            // leaving the group unchanged.
                                            List<MpwObject> mpos = null;
                                            if (ref_back.TryGetValue(g2,out mpos))
                                            {
                                                
                                                foreach (MpwObject m in mpos)
                                                {
                                                    rg.Remove(m);
                                                    rg.Add(m, g1);
                                                }
                                                ref_back.Remove(g2);
                                                List<MpwObject> x = null;
                                                if (ref_back.TryGetValue(g1, out x))
                                                {
                                                    x.AddRange(mpos);
                                                }
                                                else
                                                {
                                                    ref_back.Add(g1, mpos);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Only groups with more than one member are tagged. gpn numbers them 0, 1, ...
                    // in dictionary enumeration order, independent of the internal group numbers,
                    // and singletons are left untouched.
                    if (markonly)
                    {
                        int gpn = 0;
                        foreach (var kvp in ref_back)
                        {
                            if (kvp.Value.Count <= 1)
                                continue;
                            foreach (MpwObject o in kvp.Value)
                            {
                                o.SetExtra("DistinctGroup", gpn.ToString());
                            }
                            gpn++;
                        }
                    }
                    else
                    {
                        // With -remove, the kind is emptied and the first member of every group is
                        // added back, singleton groups included, so one object per group survives.
                        s.mpw_store_free_kind(kind);

                        foreach (var kvp in ref_back)
                        {
                            s.mpw_store_add(kvp.Value[0]);
                        }
                    }
                }
                else
                {
                    // Without geometry, equal keys alone decide. makeindex gets cell 0,0 but
                    // ignores it because pos is false, and each key's list forms one group.
                    Dictionary<String, List<MpwObject>> grid = new Dictionary<string, List<MpwObject>>();
                    for (int k = 0; k < kn; k++)
                    {
                        MpwObject o = s.mpw_object_get_object(kind, k);
                        String x = makeindex(0, 0, o);
                        List<MpwObject> os = null;
                        if (!grid.TryGetValue(x, out os))
                        {
                            os = new List<MpwObject>();
                            grid.Add(x, os);
                        }
                        os.Add(o);
                    }
                    if (markonly)
                    {
                        int gpn = 0;
                        foreach (var kvp in grid)
                        {
                            if (kvp.Value.Count <= 1)
                                continue;
                            foreach (MpwObject o in kvp.Value)
                            {
                                o.SetExtra("DistinctGroup", gpn.ToString());
                            }
                            gpn++;
                        }
                    }
                    else
                    {
                        // Same keep-the-first rule as in the geometry branch.
                        s.mpw_store_free_kind(kind);
                        foreach (var kvp in grid)
                        {
                            s.mpw_store_add(kvp.Value[0]);
                        }
                    }
                }
            }
            mpw_msgs.msg("done\n");
            return 0;
        }


    }
}
