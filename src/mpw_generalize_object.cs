/*
 * Simplifies polyline and polygon geometry with a distance tolerance in meters, through the
 * generic mpw_function command interface. Create parses the "-g" value into a fresh instance, and
 * Parse then fills in that instance's optional settings. Exec first generalizes the polylines and
 * then the polygons. In adhesive modes it first gathers coordinates shared by several vertices and
 * passes them to Generalize.generalize_object. When a target node count is set, Exec searches for
 * a tolerance between the "-g" and "-x" values whose result meets that count.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
    /// <summary>
    /// The options read by Parse live on the instance that Create returns, so Create must run
    /// before Parse.
    /// </summary>
    internal class mpw_generalize_object : mpw_function
    {
        private const string COMCHAR = "-g";
        private const string COMSTRING = "-generalize";
        private const string COMNAME = "generalize";
        /// <summary>
        /// Base tolerance taken from the "-g" argument. Exec always generalizes with it unless a
        /// node target steers to another value.
        /// </summary>
        private double meter;
        /// <summary>
        /// Smallest width of the tolerance interval at which the node-count bisection stops. It
        /// defaults to 1.0 and "-l" can replace it.
        /// </summary>
        private double difflimit = 1.0;
        private bool extra_adhesive, adhesive;
        /// <summary>
        /// Upper tolerance for the node-count search. It stays 0 unless "-x" sets it, and Exec
        /// raises it to meter in that case.
        /// </summary>
        private double maxmeter;
        /// <summary>
        /// Target node count per polygon from "-N". A value of 0 turns the search off.
        /// </summary>
        private int maxnode;

        public mpw_generalize_object(bool add)
            : base(add) { }
        public mpw_generalize_object() : base() { }
        public override bool IsItsCommand(string s)
        {
            return s.Equals(COMCHAR) || s.Equals(COMSTRING);
        }
        public override bool IsLevelDependant()
        {
            return false;
        }
        /// <summary>
        /// Reads the value that follows "-g" as a double in meters. A missing or non-numeric value
        /// throws.
        /// </summary>
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            if (arg == null || !ParseHelper.test_double(arg, out double f))
            {
                throw new Exception(COMNAME + ": requires a float argument (in meters)");
            }
            var func = new mpw_generalize_object
            {
                meter = f
            };
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return func;
        }
        /// <summary>
        /// Handles the switches that follow "-g". It returns PARSE_NOPE for any switch it does not
        /// know, and adds PARSE_ARG_CONSUMED when the switch takes an argument.
        /// </summary>
        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            double d;
            long n;
            switch (sw)
            {
                case "-a":
                case "-adhesive_generalization":
                    this.adhesive = true;
                    parsed = PARSE_OK;
                    break;
                case "-A":
                case "-extra_adhesive_generalization":
                    this.extra_adhesive = true;
                    parsed = PARSE_OK;
                    break;
                case "-x":
                case "-max_generalization_value":
                    // This check compares against the meter of the instance Parse is called on.
                    // That is the instance Create returned with "-g" already stored.
                    if (arg == null || !ParseHelper.test_double(arg, out d) || d <= this.meter)
                    {
                        throw new Exception("-x requires a float argument greater than the value given by -g");
                    }
                    this.maxmeter = d;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-N":
                case "-number_of_target_nodes":
                    // Polygons need at least three nodes, so smaller targets are rejected.
                    if (arg == null || !ParseHelper.test_long(arg, out n) || n < 3)
                    {
                        throw new Exception("-N requires a positive integer greater than 2");
                    }
                    this.maxnode = (int)n;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-l":
                case "-approximation_limit":
                    if (arg == null || !ParseHelper.test_double(arg, out d) || d <= 0)
                    {
                        throw new Exception("-l requires a positive float argument");
                    }
                    this.difflimit = d;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
            }
            return parsed;
        }
        /// <summary>
        /// One record per vertex: its coordinates, the contour that owns it and its index there. d
        /// marks vertices whose neighbours match every other vertex at the same point.
        /// </summary>
        private struct gener_multiples
        {
            public double x, y;
            public VertexList owner;
            public int nodenum;
            public bool d;
        }
        /// <summary>
        /// Orders records by x, then by y. After sorting, equal coordinates sit in one contiguous
        /// run.
        /// </summary>
        private class gener_multiples_comparer : IComparer<gener_multiples>
        {
            public int Compare(gener_multiples p1, gener_multiples p2)
            {
                if (p1.x == p2.x)
                {
                    if (p1.y == p2.y)
                    {
                        return 0;
                    }
                    if (p1.y < p2.y)
                    {
                        return -1;
                    }
                    return 1;
                }
                if (p1.x < p2.x)
                {
                    return -1;
                }
                return 1;
            }
        }
        /// <summary>
        /// Checks whether one neighbour of vertex i equals either neighbour of vertex j. A negative
        /// shift takes i's previous vertex, and any other value takes its next one. All indices
        /// wrap around the contour ends.
        /// </summary>
        private bool gener_fits(gener_multiples[] all, int i, int j, int shift)
        {
            int ii, jj;

            ii = all[i].nodenum + (shift < 0 ? -1 : 1);
            if (ii < 0)
            {
                ii = all[i].owner.num_vertices - 1;
            }
            else if (ii >= all[i].owner.num_vertices)
            {
                ii = 0;
            }

            // Index 0 wraps to the contour's last vertex. For example, in a 5-vertex contour the
            // previous neighbour of node 0 is node 4.
            jj = all[j].nodenum - 1;
            if (jj < 0)
            {
                jj = all[j].owner.num_vertices - 1;
            }

            if (all[i].owner.vertex[ii].x == all[j].owner.vertex[jj].x
                && all[i].owner.vertex[ii].y == all[j].owner.vertex[jj].y)
            {
                return true;
            }
            jj = all[j].nodenum + 1;
            if (jj >= all[j].owner.num_vertices)
            {
                jj = 0;
            }
            if (all[i].owner.vertex[ii].x == all[j].owner.vertex[jj].x
                && all[i].owner.vertex[ii].y == all[j].owner.vertex[jj].y)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a flat list [x0, y0, x1, y1, ...] of coordinates held by two or more vertices,
        /// each listed once. It sets list to null when no such coordinate exists.
        /// </summary>
        private void gener_build_multiplelist(FastRemoveList<Polynode> os, out List<double> list, bool extra_adhesive)
        {
            int c;
            int d;
            int n;

            List<double> l;

            int maxvertex;

            gener_multiples[] mu = null;

            maxvertex = 0;
            // First pass only sizes the array, and the second pass fills it.
            for (c = 0; c < os.Count; c++)
            {
                for (d = 0; d < os[c].num_contours; d++)
                {
                    maxvertex += os[c].contour[d].vertex.Count;
                }
            }

            mu = new gener_multiples[maxvertex];

            maxvertex = 0;

            for (c = 0; c < os.Count; c++)
            { //gyujtes:
                for (d = 0; d < os[c].num_contours; d++)
                {
                    for (n = 0; n < os[c].contour[d].num_vertices; n++)
                    {
                        gener_multiples gtmp;
                        gtmp.x = os[c].contour[d].vertex[n].x;
                        gtmp.y = os[c].contour[d].vertex[n].y;
                        gtmp.owner = os[c].contour[d];
                        gtmp.nodenum = n;
                        gtmp.d = false;
                        mu[maxvertex] = gtmp;
                        maxvertex++;
                    }
                }
            }

            Array.Sort(mu, new gener_multiples_comparer()); //rendezes

            // In extra-adhesive mode, vertices at a shared point are flagged when both neighbours
            // of each one match its partners' neighbours. Flagged vertices are then left out of
            // the list.
            if (extra_adhesive)
            {
                for (c = 0; c < mu.Length; c++)
                {
                    for (d = c + 1; d < mu.Length
                                    && (mu[c].x == mu[d].x && mu[c].y == mu[d].y); d++)
                    {
                        // Both neighbours of c must match neighbours of d for the pair to be
                        // flagged.
                        if (gener_fits(mu, c, d, -1) && gener_fits(mu, c, d, 1))
                        {
                            mu[c].d = true;
                            mu[d].d = true;
                        }
                        else
                        {
                            // On a mismatch, every vertex from c to the end of the
                            // equal-coordinate run is unflagged. The outer loop then jumps past
                            // the run.
                            n = c;
                            while (n < mu.Length
                                   && (mu[c].x == mu[n].x && mu[c].y == mu[n].y))
                            {
                                mu[n++].d = false;
                            }
                            c = n - 1;
                            break;
                        }
                    }
                }
            }

            // d holds the last unflagged index visited, so a coordinate is added only when the
            // current unflagged entry equals it. For example, sorted points A, A, B yield [Ax,
            // Ay].
            c = 1;
            l = new List<double>(mu.Length / 10);
            d = 0;
            while (c < mu.Length)
            {
                if (mu[c].d)
                {
                    c++;
                }
                else
                {
                    if (mu[c].x == mu[d].x && mu[c].y == mu[d].y)
                    {
                        double x, y;
                        l.Add(x = mu[c].x);
                        l.Add(y = mu[c].y);
                        // Skips the rest of the run so a shared point is added only once. The
                        // following c-- leaves c on the run's last entry.
                        for (; c < mu.Length
                                    && (mu[c].x == x && mu[c].y == y); c++) ;
                        c--;
                    }
                    d = c;
                    c++;
                }
            }

            mu = null;

            if (l.Count == 0)
            {
                list = null;
                return;
            }
            list = l;
            return;
        }
        /// <summary>
        /// Runs the whole generalization over the store. Polylines are processed with a fixed
        /// tolerance and no extra-adhesive handling, while polygons may use the node-count search.
        /// </summary>
        public override int Exec(mpw_store s, run_result rr)
        {
            int o, j, p;

            System.Collections.Generic.List<double> list = null;

            double m = this.meter;

            bool a = extra_adhesive || adhesive;
            bool g = extra_adhesive;

            mpw_msgs.msg("generalize: generalizing objects... ");

            // When "-x" was not given, maxmeter is 0 here and becomes meter.
            if (maxmeter < meter)
            {
                maxmeter = meter;
            }

            // The polyline shared-point list is always built with extra_adhesive set to false.
            if (a)
            {
                gener_build_multiplelist(s.polylines, out list, false);
            }
            for (o = 0; o < s.num_polylines; o++)
            { //generalizalas:
                Generalize.generalize_object(s.polylines[o], m, list,
                                              -200.0, -200.0, 200.0, 200.0, false);
                s.polylines[o].CalculateBounds();
            }
            list = null;

            // In extra-adhesive mode, contours with negative area are inverted so every contour
            // has non-negative signed area.
            if (g)
            {
                for (o = 0; o < s.num_polygons; o++)
                {
                    for (j = 0; j < s.polygons[o].num_contours; j++)
                    {
                        if (s.polygons[o].contour[j].Area() < 0)
                        { //szinte kotelezoen inverzen
                            s.polygons[o].contour[j].Invert();
                        }
                    }
                }
            }

            // Rotates each contour so it starts at the vertex with the smallest x*200+y. For
            // example, (1,5) gives 205 and beats (2,-100), which gives 300.
            if (g)
            {
                for (o = 0; o < s.num_polygons; o++)
                { //ez csak egy egyhajszalos optimalizalas...
                    for (j = 0; j < s.polygons[o].num_contours; j++)
                    {
                        int mm = 0;
                        for (p = 1; p < s.polygons[o].contour[j].num_vertices; p++)
                        { //feleslegesen csak adhesive generalizaciohoz
                            if (s.polygons[o].contour[j].vertex[p].x * 200.0
                                + s.polygons[o].contour[j].vertex[p].y
                                < s.polygons[o].contour[j].vertex[mm].x * 200.0
                                + s.polygons[o].contour[j].vertex[mm].y)
                            {
                                mm = p;
                            }
                        }
                        if (mm != 0)
                        {
                            s.polygons[o].contour[j].ShiftLeft(mm);
                        }
                    }
                }
            }

            // The polygon list is built after the reorientation and rotation, so its vertex
            // indices refer to the final contour order.
            if (a | g)
            {
                gener_build_multiplelist(s.polygons, out list, g);
            }
            for (o = 0; o < s.num_polygons; o++)
            { //generalizalas:
                // When a node target is set, a polygon whose node count is already at or below the
                // target is left unchanged.
                if (maxnode > 0)
                {
                    int nc = s.polygons[o].NodeCount();
                    if (maxnode < nc)
                    {
                        int nc2;
                        double low;
                        double high = maxmeter;
                        Polynode tmp_p1, tmp_p2;

                        tmp_p1 = new Polynode(s.polygons[o],
                                              Polynode.clone_deepness.inhertied_and_geometry); ;
                        tmp_p2 = new Polynode(s.polygons[o],
                                              Polynode.clone_deepness.inhertied_and_geometry); ;

                        // Both ends of the tolerance range are tried on deep copies, and the
                        // original stays untouched as the source for further copies.
                        Generalize.generalize_object(tmp_p1, m, list,
                                                       -200.0, -200.0, 200.0, 200.0, g);
                        Generalize.generalize_object(tmp_p2, maxmeter, list,
                                                       -200.0, -200.0, 200.0, 200.0, g);
                        nc = tmp_p1.NodeCount();
                        nc2 = tmp_p2.NodeCount();

                        // The meter result is kept when it already meets the target, or when the
                        // larger tolerance does not give fewer nodes.
                        if (nc <= nc2 || maxnode > nc || maxnode == nc)
                        { //m, vegul maxnode
                            tmp_p2 = null;
                            s.polygons[o] = tmp_p1;
                        }
                        else if (maxnode <= nc2)
                        {
                            tmp_p1 = null;
                            s.polygons[o] = tmp_p2;
                        }
                        else
                        {
                            // Here the target lies strictly between the two counts, so bisection
                            // starts on [m, maxmeter].
                            low = m;
                            nc = nc2;

                            // Without a bisection step the maxmeter copy is the result.
                            tmp_p1 = tmp_p2;
                            tmp_p2 = null;
                            // Each step generalizes a fresh copy at the midpoint. For example,
                            // with m=10, maxmeter=100 and difflimit=1, the interval halves from 90
                            // down to about 0.7 in 7 steps, unless the count hits maxnode exactly
                            // first.
                            while (nc != maxnode
                                   && high - low > this.difflimit)
                            {
                                double mid;

                                tmp_p1 = null;
                                tmp_p1 = new Polynode(s.polygons[o],
                                                      Polynode.clone_deepness.inhertied_and_geometry); ;

                                mid = (low + high) / 2;

                                Generalize.generalize_object(tmp_p1, mid, list,
                                                              -200.0, -200.0, 200.0, 200.0, g);
                                nc = tmp_p1.NodeCount();

                                // A midpoint with maxnode nodes or fewer becomes the new upper
                                // bound, and one with more becomes the new lower bound.
                                if (nc <= maxnode)
                                {
                                    high = mid;
                                }
                                if (nc > maxnode)
                                {
                                    low = mid;
                                }
                                else
                                {
                                    high = mid;
                                }
                            }
                            // If the last midpoint still has too many nodes, the polygon is
                            // generalized again at high. high's count was at or below maxnode when
                            // it was set.
                            if (nc > maxnode)
                            { //most low-t valszinuleg nincs feldolgozva!
                                tmp_p1 = null;
                                tmp_p1 = new Polynode(s.polygons[o],
                                                      Polynode.clone_deepness.inhertied_and_geometry); ;

                                Generalize.generalize_object(tmp_p1, high, list,
                                                              -200.0, -200.0, 200.0, 200.0, g);
                            }
                            s.polygons[o] = tmp_p1;
                        }
                    }
                }
                else
                {
                    // Without a node target, every polygon is generalized once with meter.
                    Generalize.generalize_object(s.polygons[o], m, list,
                                                  -200.0, -200.0, 200.0, 200.0, g);
                }
                // Bounds are recalculated after any change, including replacement by a copy.
                s.polygons[o].CalculateBounds();
            }
            list = null;

            mpw_msgs.msg("done\n");
            // Geometry has changed, so the caller is told routing data is no longer valid.
            rr.routing_destroyed = true;
            return 0;
        }
    }
}
