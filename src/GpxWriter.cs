/*
 * Serializes a store to GPX 1.1. Points of interest become wpt elements, then polylines, and
 * polygons when asked for, become trk elements with one trkseg per contour. WriteAtts turns an
 * object's extras into child elements using the same keys the reader fills, such as "name",
 * "desc", "link" and "gpx_type". WriteStore returns the number of wpt and trk elements written, or
 * 0 without writing anything when there is nothing to write.
 */
using System.Text;
using System.IO;

namespace mp.wiz
{
    class GpxWriter
    {
        /// <summary>
        /// Writes optional child elements from the object's extras; ele, time and sym are written
        /// only for points of interest. name and desc go inside CDATA unescaped, while every other
        /// value passes through XmlSpecialChars.
        /// </summary>
        private static void WriteAtts(StreamWriter st, MpwObject o)
        {
            string val;

            if (o.kind == MpwObject.POI_INT)
            {
                if ((val = o.GetExtra("ele")) != null)
                    st.Write("<ele>" + XmlHelper.XmlSpecialChars(val) + "</ele>\n");
                if ((val = o.GetExtra("time")) != null)
                    st.Write("<time>" + XmlHelper.XmlSpecialChars(val) + "</time>\n");
            }
            if ((val = o.GetExtra("name")) != null)
                st.Write("<name><![CDATA[" + val + "]]></name>\n");
            if ((val = o.GetExtra("desc")) != null)
                st.Write("<desc><![CDATA[" + val + "]]></desc>\n");
            if ((val = o.GetExtra("link")) != null)
                st.Write("<link href=\"" + XmlHelper.XmlSpecialChars(val) + "\"/>\n");
            if (o.kind == MpwObject.POI_INT)
            {
                if ((val = o.GetExtra("sym")) != null)
                    st.Write("<sym>" + XmlHelper.XmlSpecialChars(val) + "</sym>\n");
            }
            if ((val = o.GetExtra("gpx_type")) != null)
                st.Write("<type>" + XmlHelper.XmlSpecialChars(val) + "</type>\n");

        }

        public static int WriteStore(Stream file, mpw_store mpw_storeInMemory, bool gpx_writepolygons)
        {

            // With nothing to write, the method returns 0 before any StreamWriter exists, so the
            // stream receives no bytes at all.
            if (mpw_storeInMemory.num_pois + mpw_storeInMemory.num_polylines + (gpx_writepolygons ? mpw_storeInMemory.num_polygons : 0) == 0) return 0;
            StreamWriter st = new StreamWriter(file, System.Text.Encoding.UTF8);
            // "F6" writes six decimals, e.g. 14.5 becomes 14.500000.
            string format = "F6";
            Polynode pp;
            Point p;
            int i, j, n = 0;
            st.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>\n");
            st.Write("<gpx xmlns=\"http://www.topografix.com/GPX/1/1\" creator=\"" + Version.getSignature() + "\" version=\"1.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd\">\n");

            for (j = 0; j < mpw_storeInMemory.num_pois; j++)
            {
                p = mpw_storeInMemory.pois[j];
                // lat comes from y and lon from x.
                st.Write("<wpt lat=\"" + p.position.y.ToString(format) + "\" lon=\"" + p.position.x.ToString(format) + "\">\n");
                WriteAtts(st, p);
                st.Write("</wpt>\n");
                n++;
            }

            // Polylines are the first track kind; without polygons the upper bound stays at
            // POLYLINE_INT, so only that kind is visited.
            for (sbyte kind = MpwObject.POLYLINE_INT; kind <= (gpx_writepolygons ? MpwObject.POLYGON_INT : MpwObject.POLYLINE_INT); kind = MpwObject.NextKind(kind))
            {
                for (j = 0; j < mpw_storeInMemory.mpw_object_get_kind_number(kind); j++)
                {
                    pp = (Polynode)mpw_storeInMemory.mpw_object_get_object(kind, j);
                    st.Write("<trk>\n");
                    WriteAtts(st, pp);
                    for (i = 0; i < pp.num_contours; i++)
                    {
                        string[] elevs = null;
                        // Elevations come from the per-segment "ele<i>" extra the reader stores,
                        // and are used only when their count equals the vertex count. For example,
                        // "10,11" on a 3-vertex contour is dropped and every trkpt is written
                        // self-closing.
                        string elstr = pp.GetExtra("ele" + i.ToString());
                        if (elstr != null)
                        {
                            elevs = elstr.Split(',');
                            if (pp.contour[i].num_vertices != elevs.Length)
                                elevs = null;
                        }
                        VertexList vl = pp.contour[i];
                        int ithvertex = 0;
                        st.Write("<trkseg>\n");
                        for (; ithvertex < vl.num_vertices; ithvertex++)
                        {
                            // Without elevations the trkpt closes itself with "/". Otherwise it
                            // stays open for its ele child and is closed just after.
                            st.Write("<trkpt lat=\"" + vl[ithvertex].y.ToString(format) + "\" lon=\"" + vl[ithvertex].x.ToString(format) + "\"" + (elevs == null ? "/" : "") + ">\n");
                            if (elevs != null)
                            {
                                st.Write("<ele>" + elevs[ithvertex] + "</ele>\n");
                                st.Write("</trkpt>\n");
                            }
                        }
                        // A polygon's ring is closed by repeating its first vertex, with the first
                        // elevation, as a final trkpt.
                        if (pp.kind == MpwObject.POLYGON_INT)
                        {
                            ithvertex = 0;
                            st.Write("<trkpt lat=\"" + vl[ithvertex].y.ToString(format) + "\" lon=\"" + vl[ithvertex].x.ToString(format) + "\"" + (elevs == null ? "/" : "") + ">\n");
                            if (elevs != null)
                            {
                                st.Write("<ele>" + elevs[ithvertex] + "</ele>\n");
                                st.Write("</trkpt>\n");
                            }

                        }
                        st.Write("</trkseg>\n");
                    }
                    st.Write("</trk>\n");
                    // n counts tracks and waypoints together.
                    n++;
                }
            }

            st.Write("</gpx>\n");
            // Closing the writer also closes the stream that was passed in.
            st.Close();
            return n;
        }
    }
}
