/*
 * Writes a store's polylines and polygons as jVectorMap-style JSON map data, with one SVG path
 * string per object, keyed and named by two of its extras. The bounds of all these objects are
 * gathered first, because transform scales every vertex against them into a box of the given
 * width. The height follows from the bounds' aspect ratio. The number of paths written is
 * returned.
 */
using System.IO;
using System.Text;

namespace mp.wiz
{
    class JVectorMapWriter
    {
        public static int WriteStore(Stream file, mpw_store mpw_storeInMemory, string key_extra, string name_extra, int width, string projection, bool insets)
        {

            int c = 0;
            Bounds bounds;
            int i, j;
            MpwObject pp;
            // Used only to write code and name as quoted JSON string literals.
            System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();

            // compute topleft and bottomright points of our data
            // this is supposed to cover whole file, for jvectormap insets can be used
            bounds = new Bounds(true);
            // The bounds grow by each object's own bounds; points of interest take no part.
            foreach (sbyte kind in new sbyte[] { MpwObject.POLYLINE_INT, MpwObject.POLYGON_INT })
            {
                int n = mpw_storeInMemory.mpw_object_get_kind_number(kind);
                if (n != 0)
                {
                    for (i = 0; i < n; i++)
                    {
                        pp = mpw_storeInMemory.mpw_object_get_object(kind, i);
                        bounds.Extend(pp.bounds);
                    }
                }
            }

            // maxheight is actually maxheight, software should compute proper height using proportion of width
            double maxheight = bounds.YDiff * width / bounds.XDiff;

            // do write physically
            using (StreamWriter stw = new StreamWriter(file, System.Text.Encoding.UTF8))
            {

                stw.WriteLine("{\"paths\":{");

                foreach (sbyte kind in new sbyte[] { MpwObject.POLYLINE_INT, MpwObject.POLYGON_INT })
                {
                    int n = mpw_storeInMemory.mpw_object_get_kind_number(kind);
                    if (n != 0)
                    {
                        for (i = 0; i < n; i++)
                        {
                            // c counts paths already written across both kinds, so a comma goes
                            // before every path except the first.
                            if (c > 0) stw.Write(",");

                            pp = mpw_storeInMemory.mpw_object_get_object(kind, i);

                            string name = pp.GetExtra(name_extra);
                            string code = pp.GetExtra(key_extra);

                            // The code and name go in as JSON strings, a missing extra as "".
                            stw.Write("{0}:{{\"name\":{1},\"path\":\"", json.Serialize(code ?? ""), json.Serialize(name ?? ""));

                            // All contours of an object share one path string. Each contour starts
                            // a subpath with M at its first vertex and continues with L, and a
                            // single Z ends the whole string.
                            foreach (VertexList vl in pp.contour)
                            {
                                double x, y;
                                transform(vl[0], bounds, width, maxheight, out x, out y);

                                stw.Write("M{0},{1} ", x.ToString("F2"), y.ToString("F2"));

                                for (j = 1; j < vl.num_vertices; j++)
                                {
                                    transform(vl[j], bounds, width, maxheight, out x, out y);
                                    stw.Write("L{0},{1} ", x.ToString("F2"), y.ToString("F2"));
                                }
                            }

                            stw.WriteLine("Z\"}");
                            c++;
                        }
                    }
                }
                stw.WriteLine("},");
                stw.WriteLine("\"width\": {0},", width);
                // height = YDiff × width / XDiff; for example, data 10 units wide and 5 tall with
                // width 800 gives 400.
                stw.WriteLine("\"height\": {0},", maxheight);
                stw.WriteLine("\"projection\":{{\"type\":\"{0}\"}}", projection);
                if (insets)
                {
                    // insets are used to compute bounding boxes etc
                    stw.Write(", \"insets\": [{{\"top\": 0, \"left\": 0, \"width\": {0}, \"height\": {1}, \"bbox\":", width, maxheight);
                    // The bbox holds the data bounds in source coordinates, not the scaled ones.
                    stw.WriteLine("[{{\"x\": {0}, \"y\": {1} }}, {{\"x\": {2}, \"y\": {3} }}] }}]", bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);

                }
                stw.WriteLine("}");

            }
            return c;
        }


        /// <summary>
        /// Scales a vertex linearly from the bounds' minimum into 0..width and 0..height. For
        /// example, with min x 10, XDiff 10 and width 800, x = 15 maps to 400. y is flipped because
        /// SVG y grows downward, so a vertex at the minimum y lands at height.
        /// </summary>
        static void transform(Vertex v, Bounds b, double width, double height, out double x, out double y)
        {
            // untransformed coordinates are in range [minx, xdiff], [miny, ydiff]
            x = (v.x - b.min.x) * width / b.XDiff;
            double ynew = (v.y - b.min.y) * height / b.YDiff;
            // also turn the y axis
            y = height - ynew;
        }
    }
}
