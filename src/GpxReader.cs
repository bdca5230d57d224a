/*
 * Parses a GPX XML stream into lists supplied by the caller. Each trk with at least one trkseg
 * becomes a polyline Polynode whose contours are its segments, and each wpt that passes the
 * point's IsValid check becomes a Point. read checks that the root is gpx and hands it to
 * processElement, which recurses once per element. It skips the subtrees of unknown elements and
 * throws when a known element sits at the wrong depth or under the wrong parent. Each call keeps
 * its element's coordinates and text in locals, and when the element ends it pushes them into the
 * track, segment or waypoint being built, held in fields shared by all recursion frames.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace mp.wiz
{
    /** Reader for GPX files
     * 
     * Reading points and lines
     */
    class GpxReader
    {
        /// <summary>
        /// Serves both as the element name read under trkpt and wpt and as the extra key: "ele" on
        /// a waypoint, and "ele0", "ele1", ... per segment on a track.
        /// </summary>
        public const string TRKPT_ELE_EXTRA_NAME = "ele";

        /// <summary>
        /// Time text of the most recent trkpt, overwritten each time such a point's time element
        /// ends.
        /// </summary>
        private string currenttime;
        /// <summary>
        /// Elevation of the most recent trkpt. It is reset to float.MinValue whenever a trkpt or
        /// wpt starts, so a point without ele does not inherit the previous value.
        /// </summary>
        private float currentele;
        /// <summary>
        /// Elevations of the current segment, each followed by a comma. It is recreated at every
        /// trkseg start and trimmed and stored when the segment ends.
        /// </summary>
        private StringBuilder elevs;

        /// <summary>
        /// Output lists owned by the caller; finished tracks and waypoints are appended after
        /// whatever they already hold.
        /// </summary>
        LinkedList<Polynode> plines;
        LinkedList<Point> pois;

        /// <summary>
        /// Written as a lowercase hexadecimal "Type" extra on each created object, e.g. 47 gives
        /// "0x2f".
        /// </summary>
        int poitype;
        int plinetype;

        /// <summary>
        /// Objects under construction. They are fields rather than locals because child elements
        /// such as name, desc or trkpt run in deeper processElement frames and must reach the
        /// object their ancestor created.
        /// </summary>
        VertexList currentcontour;
        Polynode currenttrack;
        Point currentwaypoint;

        /// <summary>
        /// Only stores the targets and type codes; nothing is read until read is called.
        /// </summary>
        public GpxReader(LinkedList<Polynode> pplines, LinkedList<Point> ppois, int ppoitype, int pplinetype)
        {
            plines = pplines;
            pois = ppois;
            poitype = ppoitype;
            plinetype = pplinetype;

            currenttrack = null;
            currentwaypoint = null;
            currentele = float.MinValue;
            currenttime = null;
        }

        /// <summary>
        /// Only gpx is accepted as a top-level element; any other top-level element name throws.
        /// Closing the XmlReader at the end leaves the passed stream open, since the settings keep
        /// the default CloseInput of false.
        /// </summary>
        public void read(Stream ist)
        {
            XmlReaderSettings xrs = new XmlReaderSettings();
            // Auto conformance accepts a full document or a fragment. Dropping whitespace and
            // comments keeps whitespace-only text from reaching the text handling in
            // processElement, where it would replace names or values.
            xrs.ConformanceLevel = ConformanceLevel.Auto;
            xrs.IgnoreWhitespace = true;
            xrs.IgnoreComments = true;

            XmlReader xsr = XmlReader.Create(ist, xrs);

            while (xsr.Read())
            {
                XmlNodeType node = xsr.NodeType;

                if (node == XmlNodeType.Element)
                {
                    string name2 = xsr.LocalName;

                    // Depth 1 and the parent label "document root" are exactly what the validity
                    // rules in processElement expect for the root.
                    if ("gpx".Equals(name2))
                        processElement(xsr, 1, name2, "document root", false, false);
                    else
                        throw new System.Exception("Unknown element: " + name2);
                }
            }
            xsr.Close();
        }


        /// <summary>
        /// Handles one element while the reader sits on its start tag, and returns once that
        /// element's end has been consumed. d is the nesting depth (1 for gpx) and parent_element
        /// is the parent's local name. invalid marks a subtree being skipped, and fakeend says the
        /// element is empty (&lt;x/&gt;), which XmlReader reports without an EndElement node.
        /// </summary>
        void processElement(XmlReader xsr, int d, string element, string parent_element, bool invalid, bool fakeend)
        {
            // -200 lies outside both ranges that parseAndCheckCoo accepts, so it marks a
            // coordinate that was never given.
            float lat = -200, lon = -200;
            float ele = float.MinValue;
            string href = null, time = null;
            string name = null, description = null, url = null, type = null;
            bool ignored;
            bool valid;
            XmlNodeType last = XmlNodeType.None;

            // Any element not in this list, and anything below an ignored element, is skipped
            // rather than rejected, e.g. an <extensions> element with all its children.
            ignored = invalid || (!element.Equals("gpx") && /* d=1 doc */
                                 !element.Equals("trk") && /* d=2 gpx (if valid) */
                                 !element.Equals("trkseg") && /* d=3 trk */
                                 !element.Equals("trkpt") && /* d=4 trkseg */
                                 !element.Equals("wpt") && /* d=2 gpx */
                                 !element.Equals("name") && /* d=3 wpt/trk */
                                 !element.Equals("desc") && /* d=3 wpt/trk */
                                 !element.Equals("url") && /* d=3 wpt/trk */
                                 !element.Equals(TRKPT_ELE_EXTRA_NAME) && /* d=5 trkpt, d=3 wpt */
                                 !element.Equals("time") && /* d=5 trkpt, d=3 wpt */
                                 !element.Equals("link") &&
                                 !element.Equals("type")
                                 );
            if (ignored)
            {
                // An empty element has no content and no end node, so nothing more is read for it.
                if (xsr.IsEmptyElement)
                    return;

                // Each child is passed in with invalid set so that it consumes its own subtree;
                // the first EndElement met at this level is therefore this element's own.
                while (xsr.Read())
                {
                    XmlNodeType node = xsr.NodeType;

                    if (node == XmlNodeType.Element)
                    {

                        string name2 = xsr.LocalName;
                        processElement(xsr, d + 1, name2, element, true, false);
                    }

                    if (node == XmlNodeType.EndElement)
                        return;
                }
            }

            // Known elements must sit at their expected depth and parent; e.g. <name> under
            // <trkseg> throws. <name> and the like under <trkpt> or the root are read and ignored.
            valid = ("gpx".Equals(element) && d == 1 && "document root".Equals(parent_element))
                || ("trk".Equals(element) && d == 2 && "gpx".Equals(parent_element))
                || (("name".Equals(element) || "desc".Equals(element) || "url".Equals(element) || "link".Equals(element) || "type".Equals(element))
                    && ((d == 3 && ("wpt".Equals(parent_element) || "trk".Equals(parent_element))) || (d == 5 && "trkpt".Equals(parent_element))))
                || (("name".Equals(element) || "desc".Equals(element) || "url".Equals(element)) && d == 2 && "gpx".Equals(parent_element))
                || ("trkseg".Equals(element) && d == 3 && "trk".Equals(parent_element))
                || ("trkpt".Equals(element) && d == 4 && "trkseg".Equals(parent_element))
                || ((TRKPT_ELE_EXTRA_NAME.Equals(element) || "time".Equals(element)) && d == 5 && "trkpt".Equals(parent_element))
                || ("wpt".Equals(element) && d == 2 && "gpx".Equals(parent_element))
                || ((TRKPT_ELE_EXTRA_NAME.Equals(element) || "time".Equals(element)) && d == 3 && "wpt".Equals(parent_element))
                || ("time".Equals(element) && d == 2 && "gpx".Equals(parent_element));
            // Example: a trkpt directly under trk is at depth 3 with parent trk, matches no rule
            // and throws here.
            if (!valid)
                throw new System.Exception("element <" + element + "> is at invalid level " + d.ToString() + " as a child of {" + parent_element + "}");

            // Objects are created at start tags so that child elements can fill them before the
            // end tag adds them to the output.
            if (element.Equals("trk") && parent_element.Equals("gpx"))
            {
                // A new track replaces any previous one that its end tag did not add to plines.
                currenttrack = new Polynode(100);
                currenttrack.SetExtra("Type", "0x" + plinetype.ToString("x"));
                currenttrack.kind = MpwObject.POLYLINE_INT;
                currenttrack.level = 0;
            }
            else if (element.Equals("wpt") && parent_element.Equals("gpx"))
            {
                currentwaypoint = new Point();
                currentwaypoint.level = 0;
                currentwaypoint.SetExtra("Type", "0x" + poitype.ToString("x"));
            }
            else if (element.Equals("trkseg") && parent_element.Equals("trk"))
            {
                // start new contour
                currentcontour = new VertexList();
                // Each segment gets a fresh elevation buffer, so elevations never carry over from
                // one segment to the next.
                elevs = new StringBuilder();
            }
            else if ((element.Equals("trkpt") && parent_element.Equals("trkseg")) ||
                     (element.Equals("wpt") && parent_element.Equals("gpx")))
            {
                // After this reset, currentele can only come from an ele inside this point.
                currentele = float.MinValue;
            }

            if (xsr.HasAttributes)
            {

                // Attributes are read before the content loop. Only lat and lon on wpt or trkpt,
                // and href on link, are used; every other attribute is passed over.
                while (xsr.MoveToNextAttribute())
                {
                    string attname = xsr.LocalName;
                    string attval = xsr.Value;

                    if (
                        (element.Equals("wpt") && parent_element.Equals("gpx"))
                        || (element.Equals("trkpt") && parent_element.Equals("trkseg")))
                    {
                        if (attval == null)
                            continue;
                        if (attname.Equals("lat"))
                        {
                            // Out-of-range or non-numeric values throw from parseAndCheckCoo,
                            // which stops the whole read. The double is narrowed to float here.
                            lat = (float)parseAndCheckCoo(attval, true);
                        }
                        else if (attname.Equals("lon"))
                        {
                            lon = (float)parseAndCheckCoo(attval, false);

                        }
                    }
                    else if (element.Equals("link") && attname.Equals("href"))
                    {
                        if (attval != null)
                            href = attval;
                    }
                }
            }

            // For an empty element fakeend is true, so no Read happens. The reader stays where it
            // is, the first pass runs only the end handling below and returns, and the caller's
            // next Read moves past the element.
            while (fakeend || xsr.Read())
            {
                XmlNodeType node = xsr.NodeType;
                // A Text node that follows any other node clears name, description and url before
                // the assignments below use them.
                if (last != XmlNodeType.Text && node == XmlNodeType.Text)
                {
                    name = description = url = null;
                }
                if (fakeend)
                {

                    // <element/>
                    fakeend = false;
                    node = XmlNodeType.EndElement;
                }
                switch (node)
                {
                    case XmlNodeType.Element:
                        bool isempty = xsr.IsEmptyElement;
                        string name2 = xsr.LocalName;

                        // isempty is taken while the reader still sits on the child's start tag,
                        // before the child call moves through its attributes.
                        processElement(xsr, d + 1, name2, element, false, isempty);
                        break;
                    // Text is stored only when this frame's element bears a value and its parent
                    // is where that value is kept. Text followed by CDATA is joined: "Old" then
                    // CDATA " Mill" gives "Old Mill", because last is still Text when the CDATA
                    // arrives.
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        string text = xsr.Value;
                        if (element.Equals("desc"))
                        {
                            if (parent_element.Equals("trk") || parent_element.Equals("wpt"))
                            {
                                description = (description != null && last == XmlNodeType.Text) ? description + text : text;
                            }
                        }
                        if (element.Equals("url"))
                        {
                            if (parent_element.Equals("trk") || parent_element.Equals("wpt"))
                                url = (url != null && last == XmlNodeType.Text) ? url + text : text;
                        }
                        if (element.Equals("name"))
                        {
                            if (parent_element.Equals("trk") || parent_element.Equals("wpt"))
                                name = (name != null && last == XmlNodeType.Text) ? name + text : text;
                        }
                        // Elevation text goes through float.Parse, so a non-numeric value throws.
                        if (element.Equals(TRKPT_ELE_EXTRA_NAME))
                        {
                            if (parent_element.Equals("trkpt") || parent_element.Equals("wpt"))
                                ele = float.Parse(text);
                        }
                        // Time text is kept verbatim, not parsed.
                        if (element.Equals("time"))
                        {
                            if (parent_element.Equals("trkpt") || parent_element.Equals("wpt"))
                                time = text;
                        }
                        if (element.Equals("type"))
                        {
                            if (parent_element.Equals("trk") || parent_element.Equals("wpt"))
                                type = (type != null && last == XmlNodeType.Text) ? type + text : text;
                        }
                        break;
                    // The handlers below run in the frame of the element that ends, using its
                    // locals, and write into the shared object built by its parent or by itself.
                    case XmlNodeType.EndElement:
                        // The vertex is (lon, lat) as (x, y). It is added only if both attributes
                        // were given; a trkpt missing either is not added.
                        if ("trkpt".Equals(element) && "trkseg".Equals(parent_element))
                        {
                            if (lat != -200 && lon != -200)
                            {
                                // collecting points, tracks are handled in "trkseg"
                                currentcontour.AddVertex(new Vertex(lon, lat));
                            }
                        }
                        else if ("trkseg".Equals(element) && "trk".Equals(parent_element))
                        {
                            // The contour is added even when it holds no vertices.
                            currenttrack.AddContour(currentcontour);
                            if (elevs != null && elevs.Length > 0)
                            {
                                // Drops the trailing comma and keys the list by the index the
                                // contour just got. For example, elevations 12.5 and 13 in the
                                // first segment give "ele0" = "12.5,13". A segment where only some
                                // points carry ele yields fewer entries than vertices.
                                elevs.Remove(elevs.Length - 1, 1);
                                currenttrack.SetExtra(TRKPT_ELE_EXTRA_NAME + (currenttrack.num_contours - 1).ToString(), elevs.ToString());
                            }
                            currentcontour = null;
                        }
                        else if (TRKPT_ELE_EXTRA_NAME.Equals(element))
                        {
                            // A waypoint's elevation is stored directly. A track point's elevation
                            // is appended to the segment buffer followed by its separator.
                            if ("wpt".Equals(parent_element))
                                currentwaypoint.SetExtra(TRKPT_ELE_EXTRA_NAME, ele.ToString());
                            else if ("trkpt".Equals(parent_element))
                            {
                                currentele = ele;
                                elevs.Append(ele.ToString() + ",");
                            }
                        }
                        else if ("name".Equals(element))
                        {
                            // name, desc, url, link and type under gpx or trkpt, and time under
                            // gpx, pass the validity check but reach no branch that stores them,
                            // so their values are dropped.
                            if ("wpt".Equals(parent_element))
                                currentwaypoint.SetExtra("name", name);
                            else if ("trk".Equals(parent_element))
                                currenttrack.SetExtra("name", name);
                        }
                        else if ("desc".Equals(element))
                        {
                            if ("wpt".Equals(parent_element))
                                currentwaypoint.SetExtra("desc", description);
                            else if ("trk".Equals(parent_element))
                                currenttrack.SetExtra("desc", description);
                        }
                        else if ("time".Equals(element))
                        {
                            // A track point's time only updates currenttime; it is not attached to
                            // the vertex.
                            if ("wpt".Equals(parent_element))
                                currentwaypoint.SetExtra("time", time);
                            else if ("trkpt".Equals(parent_element))
                                currenttime = time;
                        }
                        else if ("trk".Equals(element) && "gpx".Equals(parent_element))
                        {
                            // A trk without any trkseg is not added to plines.
                            if (currenttrack != null && currenttrack.num_contours > 0)
                            {
                                plines.AddLast(currenttrack);
                                currenttrack = null;
                            }
                        }
                        else if ("wpt".Equals(element) && "gpx".Equals(parent_element))
                        {
                            // write waypoint
                            if (lat != -200 && lon != -200)
                            {
                                // SetPosition takes (lon, lat) in the same x, y order as the track
                                // vertices.
                                currentwaypoint.SetPosition(lon, lat);
                            }
                            // A waypoint failing IsValid is not added, and currentwaypoint stays
                            // set until the next wpt replaces it.
                            if (currentwaypoint.IsValid())
                            {
                                pois.AddLast(currentwaypoint);
                                currentwaypoint = null;
                            }

                        }
                        else if ("link".Equals(element))
                        {
                            if (href != null)
                            {
                                if ("trk".Equals(parent_element))
                                    currenttrack.SetExtra("link", href);
                                else if ("wpt".Equals(parent_element))
                                    currentwaypoint.SetExtra("link", href);
                            }
                        }
                        else if ("url".Equals(element))
                        {
                            // nonstandard?
                            if (url != null)
                            {
                                // url and link both end up in the same "link" extra; whichever
                                // ends later wins.
                                if ("trk".Equals(parent_element))
                                    currenttrack.SetExtra("link", url);
                                else if ("wpt".Equals(parent_element))
                                    currentwaypoint.SetExtra("link", url);
                            }
                        }
                        else if ("type".Equals(element))
                        {
                            if (type != null)
                            {
                                // Stored under "gpx_type" so that it does not overwrite the
                                // numeric "Type" extra set at creation.
                                if ("trk".Equals(parent_element))
                                    currenttrack.SetExtra("gpx_type", type);
                                else if ("wpt".Equals(parent_element))
                                    currentwaypoint.SetExtra("gpx_type", type);

                            }
                        }

                        // Every EndElement seen here ends this frame, because deeper ends are
                        // consumed by the child calls.
                        return;
                    default: break;
                }
                last = node;
            }
        }

        /// <summary>
        /// Parses with double.Parse, so non-numeric text throws, then checks the inclusive range:
        /// latitude -90..90, longitude -180..180. For longitude, "180" passes and "180.5" throws.
        /// </summary>
        public static double parseAndCheckCoo(string coo, bool lat)
        {
            double d = double.Parse(coo);
            if (lat)
            {
                if (d < -90 || d > 90) throw new System.Exception("lat value must be between -90 and 90");
            }
            else
            {
                if (d < -180 || d > 180) throw new System.Exception("lon value must be between -180 and 180");
            }
            return d;
        }
    }
}
