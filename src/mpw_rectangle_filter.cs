/*
 * Keeps only the objects that meet a set of rectangles or a polygon read from a file, and discards
 * or moves aside the rest. Create picks the mode from its argument: a leading ! names a polygon
 * file, a leading @ names a file of rectangle quartets, an empty string gives one default Bounds,
 * and anything else is parsed as quartets. Exec moves each matching object into a temporary store,
 * deals with the leftovers, then installs the matches as the main object sets.
 */
using System;
using System.IO;

namespace mp.wiz
{
    // -4 or  -rectangle_filter
    class mpw_rectangle_filter : mpw_function
    {
        const String COMCHAR = "-4";
        const String COMSTRING = "-rectangle_filter";
        const String COMNAME = "rectangle/polygon filter";

        /// <summary>
        /// Rectangles with y as latitude and x as longitude, filled by Create in rectangle mode. In
        /// polygon mode Exec replaces this with a single default entry so that its outer loop runs
        /// once.
        /// </summary>
        Bounds[] rs;
        bool inclusive = false;		// do not remove objects, simply 'flag them' as _other
        bool bound_check = false;	// only check the bounds from other level types (simple, fast)
        bool bound_check_intersection = false; // only check the intersection from other types (simple,fast,larger)
        /// <summary>
        /// polygon_filename switches Exec to polygon mode. polygon_extra is passed to
        /// read_one_polygon along with the file name.
        /// </summary>
        String polygon_filename = null;
        String polygon_extra = null;

        public mpw_rectangle_filter(bool add)
            : base(add)
        {
        }

        public mpw_rectangle_filter()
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

            if (arg == null)
                throw (new Exception("rectangle/polygon filter: requires an argument, check documentation"));

            mpw_rectangle_filter r = new mpw_rectangle_filter();

            // The polygon file is read only in Exec, so a bad path shows up there rather than
            // here.
            if (arg.Length > 0 && arg[0] == '!')
            {
                r.polygon_filename = arg.Substring(1);
                parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                return r;
            }

            // Rectangle text may come from a file. Its whole content is then parsed exactly like
            // an inline argument, so the file's values must be comma-separated too.
            if (arg.Length > 0 && arg[0] == '@')
            {
                arg = arg.Substring(1);
                FileStream fs = File.Open(arg, FileMode.Open, FileAccess.Read);
                if (fs == null)
                {
                    parsed = PARSE_ARG_ERROR;
                    throw new Exception("rectangle/polygon filter: cannot open input file:" + arg);
                }
                StreamReader ccin = new StreamReader(fs);
                arg = ccin.ReadToEnd();
                ccin.Close();
            }

            bool bad = false;
            String[] rss = arg.Split(new char[] { ',' });
            // Each group of four values is one rectangle in the order minlat,minlon,maxlat,maxlon.
            // For example, '47.0,19.0,47.5,19.5' gives min.y 47.0, min.x 19.0, max.y 47.5 and
            // max.x 19.5. A value count not divisible by four is rejected.
            if ((rss.Length % 4) == 0 && arg.Length > 0)
            {
                r.rs = new Bounds[rss.Length / 4];
                for (int i = 0; i < (rss.Length / 4); i++)
                {
                    if (!ParseHelper.test_double(rss[i * 4], out r.rs[i].min.y) ||
                         !ParseHelper.test_double(rss[(i * 4) + 1], out r.rs[i].min.x) ||
                         !ParseHelper.test_double(rss[(i * 4) + 2], out r.rs[i].max.y) ||
                         !ParseHelper.test_double(rss[(i * 4) + 3], out r.rs[i].max.x))
                    {
                        // Here bad marks a parse error: a value that is not a number, or a
                        // rectangle with zero or negative width or height.
                        bad = true;
                        break;
                    }
                    if (r.rs[i].min.x >= r.rs[i].max.x || r.rs[i].min.y >= r.rs[i].max.y)
                    {
                        bad = true;
                        break;
                    }
                }
            }
            else
                if (arg.Length == 0)
            {
                // An empty argument, given inline or from an @ file, yields a single Bounds(true)
                // as the only filter area.
                r.rs = new Bounds[1];
                Bounds b = new Bounds(true);
                r.rs[0] = b;
            }
            else
                bad = true;

            if (bad)
            {
                parsed = PARSE_ARG_ERROR;
                throw (new Exception("rectangle/polygon filter: requires one or more minlat,minlon,maxlat,maxlon quartets separated by comma"));
            }

            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return r;
        }

        override public int Parse(String sw, String arg)
        {
            int ret = PARSE_NOPE;

            switch (sw)
            {
                case "-i":
                case "-inclusive":
                    inclusive = true;
                    ret = PARSE_OK;
                    break;

                case "-B":
                case "-bound_check":
                    ret = PARSE_OK;
                    bound_check = true;
                    break;

                case "-bound_check_intersection":
                    ret = PARSE_OK;
                    // Intersection mode also sets bound_check, because Exec reads
                    // bound_check_intersection only inside the bound_check branch.
                    bound_check = bound_check_intersection = true;
                    break;

                case "-C":
                case "-polygon_name":
                    if (arg == null)
                        throw (new Exception("rectangle/polygon filter: -C requires an .mp extra line"));

                    polygon_extra = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Tests each rectangle in turn against the objects still left in s, so an object matched
        /// by one rectangle is moved once and is not tested again. Matches go into ns. Afterwards
        /// whatever remains is either removed or, with -inclusive, moved to the others set, and the
        /// arrays of ns become the store's main sets.
        /// </summary>
        override public int Exec(mpw_store s, run_result rr)
        {
            int i, ci;
            sbyte ki;
            mpw_store ns = new mpw_store();
            bool ret = false;
            Polynode plg = null, pl;
            double[] pxs = null, pys = null;
            bool poly = (polygon_filename != null);

            if (poly)
            {
                mpw_msgs.msg("rectangle/polygon filter: filtering by polygon intersection...");
                // Bound checking works only with rectangles, so polygon mode always uses the exact
                // geometric tests.
                bound_check = false;
                pl = mpw_mpio.read_one_polygon(polygon_filename, polygon_extra, decimals);
                // An unreadable or empty polygon ends the function early and leaves the store
                // untouched.
                if (pl == null || pl.num_contours == 0)
                {
                    mpw_msgs.msg("rectangle/polygon filter: WARNING: empty polygon, function aborted");
                    return 0;
                }
                rs = new Bounds[1];
                plg = pl;
                // pxs and pys are the flattened polygon that the point-in-polygon test and the
                // polyline cutter use.
                mpw_pip.gpc_polygon2array(plg, ref pxs, ref pys, true);
            }
            else
                mpw_msgs.msg("rectangle/polygon filter: filtering by rectangle(s) intersection" + (bound_check ? " (by bound checking)" : "") + " ...");

            for (int k = 0; k < rs.Length; k++)
            {
                if (!poly)
                {
                    // Builds the rectangle as a four-corner contour, so rectangles go through the
                    // same clipping code as a polygon file.
                    VertexList l = new VertexList();
                    plg = new Polynode();
                    l.AddVertex(rs[k].min.x, rs[k].min.y);
                    l.AddVertex(rs[k].min.x, rs[k].max.y);
                    l.AddVertex(rs[k].max.x, rs[k].max.y);
                    l.AddVertex(rs[k].max.x, rs[k].min.y);
                    plg.AddContour(l);
                    mpw_pip.gpc_polygon2array(plg, ref pxs, ref pys, true);
                }
                // i advances only when the POI stays, because removing index i shifts the next
                // object into that slot.
                for (i = 0; i < s.num_pois; )
                {
                    Point p = s.pois[i];
                    if (mpw_pip.is_in_polygon_x(p.position, pxs, pys) == 1)
                    {
                        s.mpw_store_remove(MpwObject.POI_INT, i);
                        ns.mpw_store_add(p);
                    }
                    else
                        i++;
                }

                sbyte[] kds = { MpwObject.POLYLINE_INT, MpwObject.POLYGON_INT };
                foreach (sbyte kd in kds)
                {
                    // The loop limit is read again on each pass because removals shrink the set
                    // being walked.
                    for (i = 0; i < ((kd == MpwObject.POLYLINE_INT) ? s.num_polylines : s.num_polygons); )
                    {
                        bool ok = false;

                        Polynode p = (kd == MpwObject.POLYLINE_INT) ? s.polylines[i] : s.polygons[i];

                        if (!bound_check)
                        {
                            Polynode np;

                            if (kd == MpwObject.POLYLINE_INT)
                            {
                                Polynode npl = new Polynode();
                                for (ci = 0; ci < p.num_contours; ci++)
                                {
                                    // The cut pieces only decide whether the polyline is a hit;
                                    // the object itself is moved whole. The first contour that
                                    // produces a piece ends the search.
                                    mpw_linec.cutelement(p.contour[ci], plg, npl, false, pxs, pys, false, false, 0, decimals, false, false, null);
                                    if (npl.num_contours > 0)
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                                npl = null;
                            }
                            else
                            {
                                // A polygon counts as a hit when its GPC intersection with the
                                // filter area has at least one contour.
                                np = GpcWrapper.Clip(GpcOperation.Intersection, p, plg);
                                ok = (np != null && np.num_contours > 0);
                            }

                            np = null;
                        }
                        else
                            if (bound_check_intersection)
                            ok = !rs[k].Disjunct(p.bounds);
                        else
                            ok = rs[k].Contains(p.bounds);

                        if (ok)
                        {
                            s.mpw_store_remove(kd, i);
                            ns.mpw_store_add(p);
                        }
                        else
                            i++;
                    } // for all obj in kd
                }
                pys = pxs = null;
            }

            // handle inclusive and routing data removal
            for (ki = MpwObject.POI_INT; ki <= MpwObject.POLYGON_INT; ki *= 2)
            {
                // Each pass takes index 0, so this drains every object that matched no area.
                // Removing a polyline marks routing and external info as destroyed. With
                // -inclusive nothing is removed, so those flags stay untouched.
                while (s.mpw_object_get_kind_number(ki) > 0)
                {
                    if (!inclusive)
                    {
                        s.mpw_store_remove(ki, 0);
                        if (ki == MpwObject.POLYLINE_INT)
                            ret = true;
                    }
                    else
                    {
                        MpwObject o = s.mpw_object_get_object(ki, 0);
                        s.mpw_store_remove(ki, 0);
                        s.mpw_store_add_other(o);
                    }
                }
            }

            // The matched objects become the store's main sets. In inclusive mode the unmatched
            // ones now sit in others.
            s.pois = ns.pois;
            s.polylines = ns.polylines;
            s.polygons = ns.polygons;

            if (ret)
                rr.externalinfo_destroyed = rr.routing_destroyed = true;

            if (poly)
            {
                pys = pxs = null;
                plg = pl = null;
            }

            mpw_msgs.msg("done\n");

            return 0;
        }
    }
}
