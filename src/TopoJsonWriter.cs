/*
 * Serialises a whole store as one TopoJSON topology in UTF-8. A quantizing transform is derived
 * from the store bounds and a decimal count. Every polyline and polygon contour is then written as
 * a delta-encoded arc while vlmap records its arc index. A second pass writes one
 * GeometryCollection whose line and polygon geometries refer to those indexes and whose points
 * carry quantized coordinates. The JSON is assembled by hand from string templates, so the commas
 * each writer emits depend on the call order in WriteStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace mp.wiz
{
    class TopoJsonWriter
    {
        const string header = @"
{
  ""type"": ""Topology"",
";
        const string footer = @"}";

        /// <summary>
        /// Passed through string.Format, so literal braces are doubled here, unlike in the
        /// unformatted header and footer templates.
        /// </summary>
        const string interdata = @"
  ""objects"": {{
    ""{0}"": {{
      ""type"": ""GeometryCollection"",
      ""geometries"": [
";

        const string interdatafooter = @"
	  ]
	}
  }
";

        const string transform = @"
	""transform"": {{
		""scale"": [
			{0},
			{1}
		],
		""translate"": [
			{2},
			{3}
		]
	}}
";

        /// <summary>
        /// Escapes property keys and values as JSON strings.
        /// </summary>
        static JavaScriptSerializer s = new JavaScriptSerializer();

        class QTransform
        {
            public double SX {get; }
            public double SY { get; }
            public double TX { get; }
            public double TY { get; }

            public QTransform(double sx, double sy, double tx, double ty)
            {
                this.SX = sx;
                this.SY = sy;
                this.TX = tx;
                this.TY = ty;
            }

            /// <summary>
            /// Maps a coordinate to whole grid steps from the translate origin, rounding half to
            /// even as Math.Round does by default. With scale 0.01 and origin 10, x = 10.237
            /// becomes 24.
            /// </summary>
            public Vertex Transform(Vertex absolute)
            {
                double x2 = Math.Round((absolute.x - TX) / SX);
                double y2 = Math.Round((absolute.y - TY) / SY);
                return new Vertex(x2,y2);
            }

            /// <summary>
            /// Inverse of Transform, exact only up to the rounding.
            /// </summary>
            public Vertex UnTransform(Vertex quantized)
            {
                var x = quantized.x * SX + TX;
                var y = quantized.y * SY + TY;
                return new Vertex(x, y);
            }

        }

        static void WriteHeader(StreamWriter sw)
        {
            sw.Write(header);
        }

        static void WriteFooter(StreamWriter sw)
        {
            sw.Write("}");
        }

        static void WriteTransform(StreamWriter sw, QTransform t)
        {
            sw.Write(string.Format(transform, t.SX, t.SY, t.TX, t.TY));
        }

        /// <summary>
        /// The leading comma separates the arcs member from the transform object written before it.
        /// </summary>
        static void WriteArcsHeader(StreamWriter sw)
        {
            sw.WriteLine(",\"arcs\":[");
        }

        static void WriteArcsFooter(StreamWriter sw)
        {
            sw.WriteLine("],");
        }

        static void WritePos(StreamWriter sw, Vertex v)
        {
            sw.Write("[");
            sw.Write(v.x);
            sw.Write(",");
            sw.Write(v.y);
            sw.Write("]");
        }

        /// <summary>
        /// The first position is absolute; each later one is the difference from the previous
        /// quantized position, so [5,5],[7,5],[7,8] is written as [5,5],[2,0],[0,3]. A polygon arc
        /// gets one more delta back to its start, here [-2,-3], which closes the ring. firstarc
        /// suppresses the separating comma.
        /// </summary>
        static void WriteArc(StreamWriter sw, VertexList vl, QTransform t, bool firstarc, 
            bool polygon)
        {
            if (!firstarc)
            {
                sw.Write(",");
            }
            sw.Write("[");
            Vertex prev = t.Transform(vl[0]);
            WritePos(sw, prev);
            for (int n = 1; n < vl.num_vertices; ++n)
            {
                sw.Write(",");
                var trans = t.Transform(vl[n]);
                WritePos(sw, trans - prev);
                prev = trans;
            }
            if (polygon)
            {
                sw.Write(",");
                var trans = t.Transform(vl[0]);
                WritePos(sw, trans - prev);
            }
            sw.WriteLine("]");
        }

        static void WriteInterData(StreamWriter sw, string objectsName)
        {
            sw.Write(string.Format(interdata, objectsName));
        }

        static void WriteInterDataFooter(StreamWriter sw)
        {
            sw.Write(interdatafooter);
        }

        /// <summary>
        /// A properties object, with a trailing comma for the member that follows, is written only
        /// if at least one value is non-empty. Once written, it includes every pair, empty ones
        /// too.
        /// </summary>
        static void WriteProperties(StreamWriter sw, MpwObject o)
        {
            int numexists = 0;
            foreach(var kv in o)
            {
                if (!string.IsNullOrEmpty(kv.Value)){
                    ++numexists;
                }
            }
            if (numexists > 0)
            {
                sw.Write("\"properties\": {");
                int n = 0;
                foreach (var kv in o)
                {
                    if (n > 0)
                    {
                        sw.Write(",");
                    }
                    sw.Write(s.Serialize(kv.Key));
                    sw.Write(":");
                    sw.Write(s.Serialize(kv.Value));
                    ++n;
                }
                sw.Write("},");
            }
        }

        public static int WriteStore(Stream f, mpw_store s, int decs, bool useemptyatt, string[] mand_atts,
            string objectsName)
        {
            StreamWriter sw = new StreamWriter(f, System.Text.Encoding.UTF8);
            WriteHeader(sw);
            // The scale is 10 to the power of -decs, so decs 3 gives 0.001. The translate origin
            // is the minimum corner of the store's bounds.
            double sx = 1.0/Math.Pow(10.0, decs);
            double sy = sx;
            double tx, ty;
            Bounds b = s.bounds();
            tx = b.min.x;
            ty = b.min.y;
            QTransform t = new QTransform(sx, sy, tx, ty);
            WriteTransform(sw, t);
            // mapping of vertex-lists to arc indices
            Dictionary<VertexList, int> vlmap = new Dictionary<VertexList, int>();
            int an = 0; // arc number
            WriteArcsHeader(sw);
            // write polygons and polylines to arcs structure
            foreach(var kind in new[] { MpwObject.POLYLINE_INT, MpwObject.POLYGON_INT })
            {
                int n = s.mpw_object_get_kind_number(kind);
                if (n == 0)
                {
                    continue;
                }
                for (int i = 0; i < n; ++i)
                {
                    var p = (Polynode)s.mpw_object_get_object(kind, i);
                    // A LineString refers to exactly one arc index, so a polyline with several
                    // contours cannot be expressed and aborts the export.
                    if (p.kind == MpwObject.POLYLINE_INT && p.num_contours > 1)
                    {
                        throw new InvalidOperationException("TopoJsonWriter: polyline has multiple contours");
                    }
                    foreach(var vl in p.contour)
                    {
                        WriteArc(sw, vl, t, an==0, p.kind==MpwObject.POLYGON_INT);
                        // Dictionary.Add throws if the same contour is mapped twice.
                        vlmap.Add(vl, an++);
                    }
                }
            }
            WriteArcsFooter(sw);
            int wrote = 0;
            WriteInterData(sw, objectsName);
            foreach (var k in MpwObject.REAL_KINDS)
            {
                int n = s.mpw_object_get_kind_number(k);
                if (n == 0)
                {
                    continue;
                }
                for (int i = 0; i < n; ++i)
                {
                    // Every geometry after the first is preceded by a comma.
                    if (wrote > 0)
                    {
                        sw.Write(",");
                    }
                    var o = s.mpw_object_get_object(k, i);
                    sw.Write("{\"type\":\"");
                    switch (o.kind)
                    {
                        case MpwObject.POI_INT: sw.Write("Point"); break;
                        case MpwObject.POLYLINE_INT: sw.Write("LineString"); break;
                        case MpwObject.POLYGON_INT: sw.Write("Polygon"); break;
                    }
                    sw.Write("\",");
                    WriteProperties(sw, o);
                    if (o is Polynode)
                    {
                        Polynode p = (Polynode)o;
                        sw.Write("\"arcs\":[");
                        for (int n2 = 0; n2 < p.num_contours; ++n2)
                        {
                            VertexList vl = p.contour[n2];
                            int an2 = vlmap[vl];
                            if (n2 > 0)
                            {
                                sw.Write(",");
                            }
                            // A LineString lists its arc index directly. Each polygon contour
                            // becomes its own ring, an array holding one arc index, for example
                            // [[3],[4]].
                            if (p.kind == MpwObject.POLYLINE_INT)
                            {
                                sw.Write(an2);
                            }
                            else
                            {
                                sw.Write($"[{an2}]");
                            }
                        }
                        sw.Write("]");
                    }
                    else
                    {
                        Point p = (Point)o;
                        // Points skip the arcs and store their quantized position as coordinates.
                        var pos = t.Transform(p.position);
                        sw.Write("\"coordinates\":");
                        WritePos(sw, pos);
                    }
                    sw.Write("}");
                    sw.Write(Environment.NewLine);
                    ++wrote;
                }
            }
            WriteInterDataFooter(sw);
            WriteFooter(sw);
            // Closing the writer flushes it and, by StreamWriter's default, also closes the stream
            // passed in. The return value is the number of geometries written.
            sw.Close();
            return wrote;
        }
    }
}
