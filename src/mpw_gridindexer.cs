/*
 * Covers the area of all points, polylines and polygons in the store with a regular grid and finds
 * the cells that at least one object's bounds touch. Create reads the grid origin and cell size,
 * and Parse reads the optional switches. Exec either writes the indices of the occupied cells to a
 * file as a comma separated list, or adds each occupied cell to the store as a rectangular
 * polygon, optionally tagged with its index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace mp.wiz
{
    class mpw_gridindexer : mpw_function
    {
        const string COMCHAR = "";
        const string COMSTRING = "-grid_indexer";
        const string COMNAME = "grid indexer";

        /// <summary>
        /// Grid origin and cell size: cell x_y spans origolon + x*steplon to origolon +
        /// (x+1)*steplon, and likewise in latitude with y.
        /// </summary>
        double origolat;
        double origolon;
        double steplat;
        double steplon;
        /// <summary>
        /// Extra name that receives the cell index on generated polygons.
        /// </summary>
        string cellindex;
        /// <summary>
        /// When set, indices go to this file and no polygons are created.
        /// </summary>
        string cellindexfile;

        public mpw_gridindexer(bool add)
            : base(add)
        {
        }

        public mpw_gridindexer()
            : base()
        {
        }

        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMCHAR))
            { return true; }

            if (s.Equals(COMSTRING))
            { return true; }

            return false;
        }

        public override bool IsLevelDependant()
        {
            return false;
        }

        /// <summary>
        /// Argument order is origin lat, origin lon, step lat, step lon. Both steps must be
        /// positive, because Exec divides by them to find cell indices.
        /// </summary>
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);

            mpw_gridindexer cres = new mpw_gridindexer();

            string[] d;

            if (arg == null || (d = arg.Split(',')).Length != 4)
            {
                throw new Exception("grid indexer: requires four comma separated values");
            }

            if (!ParseHelper.test_double(d[0], out cres.origolat) || !ParseHelper.test_double(d[1], out cres.origolon) || !ParseHelper.test_double(d[2], out cres.steplat) || !ParseHelper.test_double(d[3], out cres.steplon) || cres.steplon <= 0.0 || cres.steplat <= 0.0)
            {
                throw new Exception("grid indexer: requires four float value, the latter two must be greater than zero");
            }

            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return cres;
        }

        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;

            switch (sw)
            {
                case "-cellindex":
                    // A name containing '=' is rejected.
                    if (arg == null || arg.Contains('='))
                    {
                        throw new Exception("grid indexer: -cellindex reuires an extra name");
                    }

                    cellindex = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-cellindexfile":
                    if (arg == null)
                    {
                        throw new Exception("grid indexer: -cellindexfile reuires a file name");
                    }
                    cellindexfile = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                // Once -cellindexfile is set, any later switch this function does not know clears
                // cellindex; file mode creates no polygons anyway.
                default:
                    if (cellindexfile != null)
                    {
                        cellindex = null;
                    }
                    break;
            }
            return parsed;
        }

        public override int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg("grid indexer: indexing by grid ");

            StreamWriter cif = null;
            if (cellindexfile != null)
            {
                cif = new StreamWriter(new FileStream(cellindexfile, FileMode.Create));
            }

            // b is extended to cover the bounds of all POIs, polylines and polygons.
            Bounds b = new Bounds(true);
            b.Extend(s.bounds(MpwObject.POI_INT));
            b.Extend(s.bounds(MpwObject.POLYLINE_INT));
            b.Extend(s.bounds(MpwObject.POLYGON_INT));

            // Floor keeps cell edges aligned to the origin, and coordinates below or left of it
            // give negative indices. Example: origolon 0, steplon 0.5 and min x 1.2 give x0 = 2, a
            // cell starting at 1.0.
            int x0 = (int)Math.Floor((b.min.x - origolon) / steplon);
            int y0 = (int)Math.Floor((b.min.y - origolat) / steplat);
            int x1 = (int)Math.Floor((b.max.x - origolon) / steplon);
            int y1 = (int)Math.Floor((b.max.y - origolat) / steplat);

            bool firstone = false;
            List<Polynode> cells = new List<Polynode>();
            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    bool found = false;

                    Bounds q = new Bounds();
                    q.min.x = origolon + x * steplon;
                    q.min.y = origolat + y * steplat;
                    q.max.x = origolon + (1 + x) * steplon;
                    q.max.y = origolat + (1 + y) * steplat;

                    // A cell counts as occupied as soon as one object's bounding box is not
                    // disjoint from it. The test uses boxes rather than exact shapes and stops at
                    // the first hit.
                    foreach (int ikind in MpwObject.REAL_KINDS)
                    {
                        int na = s.mpw_object_get_kind_number(ikind);

                        for (int i = 0; i < na; i++)
                        {
                            MpwObject o = s.mpw_object_get_object(ikind, i);
                            if (!o.bounds.Disjunct(q))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (found)
                        { break; }
                    }

                    if (found)
                    {
                        if (cellindexfile != null)
                        {
                            // A comma goes before every index but the first. Example: cells 2_3
                            // and 2_4 give 2_3,2_4.
                            if (firstone)
                            {
                                cif.Write(',');
                            }
                            else
                            { firstone = true; }

                            cif.Write(x);
                            cif.Write('_');
                            cif.Write(y);
                        }
                        else
                        {
                            Polynode r = new Polynode(1);
                            r.kind = MpwObject.POLYGON_INT;

                            // Corners in order lower left, upper left, upper right, lower right.
                            VertexList vl = new VertexList(4);
                            vl.AddVertex(q.min);
                            vl.AddVertex(q.min.x, q.max.y);
                            vl.AddVertex(q.max);
                            vl.AddVertex(q.max.x, q.min.y);

                            r.AddContour(vl);

                            if (cellindex != null)
                            {
                                r.SetExtra(cellindex, x.ToString() + "_" + y.ToString());
                            }

                            cells.Add(r);
                        }
                    }
                }
            }

            // New cells are added only after the scan, so they never count as objects when later
            // cells are tested.
            if (cells.Count != 0)
            {
                s.polygons.AddRange(cells);
            }

            if (cif != null)
            { cif.Close(); }

            mpw_msgs.msg("done\n");
            return 0;
        }
    }
}
