/*
 * Simplifies polyline and polygon contours by dropping vertices that lie within a tolerance m of
 * the segment that would replace them, measured with mpw_math.spheric_distance. generalize_object
 * grows a run from an anchor vertex while check_distances holds, removes the run's interior, and
 * keeps every polygon at three or more vertices. Vertices listed in NOGENERALIZE are never
 * removed. When bx2 is not 200, only vertices lying on the box edges may go. In lazy mode,
 * polygons that have fixed vertices are simplified stretch by stretch between those vertices.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
    public abstract class Generalize
    {
        const double S = 0.0000001;

        /// <summary>
        /// Finds the foot of the perpendicular from q onto the infinite line through p1 and p2, in
        /// plain x/y. The line is u*x + w*y + v = 0, and the perpendicular through q is t*x + u*y +
        /// i = 0. If p1 equals p2, both u and w are zero and p1 is returned. Example: p1 (0,0), p2
        /// (4,0), q (1,3) gives (1,0).
        /// </summary>
        static void calculate_cutpoint(out Vertex r, double p1x, double p1y, double p2x, double p2y, double qx, double qy)
        {
            double u;
            double w;
            double v;
            double t;

            u = (p1y - p2y);
            w = -(p1x - p2x);
            t = -w;
            v = -(u * p1x + w * p1y);

            double i = -t * qx - u * qy;

            if (u != 0)
            {
                r.y = (-i * u + t * v) / (-w * t + u * u);
                r.x = (-w * r.y - v) / u;
            }
            else if (w != 0)
            {
                r.x = (u * v - i * w) / (w * t - u * u);
                r.y = (-u * r.x - v) / w;
            }
            else
            {
                r.x = p1x;
                r.y = p1y;
            }

        }

        /// <summary>
        /// Distance from P to the segment V1–V2. If the foot lies within the segment's bounding
        /// box, widened by S against rounding, the distance to the foot is used; otherwise the
        /// distance to the nearer endpoint.
        /// </summary>
        internal static double section_point_spheric_distance(Vertex V1, Vertex V2, Vertex P)
        {
            double ret;
            Vertex R;

            calculate_cutpoint(out R, V1.x, V1.y, V2.x, V2.y, P.x, P.y);

            if (Math.Min(V1.x, V2.x) - S <= R.x && Math.Max(V1.x, V2.x) + S >= R.x &&
                Math.Min(V1.y, V2.y) - S <= R.y && Math.Max(V1.y, V2.y) + S >= R.y
                )
            {
                ret = mpw_math.spheric_distance(P, R);
            }
            else
            {
                double a = mpw_math.spheric_distance(P, V1);
                double b = mpw_math.spheric_distance(P, V2);

                ret = Math.Min(a, b);

            }
            return ret;
        }

        /// <summary>
        /// True when every vertex strictly between j and k lies within mv of segment j–k; adjacent
        /// indices have nothing to test and pass.
        /// </summary>
        static bool check_distances(VertexList VL, int j, int k, double mv)
        {
            for (int i = j + 1; i < k; i++)
            {
                if (mv < section_point_spheric_distance(VL.vertex[j], VL.vertex[k], VL.vertex[i]))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// NOGENERALIZE is a flat list of x,y pairs. It must be sorted by x, then by y, for the
        /// binary search to work. A null or empty list means every vertex is removable.
        /// </summary>
        static bool node_removable(List<double> NOGENERALIZE, VertexList VL, int i)
        {
            if (NOGENERALIZE == null || NOGENERALIZE.Count == 0)
            {
                return true;
            }
            int b, t, m;
            b = 0;
            // t is the index of the last pair, not of the last value.
            t = (NOGENERALIZE.Count / 2) - 1;
            m = t / 2;
            double cx = VL.vertex[i].x;
            double cy = VL.vertex[i].y;
            /* binary search through list of non-removable nodes */
            while (t - b > 0 && !(NOGENERALIZE[m * 2] == cx && NOGENERALIZE[m * 2 + 1] == cy))
            {
                int i1 = ((NOGENERALIZE[m * 2] == cx) ? ((NOGENERALIZE[m * 2 + 1] < cy) ? -1 : 1) : ((NOGENERALIZE[m * 2] < cx) ? -1 : 1));
                if (i1 == -1)
                {
                    b = m + 1;
                }
                else
                {
                    t = m - 1;
                }
                m = (b + t) / 2;
            }
            // Only an exact coordinate match with the pair where the search stops marks the vertex
            // as fixed.
            if (NOGENERALIZE[m * 2] == cx && NOGENERALIZE[m * 2 + 1] == cy)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes vertex k when the contour has more than three vertices, k is removable and k
        /// lies within m of segment i–j. The second seam call in generalize_object reads
        /// num_vertices after the first, so its indices reflect any removal.
        /// </summary>
        static void addition_test(VertexList VL, double m, List<double> NOGENERALIZE, int i, int j, int k)
        {
            if (VL.num_vertices > 3
                &&
                node_removable(NOGENERALIZE, VL, k)
                &&
                section_point_spheric_distance(VL.vertex[i], VL.vertex[j], VL.vertex[k]) <= m
                )
            {
                VL.RemoveVertex(k);
            }
        }

        /// <summary>
        /// True when vertex k lies exactly on one of the four edges of the box bx1..bx2 by
        /// by1..by2; vertices strictly inside or outside the box give false.
        /// </summary>
        static bool only_notjagged(VertexList VL, int k, double bx1, double by1, double bx2, double by2)
        {
            double V1x = VL.vertex[k].x;
            double V1y = VL.vertex[k].y;
            if (((V1x == bx1 || V1x == bx2) && V1y >= by1 && V1y <= by2) || ((V1y == by1 || V1y == by2) && V1x >= bx1 && V1x <= bx2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first fixed vertex after j, or the last index when none
        /// follows. Example: with five vertices and only index 3 fixed, j 0 gives 3; with none
        /// fixed it gives 4.
        /// </summary>
        static int find_next_nongeneralized(List<double> NOGENERALIZE, VertexList VL, int j)
        {

            int k = j + 1;
            for (; k < VL.num_vertices; k++)
            {
                if (!node_removable(NOGENERALIZE, VL, k))
                {
                    k++;
                    break;
                }
            }
            return k - 1;
        }

        /// <summary>
        /// The caller passes the indices swapped, so the walk starts at the later index j and moves
        /// toward k. The anchor k_orig grows a run while every skipped vertex stays within m, and
        /// the run's interior is removed when it ends. k_orig then moves to the vertex where the
        /// run ended, and the scan restarts two below it. Removals lie above k, so k stays valid.
        /// Returns the count removed.
        /// </summary>
        static int partial_generalization_backward(VertexList VL, double m, int j, int k, double bx1, double by1, double bx2, double by2)
        {
            int gener_counter = 0;
            int k_orig = j;
            int l;
            if (j - k <= 1)
            {
                return 0;
            }
            // l runs one beyond k, where the test counts as failed, so the last run is removed too,
            // unless the ring would keep fewer than three vertices besides its closing copy.
            for (l = k_orig - 2; l >= k - 1; l--)
            {

                if (l >= k && (bx2 == 200 || only_notjagged(VL, l + 1, bx1, by1, bx2, by2)))
                {

                    if (check_distances(VL, l, k_orig, m))
                    {

                        continue;
                    }
                }
                if (l < k && VL.num_vertices - (k_orig - k - 1) < 4)
                {
                    break;
                }
                l++;
                if (k_orig - 1 > l)
                {
                    gener_counter += (k_orig - l) - 1;
                    VL.RemoveVertices(l + 1, (k_orig - l) - 1);
                    k_orig -= (k_orig - l) - 1;
                }
                k_orig--;
                l = k_orig - 1;
            }
            return gener_counter;
        }
        /// <summary>
        /// Mirror of the backward walk: the anchor moves up from j, and k is lowered by each
        /// removal because later vertices shift down.
        /// </summary>
        static int partial_generalization_forward(VertexList VL, double m, int j, int k, double bx1, double by1, double bx2, double by2)
        {
            int gener_counter = 0;
            int k_orig = j;
            int l;
            if (k - j <= 1)
            {
                return 0;
            }
            // As backward, l runs one beyond k, so the last run is removed too.
            for (l = k_orig + 2; l <= k + 1; l++)
            {

                if (l <= k && (bx2 == 200 || only_notjagged(VL, l - 1, bx1, by1, bx2, by2)))
                {

                    if (check_distances(VL, k_orig, l, m))
                    {

                        continue;
                    }
                }
                if (l > k && VL.num_vertices - (k - k_orig - 1) < 4)
                {
                    break;
                }
                l--;
                if (l - 1 > k_orig)
                {
                    gener_counter += (l - k_orig) - 1;
                    VL.RemoveVertices(k_orig + 1, (l - k_orig) - 1);
                    k -= (l - k_orig) - 1;
                }
                k_orig++;
                l = k_orig + 1;
            }
            return gener_counter;
        }
        /// <summary>
        /// Compares the key x*200 + y of both end vertices, so each stretch is walked from the end
        /// with the smaller key, whatever the ring's index order. Example: j at (10,5) has key 2005
        /// and k at (9,50) has key 1850, so the walk starts at k.
        /// </summary>
        static int partial_gen_generalization(VertexList VL, double m, int j, int k, double bx1, double by1, double bx2, double by2)
        {
            /* by direction */
            if ((VL.vertex[k].x * 200.0 + VL.vertex[k].y) < (VL.vertex[j].x * 200.0 + VL.vertex[j].y))
            {
                return partial_generalization_backward(VL, m, k, j, bx1, by1, bx2, by2);
            }
            else
            {
                return partial_generalization_forward(VL, m, j, k, bx1, by1, bx2, by2);
            }
        }

        public static void generalize_object(Polynode o, double m, List<double> NOGENERALIZE, double bx1, double by1, double bx2, double by2, bool lazy)
        {
            for (int i = 0; i < o.num_contours; i++)
            {
                VertexList Vl = o.contour[i];
                int j;

                j = 0;
                if (!lazy || o.kind != MpwObject.POLYGON_INT)
                {
                    for (; Vl.num_vertices - j > 2; j++)
                    {
                        int k = j + 2;
                        // k grows while vertex k-1 passes the box test, is removable, and all
                        // vertices between j and k stay within m; the k-- below steps back to the
                        // last end that passed. Example: if j 0 passes up to k 4 and fails at 5,
                        // vertices 1 to 3 are removed. Old vertex 4 then becomes index 1, the next
                        // anchor.
                        for (; k < Vl.num_vertices && (bx2 == 200 || only_notjagged(Vl, k - 1, bx1, by1, bx2, by2)) && node_removable(NOGENERALIZE, Vl, k - 1)
                                && check_distances(Vl, j, k, m); k++)
                        {}
                        k--;
                        if (o.kind == MpwObject.POLYGON_INT)
                        {
                            // For polygons, k is pulled back until removing j+1..k-1 would leave
                            // at least three vertices.
                            for (; Vl.num_vertices - (k - j - 1) <= 2; k--)
                            {}
                        }

                        if (k - 1 > j)
                        {
                            Vl.RemoveVertices(j + 1, k - j - 1);
                        }

                    }
                    if (o.kind == MpwObject.POLYGON_INT)
                    {
                        addition_test(Vl, m, NOGENERALIZE, 0, Vl.num_vertices - 2, Vl.num_vertices - 1);
                        addition_test(Vl, m, NOGENERALIZE, 1, Vl.num_vertices - 1, 0);
                    }
                    continue;

                }
                /* it is a polygon */
                {
                    int o2;

                    // o2 stops at the first fixed vertex, or at num_vertices when every vertex is
                    // removable. In that case the plain greedy pass runs, without the seam tests.
                    for (o2 = 0; o2 < Vl.num_vertices && node_removable(NOGENERALIZE, Vl, o2); o2++)
                    {}
                    if (o2 == Vl.num_vertices)
                    {
                        for (; Vl.num_vertices - j > 2; j++)
                        {
                            int k = j + 2;
                            for (; k < Vl.num_vertices && (bx2 == 200 || only_notjagged(Vl, k - 1, bx1, by1, bx2, by2)) &&
                                node_removable(NOGENERALIZE, Vl, k - 1)
                                && check_distances(Vl, j, k, m); k++)
                            {}
                            k--;
                            if (o.kind == MpwObject.POLYGON_INT)
                            {
                                for (; Vl.num_vertices - (k - j - 1) <= 2; k--)
                                {}
                            }

                            if (k - 1 > j)
                            {
                                Vl.RemoveVertices(j + 1, k - j - 1);
                            }
                        }
                    }
                    else
                    {
                        // The ring is shifted by o2 and closed with a copy of its new vertex 0.
                        // The walk can then run from one fixed vertex to the next and end on that
                        // copy, which is removed afterwards.
                        if (o2 != 0) Vl.ShiftLeft(o2);
                        Vl.AddVertex(Vl.vertex[0].x, Vl.vertex[0].y);
                        j = 0;
                        int k;
                        do
                        {
                            // Each removal of gener_counter2 vertices pulls k back by the same
                            // amount, so j lands on the fixed vertex that ended the stretch. The
                            // loop stops at the closing copy, or once the ring, copy included, is
                            // down to four vertices.
                            k = find_next_nongeneralized(NOGENERALIZE, Vl, j);
                            int gener_counter2 = partial_gen_generalization(Vl, m, j, k, bx1, by1, bx2, by2);
                            k -= gener_counter2;
                            j = k;
                        } while (Vl.num_vertices > 4 && k < Vl.num_vertices - 1);

                        Vl.RemoveVertex(Vl.num_vertices - 1);
                    }
                }
            }
        }

    }

}
