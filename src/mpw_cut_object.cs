/*
 * Cuts every point, polyline and polygon of the store by one polygon read from a file and keeps
 * only what lies inside it. Create takes the file name; Parse sets the extra used to select the
 * polygon, the minimum part length and the hole mode. Exec reads the cutter and builds its
 * coordinate arrays once. It then passes each object through cut_object into a new store and moves
 * that store's three lists into s.
 */
using System;

namespace mp.wiz
{
    // -c or -cut
    /// <summary>
    /// Cuts the map by a polygon read from a file: points inside are kept, lines and polygons are
    /// replaced by their parts inside, everything outside is dropped.
    /// </summary>
    class mpw_cut_object : mpw_function
    {
        const String COMCHAR = "-c";
        const String COMSTRING = "-cut";
        const String COMNAME = "cut";

        /// <summary>
        /// When given, this is passed with the file name to read_one_polygon.
        /// </summary>
        String polygon_filename = null;
        String polygon_extra = null;
        /// <summary>
        /// Line parts shorter than this many metres are dropped by mpw_linec.cutelement; 0 keeps
        /// every part.
        /// </summary>
        double minlength = 0;
        bool use_mapedit_holes = false;

        public mpw_cut_object(bool add)
            : base(add)
        {
        }

        public mpw_cut_object()
            : base()
        {
        }

        override public bool IsItsCommand(String s)
        {
            if (s.Equals(COMCHAR))
                return true;

            if (s.Equals(COMSTRING))
                return true;

            return false;
        }

        override public bool IsLevelDependant()
        {
            return false;
        }

        override public mpw_function Create(String sw, String arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);

            // The file name is the step's own argument and cannot be omitted.
            if (arg == null)
                throw (new Exception(COMNAME + ": requires a polygon file name"));

            mpw_cut_object c = new mpw_cut_object();
            c.polygon_filename = arg;
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return c;
        }

        override public int Parse(String sw, String arg)
        {
            int ret = PARSE_NOPE;

            switch (sw)
            {
                case "-C":
                case "-polygon_name":
                    if (arg == null)
                        throw (new Exception(COMNAME + ": -C requires an .mp extra line"));

                    polygon_extra = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-z":
                case "-dont_create_short_polylines":
                    if (arg == null || !ParseHelper.test_double(arg, out minlength))
                        throw (new Exception(COMNAME + ": -z requires a length in metres"));

                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-T":
                case "-detect_holes_as_mapedit_do":
                    // This is passed to BringHolesToBack for polygons produced by clipping.
                    use_mapedit_holes = true;
                    ret = PARSE_OK;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns a new object of obj's kind, level and extras holding the part of obj inside the
        /// cutter, or null when nothing is left; obj is not changed. xs and ys are the cutter's
        /// rings as mpw_pip.gpc_polygon2array gives them. The other flags and numbers are not
        /// used.
        /// </summary>
        public static MpwObject cut_object(Polynode cutter, MpwObject obj, bool p3, double[] xs, double[] ys, bool p6, bool p7, double minlength, byte decimals, bool use_mapedit_holes, bool cutinfo, double c1, double c2, double c3, double c4, bool p16, object p17)
        {
            // A point is kept only if no cutter contour gives 0 from is_in_contour and
            // is_in_polygon_x over the rings in xs, ys gives 1; a kept point is returned as a new
            // copy.
            if (obj.kind == MpwObject.POI_INT)
            {
                Point p = (Point)obj;
                for (int ci = 0; ci < cutter.num_contours; ci++)
                    if (mpw_pip.is_in_contour(p.position, cutter.contour[ci]) == 0)
                        return null;
                if (mpw_pip.is_in_polygon_x(p.position, xs, ys) == 1)
                    return new Point(p);
                return null;
            }

            Polynode o = (Polynode)obj;
            Polynode ret;

            if (obj.kind == MpwObject.POLYLINE_INT)
            {
                // Each contour of o appends its inside parts to ret as separate contours, so one
                // line can yield several.
                ret = new Polynode(o);
                for (int ci = 0; ci < o.num_contours; ci++)
                    mpw_linec.cutelement(o.contour[ci], cutter, ret, false, xs, ys, false, false, minlength, decimals, false, false, null);
            }
            else
            {
                // Polygons are intersected with the cutter through Clipper using even-odd filling,
                // then rounded to decimals before holes are reordered.
                ret = GpcWrapper.Clip(GpcOperation.Intersection, o, cutter);
                ret.RoundNodes(decimals);
                ret.BringHolesToBack(use_mapedit_holes);
            }

            // An object lying wholly outside the cutter leaves no contour and gives null, which
            // Exec skips.
            if (ret.num_contours == 0)
                return null;

            return ret;
        }

        override public int Exec(mpw_store s, run_result rr)
        {
            int i;
            double[] pxs = null, pys = null;

            mpw_msgs.msg(COMNAME + ": cutting by polygon " + polygon_filename + "...");

            Polynode plg = mpw_mpio.read_one_polygon(polygon_filename, polygon_extra, decimals);
            if (plg == null || plg.num_contours == 0)
                throw (new Exception(COMNAME + ": no polygon found in " + polygon_filename));

            // The cutter's rings are flattened once here and reused for every object tested below.
            mpw_pip.gpc_polygon2array(plg, ref pxs, ref pys, true);

            mpw_store ns = new mpw_store();
            // ki doubles on each step, so only the kind values reached by doubling from POI_INT up
            // to POLYGON_INT are visited.
            for (sbyte ki = MpwObject.POI_INT; ki <= MpwObject.POLYGON_INT; ki *= 2)
            {
                for (i = 0; i < s.mpw_object_get_kind_number(ki); i++)
                {
                    MpwObject o = s.mpw_object_get_object(ki, i);
                    MpwObject c = cut_object(plg, o, false, pxs, pys, false, false, minlength, decimals, use_mapedit_holes, false, 0, 0, 0, 0, false, null);
                    if (c != null)
                        ns.mpw_store_add(c);
                }
            }

            // Only these three lists are replaced; the headers, restrictions and others of s stay
            // as they were.
            s.pois = ns.pois;
            s.polylines = ns.polylines;
            s.polygons = ns.polygons;

            // Cut lines get new ends and vertices, so routing, external info and dontdrops are
            // marked as no longer valid.
            rr.routing_destroyed = rr.externalinfo_destroyed = rr.dontdropskey_destroyed = true;

            mpw_msgs.msg("done\n");

            return 0;
        }
    }
}
