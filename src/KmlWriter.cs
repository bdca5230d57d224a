/*
 * Writes every object of a store as a KML Placemark. The output is optionally wrapped in a
 * kml/Document header and a fixed Folder, and can include a style block copied from a file. Name,
 * description, style URL and altitude come from extras whose keys the caller passes. With
 * folder_extra, each object's value for that extra is a '/'-separated folder path, and
 * writeOpenCloseFolder closes and opens only the Folder levels that differ from the previous
 * object's path. A final call with an empty path closes whatever is still open. The number of
 * Placemarks is returned.
 */
using System;
using System.IO;
using System.Text;

namespace mp.wiz
{
    class KmlWriter
    {
        /// <summary>
        /// name, description, styleUrl, altitude, folder_extra, minlodextra and maxlodextra are
        /// extra keys, not values. folder is a literal Folder name and stylefile a file path. With
        /// write_header false, the XML declaration and the kml and Document wrapper are left out.
        /// </summary>
        public static int write(Stream file, mpw_store mpw_storeInMemory, string name, string description, string styleUrl, string altitude,
            string folder, string folder_extra, bool write_header, string stylefile, string minlodextra, string maxlodextra)
        {
            // Bounds of the whole store; every Region box uses these, not the bounds of the
            // object.
            Bounds bounds = mpw_storeInMemory.bounds();
            int c = 0;
            StreamWriter sw = new StreamWriter(file, System.Text.Encoding.UTF8);
            // An empty path means top level, with no folder opened through folder_extra.
            string currentfolder = "";
            if (write_header)
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.WriteLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
                sw.WriteLine("<Document>");
            }
            if (stylefile != null)
            {
                // The style file's text is inserted verbatim and unescaped, so it needs to be a
                // well-formed KML fragment for the output to stay well-formed.
                StreamReader sti = new StreamReader(new FileStream(stylefile, FileMode.Open, FileAccess.Read));
                string styles = sti.ReadToEnd();
                sti.Close();
                sw.WriteLine();
                sw.WriteLine(styles);
            }
            if (folder != null)
            {
                sw.WriteLine("<Folder>");
                sw.Write("<name>");
                sw.Write(XmlHelper.XmlSpecialChars(folder));
                sw.WriteLine("</name>");
            }
            // Kinds are visited from POI_INT to POLYGON_INT as NextKind steps, and objects in
            // store order within each kind. Folder grouping follows this order, since a path is
            // reopened whenever it differs from the previous object's.
            for (sbyte i = MpwObject.POI_INT; i <= MpwObject.POLYGON_INT; i = MpwObject.NextKind(i))
            {
                for (int j = 0; j < mpw_storeInMemory.mpw_object_get_kind_number(i); j++)
                {
                    byte decimals = Control.itself.getDecimals();
                    Polynode pp = null;
                    Point poi = null;
                    MpwObject o = mpw_storeInMemory.mpw_object_get_object(i, j);
                    String dat, dat_extra, altitudestring;
                    if (folder_extra != null)
                    {
                        // handle folder_extra if defined
                        dat_extra = o.GetExtra(folder_extra);
                        // An object without the folder extra goes to top level, closing every open
                        // folder level.
                        if (dat_extra == null)
                        {
                            dat_extra = "";
                        }
                        // Called before the Placemark so that it lands inside the object's folder.
                        // The object's LOD extras and the store bounds go along for a Region in
                        // any newly opened innermost folder.
                        writeOpenCloseFolder(currentfolder, dat_extra, sw, '/', minlodextra, maxlodextra, o, bounds);
                        currentfolder = dat_extra;
                    }
                    if (o.kind == MpwObject.POI_INT)
                    {
                        poi = (Point)o;
                    }
                    else
                    {
                        pp = (Polynode)o;
                    }
                    // actual TAG, point/polyline/polygon starts
                    sw.WriteLine("<Placemark>");
                    if (name != null)
                    {
                        dat = o.GetExtra(name);
                        if (dat != null)
                        {
                            sw.Write("<name>");
                            sw.Write(XmlHelper.XmlSpecialChars(dat));
                            sw.WriteLine("</name>");
                        }
                    }
                    if (description != null)
                    {
                        dat = o.GetExtra(description);
                        if (dat != null)
                        {
                            sw.Write("<description>");
                            sw.Write(XmlHelper.XmlSpecialChars(dat));
                            sw.WriteLine("</description>");
                        }
                    }
                    if (styleUrl != null)
                    {
                        dat = o.GetExtra(styleUrl);
                        if (dat != null)
                        {
                            sw.Write("<styleUrl>");
                            sw.Write(XmlHelper.XmlSpecialChars(dat));
                            sw.WriteLine("</styleUrl>");
                        }
                    }
                    altitudestring = "";
                    if (altitude != null)
                    {
                        dat = o.GetExtra(altitude);
                        if (dat != null)
                        {
                            // The same altitude is appended to every coordinate of the object,
                            // e.g. "120" gives "x,y,120".
                            altitudestring = "," + dat;
                        }
                    }
                    switch (o.kind)
                    {
                        case MpwObject.POI_INT:
                            sw.Write("<Point>");
                            // KML coordinates are lon,lat, so x comes before y.
                            sw.Write("<coordinates>"
                                + ParseHelper.DoubleToString(poi.contour[0].vertex[0].x, decimals) + "," + ParseHelper.DoubleToString(poi.contour[0].vertex[0].y, decimals) + altitudestring + "</coordinates>");
                            sw.WriteLine("</Point>");
                            break;
                        case MpwObject.POLYLINE_INT:
                            // One contour is written as a single LineString; several are grouped
                            // in a MultiGeometry.
                            if (pp.num_contours > 1)
                            {
                                sw.WriteLine("<MultiGeometry>");
                            }
                            for (int k = 0; k < pp.num_contours; k++)
                            {
                                sw.WriteLine("<LineString>");
                                sw.Write("<coordinates>");
                                VertexList vl = pp.contour[k];
                                for (int l = 0; l < vl.num_vertices; l++)
                                {
                                    sw.Write(ParseHelper.DoubleToString(vl[l].x, decimals) + "," + ParseHelper.DoubleToString(vl[l].y, decimals) + altitudestring + " ");
                                }
                                sw.WriteLine("</coordinates>");
                                sw.WriteLine("</LineString>");
                            }
                            if (pp.num_contours > 1)
                            {
                                sw.WriteLine("</MultiGeometry>");
                            }
                            break;
                        case MpwObject.POLYGON_INT:
                            // KML allows only one outerBoundaryIs in a Polygon, so with several
                            // non-hole contours each becomes a Polygon of a MultiGeometry, with
                            // the holes that lie in it.
                            int outers = 0;
                            for (int k = 0; k < pp.num_contours; k++)
                            {
                                if (!pp.contour[k].hole) outers++;
                            }
                            if (outers > 1)
                            {
                                sw.WriteLine("<MultiGeometry>");
                            }
                            for (int m = 0; m < pp.num_contours; m++)
                            {
                                // With several outer contours, each outer m starts its own
                                // Polygon. With zero or one, the first pass writes every contour
                                // into one Polygon, and the break at the end stops the loop.
                                if (outers > 1 && pp.contour[m].hole) continue;
                                sw.Write("<Polygon>");
                                for (int k = 0; k < pp.num_contours; k++)
                                {
                                    VertexList vl = pp.contour[k];
                                    // In the multi-outer case a contour goes in when it is m
                                    // itself or a hole that m's DumbContains accepts; other outer
                                    // contours are skipped. A hole accepted by two outers is
                                    // written in both.
                                    if (outers > 1 && k != m && !(vl.hole && pp.contour[m].DumbContains(vl))) continue;
                                    // Holes become inner rings and others outer rings.
                                    sw.WriteLine(vl.hole ? "<innerBoundaryIs>" : "<outerBoundaryIs>");
                                    sw.Write("<LinearRing><coordinates>");
                                    for (int l = 0; l < vl.num_vertices; l++)
                                    {
                                        sw.Write(ParseHelper.DoubleToString(vl[l].x, decimals) + "," + ParseHelper.DoubleToString(vl[l].y, decimals) + altitudestring + " ");
                                    }
                                    sw.WriteLine("</coordinates></LinearRing>");
                                    sw.WriteLine(vl.hole ? "</innerBoundaryIs>" : "</outerBoundaryIs>");
                                }
                                sw.WriteLine("</Polygon>");
                                if (outers <= 1) break;
                            }
                            if (outers > 1)
                            {
                                sw.WriteLine("</MultiGeometry>");
                            }
                            break;
                    }

                    sw.WriteLine("</Placemark>");
                    c++;
                }
            }
            // This call passes null LOD keys and a null object, so no Region is written and the
            // object is never touched.
            if (folder_extra != null)
            {
                // just flush everything
                writeOpenCloseFolder(currentfolder, "", sw, '/', null, null, null, default(Bounds));
            }
            if (folder != null)
            {
                sw.WriteLine("</Folder>");
            }
            if (write_header)
            {

                sw.WriteLine("</Document>");
                sw.WriteLine("</kml>");
            }

            // Closing the writer also closes the stream that was passed in.
            sw.Close();
            return c;
        }

        /// <summary>
        /// Splitting "" would give one empty name, so "" maps to an empty stack, meaning top level;
        /// "A/B" gives ["A", "B"].
        /// </summary>
        private static string[] makeFolderStack(string s, char delimiter)
        {
            if (s.Equals(""))
            {
                return new string[0];
            }
            return s.Split(delimiter);
        }

        /// <summary>
        /// Moves the open folder stack from currentfolder to newfolder. After the leading names
        /// both share, the old remaining levels are closed innermost first and the new ones opened.
        /// For example, "A/B/C" to "A/D" shares one level, closes two Folders and opens D; "" to
        /// "A/B" opens two.
        /// </summary>
        private static void writeOpenCloseFolder(string currentfolder, string newfolder, StreamWriter sw, char delimiter, string minlod, string maxlod, MpwObject ob, Bounds b)
        {
            if (currentfolder.Equals(newfolder)) return;
            string[] cf = makeFolderStack(currentfolder, delimiter);
            string[] nf = makeFolderStack(newfolder, delimiter);
            int di = 0;
            for (; di < Math.Min(cf.Length, nf.Length); di++)
            {
                if (!cf[di].Equals(nf[di])) break;
            }

            // Closes cf.Length - di levels, the part of the old path below the shared prefix.
            for (int i = cf.Length - 1; i >= di; i--)
            {
                sw.WriteLine("</Folder>");
            }
            for (int i = di; i < nf.Length; i++)
            {
                sw.WriteLine("<Folder>");
                sw.Write("<name>");
                sw.Write(XmlHelper.XmlSpecialChars(nf[i]));
                sw.WriteLine("</name>");
                if (minlod != null || maxlod != null)
                {
                    // print only once in the innermost level of the stack, if Region/LOD attributes are in use
                    if (i == (nf.Length - 1))
                    {
                        // The LOD values come from the object that caused the folder to open, and
                        // a Region is written only if at least one of them exists. Nothing is
                        // written when the innermost level was already open.
                        string minpixels = ob.GetExtra(minlod);
                        string maxpixels = ob.GetExtra(maxlod);
                        if (minpixels != null || maxpixels != null)
                        {
                            sw.Write("<Region>");
                            // Without valid bounds the LatLonAltBox is left out, but the Lod part
                            // is still written.
                            if (b.IsValid())
                            {
                                sw.Write("<LatLonAltBox>");
                                // south and west come from the minimum y and x, north and east
                                // from the maximum.
                                sw.Write("<south>"); sw.Write(b.min.y); sw.Write("</south>");
                                sw.Write("<west>"); sw.Write(b.min.x); sw.Write("</west>");
                                sw.Write("<north>"); sw.Write(b.max.y); sw.Write("</north>");
                                sw.Write("<east>"); sw.Write(b.max.x); sw.Write("</east>");
                                sw.Write("</LatLonAltBox>");
                            }

                            sw.Write("<Lod>");
                            if (minpixels != null)
                            {
                                sw.Write("<minLodPixels>");
                                sw.Write(minpixels);
                                sw.Write("</minLodPixels>");
                            }
                            if (maxpixels != null)
                            {
                                sw.Write("<maxLodPixels>");
                                sw.Write(maxpixels);
                                sw.Write("</maxLodPixels>");
                            }
                            sw.WriteLine("</Lod></Region>");
                        }
                    }
                }
            }
        }
    }
}
