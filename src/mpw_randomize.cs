/*
 * Moves every vertex of every object in the store by an independent random offset of up to the
 * given distance on each axis. Create parses that distance as the function's only argument, and
 * Exec applies the shifts and then recomputes each object's bounds.
 */
using System;

namespace mp.wiz
{
    // -~ or  -randomize
    class mpw_randomize : mpw_function
    {
        const String COMCHAR = "-~";
        const String COMSTRING = "-randomize";
        const String COMNAME = "randomize";

        double distance;

        public mpw_randomize(bool add)
            : base(add)
        {
        }

        public mpw_randomize()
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

        /// <summary>
        /// The distance is required, and a missing or non-numeric argument throws. The value is
        /// stored on the new instance, not on the prototype.
        /// </summary>
        override public mpw_function Create(String sw, String arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);

            mpw_randomize r = new mpw_randomize();

            if (arg == null || !ParseHelper.test_double(arg, out r.distance))
                throw (new Exception("randomize: requires a positive numeric value"));

            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return r;
        }

        override public int Parse(String sw, String arg)
        {
            return PARSE_NOPE;
        }

        override public int Exec(mpw_store s, run_result rr)
        {
            mpw_msgs.msg("randomize: randomizing nodes... ");

            foreach (sbyte kd in MpwObject.REAL_KINDS)
            {

                for (int i = 0; i < s.mpw_object_get_kind_number(kd); i++)
                {
                    MpwObject o = s.mpw_object_get_object(kd, i);
                    for (int ci = 0; ci < o.num_contours; ci++)
                    {
                        VertexList l = o.contour[ci];
                        for (int cv = 0; cv < l.num_vertices; cv++)
                        {
                            // Maps each drand() draw d to d*2*distance - distance, which centres
                            // the shift on zero. With distance 0.001, a draw of 0.75 gives
                            // +0.0005. x and y use separate draws.
                            double erx = (mpw_math.drand() * distance * 2.0 - distance);
                            double ery = (mpw_math.drand() * distance * 2.0 - distance);
                            double nx = l.vertex[cv].x + erx;
                            double ny = l.vertex[cv].y + ery;
                            // A POI is moved through SetPosition so that its position follows the
                            // shift. Other kinds update the contour vertex in place.
                            if (o.kind == MpwObject.POI_INT)
                                ((Point)o).SetPosition(nx, ny);
                            else
                                l.SetVertex(cv, nx, ny);
                        }
                    }
                    // Bounds are refreshed after all contours have moved, so later bound checks
                    // see the new extent.
                    o.CalculateBounds();
                }
            }
            mpw_msgs.msg("done\n");

            return 0;
        }
    }
}
