/*
 * Breaks multi-contour lines and areas into separate objects in the store. Each line with several
 * contours becomes one object per contour, the first staying in the original, and closed lines can
 * also have their last segment cut off into a new line. Areas are either distributed, so that each
 * outer contour keeps the holes nested in it (found by containment parity), or have their contours
 * folded by XOR on two worker threads. Both paths drain the store's list from index 0 into a new
 * list and then assign it back, which keeps the original order with the split pieces following
 * their source object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace mp.wiz
{
    class mpw_split_object : mpw_function
    {
        const string COMCHAR = "-s";
        const string COMSTRING = "-split";
        const string COMNAME = "split";
        /// <summary>
        /// Both flags start true and Parse has no switch for them, so Exec handles lines and areas
        /// on every run.
        /// </summary>
        bool polygons = true;
        bool polylines = true;
        bool xor_polygons = false;
        bool use_mapedit_holes = false;
        bool delete_others = false;
        bool setwinding = false;
        bool split_closed = false;

        /// <summary>
        /// Created in Exec before any polygon is queued; xor reports each finished item back
        /// through it.
        /// </summary>
        NThreads nt;

        public mpw_split_object(bool add) : base(add)
        {
        }
        public mpw_split_object()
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
        /// Takes no argument: parsed lacks PARSE_ARG_CONSUMED, so the argument stays available to
        /// the caller.
        /// </summary>
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);
            mpw_split_object f = new mpw_split_object();
            parsed = PARSE_OK;
            return f;
        }
        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                case "-x":
                case "-xor_polygons":
                    xor_polygons = true;
                    parsed = PARSE_OK;
                    break;
                case "-T":
                case "-detect_holes_as_mapedit_do":
                    use_mapedit_holes = true;
                    parsed = PARSE_OK;
                    break;
                case "-set_winding_by_hole":
                    setwinding = true;
                    parsed = PARSE_OK;
                    break;
                case "-D":
                case "-drop_other_elements":
                    delete_others = true;
                    parsed = PARSE_OK;
                    break;
                case "-split_closed_polylines":
                    split_closed = true;
                    parsed = PARSE_OK;
                    break;
            }
            return parsed;
        }

        /// <summary>
        /// Moves every contour after the first into its own clone of o, created without geometry,
        /// and appends these to objs; o then keeps only contour 0 and its bounds are recomputed.
        /// The return value is the original contour count. For example, 3 contours add 2 objects
        /// and return 3, while a single contour returns 1 and leaves objs untouched.
        /// </summary>
        private static int split_mpw_object(Polynode o, FastRemoveList<Polynode> objs)
        {
            int num_contours = o.num_contours;
            if (num_contours == 1) return 1;
            for (int ci = 1; ci < num_contours; ci++)
            {
                Polynode p = new Polynode(o, Polynode.clone_deepness.everything_but_geometry);
                p.AddContour(o[ci]);
                objs.Add(p);
            }
            // Contours are removed from the end, so index 0 is never shifted.
            while (o.num_contours > 1)
            {
                o.RemoveContour(o.num_contours - 1);
            }
            o.CalculateBounds();
            return num_contours;
        }
        /// <summary>
        /// Classifies each contour by how many other contours contain it: an odd count makes it a
        /// hole. For example, with outer A, hole B inside A and island C inside B, containers[B] is
        /// {A} and containers[C] is {A, B}. So B is a hole and C is an outer. Each outer then
        /// becomes a new polygon holding the holes assigned to it.
        /// </summary>
        private FastRemoveList<Polynode> distribute_contours(Polynode p)
        {
            FastRemoveList<Polynode> newpolys;
            int i, j, hi;
            int num_outers;
            // containers[i] lists every contour that contains contour i.
            List<int>[] containers = new List<int>[p.num_contours];
            List<int>[] polys;

            for (i = 0; i < p.num_contours; i++)
                containers[i] = new List<int>(); // fill for every contour a hash for the containers

            // Checks every ordered pair with DumbContains, so the work grows with the square of
            // the contour count.
            for (i = 0; i < p.num_contours; i++)
            {
                for (j = 0; j < p.num_contours; j++)
                {
                    if (i != j && p.contour[j].DumbContains(p.contour[i]))
                    {
                        containers[i].Add(j);
                    }
                }
            }

            num_outers = 0;
            for (i = 0; i < p.num_contours; i++)
            {
                p.contour[i].hole = ((containers[i].Count % 2) == 1);
                // num_outers counts the outer contours, and each one becomes a separate result
                // polygon.
                if (!p.contour[i].hole) num_outers++;
            }

            polys = new List<int>[num_outers];

            for (i = 0; i < num_outers; i++) polys[i] = new List<int>();

            // Each group starts with its outer contour at position 0, in contour order; the lookup
            // further down relies on this.
            hi = 0;
            for (i = 0; i < p.num_contours; i++)
            {
                if (!p.contour[i].hole)
                {
                    polys[hi].Add(i);
                    hi++;
                }
            }
            for (i = 0; i < p.num_contours; i++)
            {
                if (p.contour[i].hole)
                {
                    int nh = 0;
                    List<int> withoutholes = new List<int>();
                    // A hole always has an odd, and so non-zero, container count, so an empty list
                    // here means the containment data is inconsistent.
                    if (containers[i].Count == 0)
                    {
                        throw (new Exception("split: algorithm error: distribute_polygon_1"));
                    }
                    int bestpoly = containers[i][0];

                    for (j = 0; j < containers[i].Count; j++)
                    {
                        if (!p.contour[containers[i][j]].hole)
                        {
                            // withoutholes stores contour indices, as containers[i] does.
                            withoutholes.Add(containers[i][j]);
                        }
                    }
                    nh = withoutholes.Count;
                    // If nothing around this hole is an outer, the input polygon itself is
                    // returned unsplit with every hole flag cleared, optionally re-wound. The loop
                    // variable i is reused here, but the method returns right away.
                    if (nh == 0)
                    {
                        newpolys = new FastRemoveList<Polynode>(1);
                        for (i = 0; i < p.num_contours; i++)
                        {
                            p[i].hole = false;
                        }
                        if (setwinding) p.SetWindingByHole();
                        newpolys.Add(p);
                        return newpolys;
                    }
                    // Among several containing outer contours, the one that is itself contained by
                    // the most others, meaning the innermost, is chosen.
                    if (nh > 1)
                    {
                        bestpoly = withoutholes[0];
                        for (j = 1; j < nh; j++)
                        {
                            if (containers[bestpoly].Count < containers[withoutholes[j]].Count)
                            {
                                bestpoly = withoutholes[j];
                            }
                        }
                        withoutholes[0] = bestpoly; // to merge below only that
                    }

                    // bestpoly contains the best containing polygon for our hole
                    j = 0;
                    // Finds the group headed by the chosen outer. Every outer heads exactly one
                    // group, so the search stops within the array.
                    while (polys[j][0] != withoutholes[0])
                        j++;
                    polys[j].Add(i);
                }
            }

            // Each group becomes a clone of p without geometry, filled with that group's contours
            // in order, and then has its holes moved to the back.
            newpolys = new FastRemoveList<Polynode>();
            for (i = 0; i < num_outers; i++)
            {
                Polynode newpol = new Polynode(p, Polynode.clone_deepness.everything_but_geometry);
                foreach (int pi in polys[i])
                {
                    newpol.AddContour(p.contour[pi]);
                }
                newpolys.Add(newpol);
                newpol.BringHolesToBack(use_mapedit_holes);
            }
            return newpolys;
        }
        public override int Exec(mpw_store s, run_result rr)
        {

            int i = 0;

            // Lines are drained from index 0. Each original goes into newPolys first, followed by
            // the pieces split off it.
            if (polylines)
            {
                mpw_msgs.msg("split: splitting multi-element polylines... ");
                FastRemoveList<Polynode> newPolys = new FastRemoveList<Polynode>();
                FastRemoveList<Polynode> newPoly = new FastRemoveList<Polynode>();

                while (s.num_polylines > 0)
                {
                    newPoly.Clear();
                    int num = split_mpw_object(s.polylines[0], newPoly);
                    newPolys.Add(s.polylines[0]);
                    if (num > 1) newPolys.AddRange(newPoly);
                    s.mpw_store_remove(MpwObject.POLYLINE_INT, 0);
                }
                s.polylines = newPolys;
                // Set whenever lines are processed, whether or not any line had more than one
                // contour.
                rr.routing_destroyed = true;

                if (delete_others)
                {
                    for (i = 0; i < s.num_polylines; i++)
                    {
                        s.polylines[i].KeepOnlyFirstElement();
                    }
                }

                // A line whose first contour begins and ends at the same vertex, with at least
                // three vertices, loses its final vertex, and a new two-vertex line is made from
                // the last segment. For example, A,B,C,A becomes A,B,C plus a new line C,A. New
                // lines are appended after the loop, so the loop never visits them.
                if (split_closed)
                {
                    mpw_msgs.msg(" splitting closed polylines... ");
                    LinkedList<Polynode> newPolynodes = new LinkedList<Polynode>();
                    for (i = 0; i < s.num_polylines; i++)
                    {
                        Polynode pn = s.polylines[i];
                        VertexList vl = pn[0];
                        if (vl.vertex[0] == vl.vertex[vl.num_vertices - 1] && vl.num_vertices >= 3)
                        {
                            Vertex v = vl.vertex[vl.num_vertices - 1];
                            Vertex v2 = vl.vertex[vl.num_vertices - 2];
                            vl.RemoveVertex(vl.num_vertices - 1);
                            Polynode pn2 = new Polynode(pn, Polynode.clone_deepness.everything_but_geometry);
                            VertexList vl2 = new VertexList();
                            vl2.AddVertex(v2);
                            vl2.AddVertex(v);
                            pn2.AddContour(vl2);
                            newPolynodes.AddLast(pn2);
                        }
                    }
                    s.polylines.AddRange(newPolynodes);

                }
                mpw_msgs.msg("done\n");
            }
            if (polygons)
            {
                if (!xor_polygons)
                {
                    FastRemoveList<Polynode> newPolys = new FastRemoveList<Polynode>();
                    mpw_msgs.msg("split: distributing multi-element polygons... ");
                    while (s.num_polygons > 0)
                    {
                        // Single-contour polygons are kept as they are, with their only contour
                        // marked as not a hole.
                        if (s.polygons[0].num_contours > 1)
                        {
                            FastRemoveList<Polynode> newPoly = distribute_contours(s.polygons[0]);
                            // A multi-contour polygon must produce at least one result; otherwise
                            // this throws.
                            if (newPoly == null || newPoly.Count == 0)
                            {
                                throw (new Exception("split: algorithm error: distribute_polygon_3"));
                            }
                            newPolys.AddRange(newPoly);
                            s.mpw_store_remove(MpwObject.POLYGON_INT, 0);
                        }
                        else
                        {
                            newPolys.Add(s.polygons[0]);
                            s.polygons[0].contour[0].hole = false;
                            s.mpw_store_remove(MpwObject.POLYGON_INT, 0);
                        }
                    }
                    s.polygons = newPolys;
                    if (setwinding)
                    {
                        for (i = 0; i < s.num_polygons; i++)
                            s.polygons[i].SetWindingByHole();
                    }
                }
                else
                { // xor polygons
                    // Each multi-contour polygon is queued to the workers, and xor replaces its
                    // contours in place. WaitForComplete blocks until every queued item has
                    // reported finished.
                    mpw_msgs.msg("-s: xor-ing multi-element polygons... ");
                    nt = new NThreads(2, new WaitCallback(this.xor)); // we use only 2 threads, because 4 seems to cause problems on 32bit windows system (memory exhaust)
                    for (i = 0; i < s.num_polygons; i++)
                    {
                        Polynode p = s.polygons[i];
                        if (p.num_contours > 1)
                        {
                            nt.Queue(p);
                        }
                    }
                    nt.WaitForComplete();
                    i = 0;
                    // Removes polygons that the XOR left with no contour. i advances only when
                    // nothing was removed, so the element shifted into slot i is checked too.
                    while (i < s.num_polygons)
                    {
                        if (s.polygons[i].contour.Count == 0)
                        {
                            s.mpw_store_remove(MpwObject.POLYGON_INT, i);
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
                if (delete_others)
                {
                    for (i = 0; i < s.num_polygons; i++)
                    {
                        s.polygons[i].KeepOnlyFirstElement();
                    }
                }
                mpw_msgs.msg("done\n");
            }
            return 0;
        }
        /// <summary>
        /// Folds the contours left to right by XOR using the GPC wrapper, so the result is contour
        /// 0 XOR contour 1 XOR contour 2, and so on. It then replaces p's contours with the result
        /// and reorders holes. OneFinished must run once per queued item for WaitForComplete to
        /// return.
        /// </summary>
        private void xor(Object ppg)
        {
            Polynode p = (Polynode)ppg;
            Polynode R = new Polynode();
            Polynode PG = new Polynode();
            R.AddContour(p.contour[0]);
            for (int c = 1; c < p.num_contours; c++)
            {
                // PG is reused and cleared each round, so every clip call gets exactly one new
                // contour.
                PG.contour.Clear();
                PG.AddContour(p.contour[c]);
                R = GpcWrapper.Clip(GpcOperation.XOr, R, PG);
            }
            p.SetContour(R.contour);
            p.BringHolesToBack(use_mapedit_holes);
            nt.OneFinished();
        }
    }
}
