/*
 * Builds a routing graph one rectangular slice at a time and appends its edges as XML to a fixed
 * output file. Exec first reads the border nodes that the previous slice handed over in a text
 * file. It then collects every polyline vertex inside the slice box and keeps as route nodes the
 * positions shared by several polylines or holding a polyline end, giving each position one node
 * id. Items are sorted by owning polyline and vertex index, so each pair of consecutive nodes of
 * one polyline becomes an edge written by write_edges and write_edge. Nodes of polylines reaching
 * past the slice are written back to the handover file with the next free node id, so slices have
 * to run one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace mp.wiz
{
    class mpw_generate_rnode_slice : mpw_function
    {
        /// <summary>
        /// One polyline vertex that becomes a route node, or a border node read back from the
        /// handover file. It is a struct, so changing a field of an element held in a list means
        /// copying it out and storing it back.
        /// </summary>
        struct route_item
        {
            public double x;
            public double y;
            /// <summary>
            /// True for the first and last vertex of its contour; such vertices stay nodes even
            /// when no other polyline shares their position. Items read from the handover file
            /// leave it false.
            /// </summary>
            public bool endpoint;
            /// <summary>
            /// Index of the vertex in its polyline's contour; it orders the nodes of one polyline
            /// and bounds the stretch measured for an edge's length.
            /// </summary>
            public int node_n;
            public Polynode owner;
            /// <summary>
            /// Index of the owner among the store's polylines; the first sort key, which keeps the
            /// items of one polyline together.
            /// </summary>
            public int owner_n;
            /// <summary>
            /// Routing node id, the same for every item at one position.
            /// </summary>
            public uint node_id;

            /// <summary>
            /// Groups items by owning polyline and orders them by vertex index inside it, so that
            /// consecutive items of one owner form the edges. Owners are told apart by owner_n,
            /// their index among the polylines of the store.
            /// </summary>
            public static int compare_by_object(route_item p1, route_item p2)
            {
                if (p1.owner_n < p2.owner_n) { return -1; }
                if (p1.owner_n > p2.owner_n) { return 1; }
                if (p1.node_n < p2.node_n) { return -1; }
                if (p1.node_n > p2.node_n) { return 1; }
                return 0;
            }
        }

        const string COMSTRING = "-routing_graph_generation_slice";
        const string COMNAME = "routing graph generation by slices";

        string tr_typ;
        bool tr_del;
        bool swithzero;
        /// <summary>
        /// Set by -add_coordinates_too; Exec then also writes the full vertex list of every
        /// polyline that got an edge.
        /// </summary>
        bool output_coos;
        /// <summary>
        /// Prefixes of extras written as speed, attribute and bits child elements of an edge; see
        /// write_edge.
        /// </summary>
        string[] speed_routeextras;
        string[] routeextras;
        string[] bits_routeextras;
        /// <summary>
        /// Name of the extra whose value becomes the edge's type attribute; when null, no type is
        /// written.
        /// </summary>
        string write_type_too;
        /// <summary>
        /// Slice box, given to Create as min y, min x, max y, max x.
        /// </summary>
        Bounds where;
        /// <summary>
        /// File name for a debug map store of the written edges; when null, no debug store is
        /// built.
        /// </summary>
        string debugmp;
        /// <summary>
        /// Number format for coordinates, set at the start of Exec from decimals; lengths use
        /// dformat2, two digits after the point.
        /// </summary>
        string dformat;
        string dformat2 = "F2";
        /// <summary>
        /// Name of the extra that holds a polyline's id; it links polylines to the handover file
        /// entries and becomes the edge id.
        /// </summary>
        string edgeid = "ObjID";

        public mpw_generate_rnode_slice(bool add) : base(add)
        {
        }

        public mpw_generate_rnode_slice():base()
        {
        }

        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMSTRING))
            { return true; }

            return false;
        }


        public override bool IsLevelDependant()
        {
            return true;
        }

        /// <summary>
        /// Returns a new instance instead of configuring this one. The argument is the slice box as
        /// min y, min x, max y, max x; without an argument the box is left as constructed.
        /// </summary>
        public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);

            mpw_generate_rnode_slice cres = new mpw_generate_rnode_slice();
            cres.where = new Bounds();
            bool err = false;

            if (arg != null)
            {
                string[] lr = arg.Split(',');

                if (!ParseHelper.test_double(lr[0], out cres.where.min.y) || !ParseHelper.test_double(lr[1], out cres.where.min.x) || !ParseHelper.test_double(lr[2], out cres.where.max.y) || !ParseHelper.test_double(lr[3], out cres.where.max.x))
                { err = true; }

                // Both comparisons are strict, so a box with no width or height, such as
                // 10,5,10,6, is rejected.
                if (cres.where.min.x >= cres.where.max.x || cres.where.min.y >= cres.where.max.y)
                { err = true; }
            }

            if (err)
            {
                throw new Exception("routing_graph_generation_slice: parameter is not a bounding box (four coordinates separated by commas)");
            }

            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return cres;
        }

        /// <summary>
        /// Options after the command set fields of this instance; an unknown switch leaves
        /// PARSE_NOPE, and each option that takes a value throws when the value is missing.
        /// </summary>
        public override int Parse(string sw, string arg)
        {
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                case "-process_turn_restriction_lines":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -process_turn_restriction_lines requires turn-restriction polyline-type argument"); }
                    tr_typ = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-delete_turn_restriction_lines":
                    tr_del = true;
                    parsed = PARSE_OK;
                    break;
                // -O is a short form of -start_with_zero_node_id.
                case "-O":
                case "-start_with_zero_node_id":
                    swithzero = true;
                    parsed = PARSE_OK;
                    break;
                case "-add_coordinates_too":
                    output_coos = true;
                    parsed = PARSE_OK;
                    break;
                case "-speed_extras":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -speed_extras requires an extra name"); }
                    // Split on commas, so -speed_extras a,b gives two prefixes.
                    speed_routeextras = arg.Split(',');
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-attribute_extras":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -attribute_extras requires an extra name"); }
                    routeextras = arg.Split(',');
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-bit_extras":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -bit_extras requires an extra name"); }
                    bits_routeextras = arg.Split(',');
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-write_type_too":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -write_type_too requires an extra name parameter"); }
                    write_type_too = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-set_edge_id":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -i requires an extra name"); }
                    edgeid = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case "-debugmp":
                    if (arg == null)
                    { throw new Exception("routing graph generation by slices: -debugmp requires a filename"); }
                    debugmp = arg;
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
            }
            return parsed;
        }

        /// <summary>
        /// Packs a position into one dictionary key, so that vertices of different polylines at the
        /// same coordinates land in the same bucket. Example: x=1.5, y=2.25 gives 1.5e14 + 2.25e7 =
        /// 150000022500000. The key is truncated, so positions differing only below the 1e-7 step
        /// of y can collide. It is truncated to a signed value first, so that negative coordinates
        /// keep distinct keys.
        /// </summary>
        ulong position2key(double x, double y)
        {
            return (ulong)(long)(y * 10000000 + x * 100000000000000);
        }

        public override int Exec(mpw_store s, run_result rr)
        {
            // Marks the store as holding routing data.
            s.routing_exists = true;
            mpw_msgs.msg("");

            // Example: decimals 6 gives F6, six digits after the point.
            dformat = "F" + decimals;

            // R-Punkte außerhalb der Ausdehnung lesen ////////////////////

            Dictionary<string, List<route_item>> ors = new Dictionary<string, List<route_item>>();
            // Next free node id; it continues from the count saved by the previous slice, so ids
            // do not repeat across slices.
            uint nodenumber = 0;

            // The handover file must already exist, as FileMode.Open does not create it. Its first
            // line is the next free node id, followed by one tab separated line per border node:
            // edge id, vertex index, node id, x, y, the layout written at the end of Exec.
            using (StreamReader sr = new StreamReader(new FileStream("c:\\tmp\\outer_rnodes.txt", FileMode.Open)))
            {
                nodenumber = uint.Parse(sr.ReadLine());

                while (sr.Peek() > 0)
                {
                    string[] res = sr.ReadLine().Split('\t');
                    route_item ri = new route_item();
                    ri.node_n = int.Parse(res[1]);
                    ri.node_id = uint.Parse(res[2]);
                    ri.x = double.Parse(res[3]);
                    ri.y = double.Parse(res[4]);
                    // Linear search for the first polyline whose edge-id extra equals the entry's
                    // id. If none matches, owner stays null and the entry is only carried over
                    // into the next handover file.
                    foreach (Polynode p in s.polylines)
                    {
                        string xedgeid = p.GetExtra(edgeid);
                        if (xedgeid != null && xedgeid == res[0])
                        {
                            ri.owner = p;
                            ri.owner_n = s.polylines.IndexOf(p);
                            break;
                        }
                    }

                    // Entries are grouped by edge id, so all border nodes of one polyline share
                    // one list.
                    List<route_item> lri;
                    if (ors.ContainsKey(res[0]))
                    { lri = ors[res[0]]; }
                    else
                    { ors.Add(res[0], lri = new List<route_item>()); }

                    lri.Add(ri);
                }
            }

            // R-Punkte in der Ausdehnung suchen ////////////////////

            Dictionary<ulong, List<route_item>> match = new Dictionary<ulong, List<route_item>>();
            // Polylines for which where.isIn(v.bounds) is false; only their handed-over nodes are
            // merged in below.
            HashSet<Polynode> outers = new HashSet<Polynode>();

            for (int i = 0; i < s.mpw_object_get_kind_number(MpwObject.POLYLINE_INT); i++)
            {
                Polynode v = (Polynode)s.mpw_object_get_object(MpwObject.POLYLINE_INT, i);

                // Only single-contour polylines are accepted, because edges are measured along
                // contour 0 and node_n refers to it.
                if (v.num_contours > 1)
                { throw new Exception("routing graph generation by slices: input data has multi-element polyline"); }

                if (!where.isIn(v.bounds))
                { outers.Add(v); }

                for (int j = 0; j < v.num_contours; j++)
                {
                    VertexList cnt = v.contour[j];
                    for (int k = 0; k < cnt.num_vertices; k++)
                    {
                        Vertex c = cnt[k];
                        // Only vertices inside the slice box are candidates. All items at one key
                        // collect in one list, one item per polyline vertex at that position.
                        if (where.isIn(c))
                        {
                            ulong key = position2key(c.x, c.y);
                            List<route_item> match_points;
                            if (match.ContainsKey(key))
                            { match_points = match[key]; }
                            else
                            {
                                match_points = new List<route_item>();
                                match.Add(key, match_points);
                            }
                            route_item ri = new route_item();
                            ri.owner = v;
                            ri.owner_n = i;
                            ri.node_n = k;
                            ri.x = c.x;
                            ri.y = c.y;
                            // Example: in a 5-vertex contour, k=0 and k=4 are endpoints.
                            ri.endpoint = (k == 0) || (k == cnt.num_vertices-1);
                            match_points.Add(ri);
                        }
                    }
                }
            }

            // Keys are gathered first and removed afterwards, since a dictionary cannot be changed
            // while it is being enumerated.
            HashSet<ulong> drop = new HashSet<ulong>();

            // Löschen von nicht verbundenen verlorenen Punkten

            foreach (KeyValuePair<ulong, List<route_item>> kvp in match)
            {
                // A position held by a single vertex that is not a polyline end joins nothing, so
                // it is no node. Ends and shared positions stay; a bucket with vertices of two
                // polylines stays even if neither is an end.
                if (kvp.Value.Count == 1 && !kvp.Value[0].endpoint)
                { drop.Add(kvp.Key); }
            }

            foreach (ulong key in drop)
            { match.Remove(key); }

            // Punkte durchnummerieren

            int cnt2 = 0;
            // Each remaining bucket gets one id in dictionary order, and all its items share it;
            // cnt2 counts items only to size the list below. Example: nodenumber 100 and buckets
            // of 2, 1 and 3 items give ids 100, 101 and 102, cnt2 6 and nodenumber 103.
            foreach (KeyValuePair<ulong, List<route_item>> kvp in match)
            {
                List<route_item> lri = kvp.Value;
                for (int i = 0; i < lri.Count; i++)
                {
                    // lri[i] returns a copy of the struct, so the changed copy has to be stored
                    // back.
                    route_item ri = lri[i];
                    ri.node_id = nodenumber;
                    lri[i] = ri;
                    cnt2++;
                }
                nodenumber++;
            }

            // Alle Punkte in eine Liste legen

            List<route_item> r = new List<route_item>(cnt2);

            foreach (KeyValuePair<ulong, List<route_item>> kvp in match)
            {
                foreach (route_item ri in kvp.Value)
                { r.Add(ri); }
            }

            // Keys of handed-over entries merged into this slice; they are removed from ors after
            // the loop so that they are not handed on again.
            HashSet<string> handled_outers = new HashSet<string>();

            // R-Punkte auf Riss einfügen ////////////////////

            foreach (KeyValuePair<string, List<route_item>> kvp in ors)
            {
                Polynode o = kvp.Value[0].owner;
                // Handed-over nodes are merged only when their polyline was found, passes
                // where.less and is in outers. They keep the node id from the earlier slice, so an
                // edge between one of them and a node of this slice uses that id.
                if (o != null && where.less(o.bounds) && outers.Contains(o))
                {
                    foreach (route_item ri in kvp.Value)
                    {
                        r.Add(ri);
                        handled_outers.Add(kvp.Key);
                    }
                }
            }

            foreach (string sr in handled_outers)
            {
                ors.Remove(sr);
            }

            // Alle Punkte nach Ursprung sortieren

            r.Sort(route_item.compare_by_object);

            // ... und in den Riss schreiben ////////////////////

            mpw_store dbg_store = null;
            // write_edges adds to the debug store only when it is not null, that is, when -debugmp
            // was given.
            if (debugmp != null)
            { dbg_store = new mpw_store(); }

            // Starts with a null owner, so the first item never forms an edge.
            route_item lastr = new route_item();
            HashSet<Polynode> edges_written = new HashSet<Polynode>();

            // Edges are appended, so the output file collects the edges of all slices.
            using (StreamWriter sw = new StreamWriter(new FileStream("c:\\tmp\\r.xml", FileMode.Append), Encoding.UTF8))
            {
                foreach (route_item ri in r)
                {
                    // Items whose owner fails where.less are skipped here and handed over below.
                    // lastr is not updated for them and still holds the last item that passed.
                    if (where.less(ri.owner.bounds))
                    {
                        // Because r is sorted by owner and vertex index, consecutive items of one
                        // owner are neighbouring nodes along it. Example: nodes at vertices 0, 3
                        // and 7 of one polyline give edges 0-3 and 3-7.
                        if (lastr.owner == ri.owner)
                        {
                            write_edges(sw, lastr, ri, dbg_store);
                            edges_written.Add(ri.owner);
                        }
                        lastr = ri;
                    }
                }

                // Koordinaten auch noch ausgeben?

                if (output_coos)
                {
                    // Only polylines that got at least one edge and carry an edge id are listed,
                    // with every vertex of contour 0 as a lat/lon pair.
                    foreach (Polynode p in edges_written)
                    {
                        string pid = p.GetExtra(edgeid);
                        if (pid != null)
                        {
                            sw.Write("<edgecoos id=\"");
                            sw.Write(XmlHelper.XmlSpecialChars(pid));
                            sw.Write("\">");

                            VertexList cnt = p.contour[0];
                            for (int i = 0; i < cnt.num_vertices; i++)
                            {
                                sw.Write("<coo lat=\"");
                                sw.Write(cnt[i].y.ToString(dformat));
                                sw.Write("\" lon=\"");
                                sw.Write(cnt[i].x.ToString(dformat));
                                sw.Write("\"/>");
                            }
                            sw.Write("</edgecoos>\r\n");
                        }
                    }
                }
            }

            // Debugging-Store schreiben

            if (dbg_store != null)
            {
                // Appended like the edge file, so the debug map grows across slices.
                FileStream f = new FileStream(debugmp, FileMode.Append);
                mpw_mpio.mpw_write_store(dbg_store, f, true, false, decimals, false, true, null);
                f.Close();
            }

            // R-Punkte auf Riss im nächsten Kartenbereich rausschreiben ///////////////////////

            foreach (route_item ri in r)
            {
                // Nodes inside the slice box whose owner fails where.less are added to ors under
                // their edge id, next to the entries that were not merged, so that the next slice
                // can find them.
                if (!where.less(ri.owner.bounds) && where.isIn(ri.x, ri.y))
                {
                    // A polyline without the edge-id extra cannot be found again by the next
                    // slice, so its border nodes are not handed over.
                    string ox = ri.owner.GetExtra(edgeid);
                    if (ox == null)
                    { continue; }
                    List<route_item> lri = null;

                    if (ors.ContainsKey(ox))
                    {
                        lri = ors[ox];
                    }
                    else
                    {
                        ors.Add(ox, lri = new List<route_item>());
                    }

                    lri.Add(ri);
                }
            }

            // Rewrites the handover file: first nodenumber, the next free id after this slice,
            // then every entry left in ors in the layout read at the start.
            using (StreamWriter sw = new StreamWriter(new FileStream("c:\\tmp\\outer_rnodes.txt", FileMode.Create), Encoding.UTF8))
            {
                sw.WriteLine(nodenumber);

                foreach (KeyValuePair<string, List<route_item>> kvp in ors)
                {
                    foreach (route_item ri in kvp.Value)
                    {
                        sw.Write(kvp.Key);
                        sw.Write('\t');
                        sw.Write(ri.node_n);
                        sw.Write('\t');
                        sw.Write(ri.node_id);
                        sw.Write('\t');
                        sw.Write(ri.x);
                        sw.Write('\t');
                        sw.WriteLine(ri.y);
                    }
                }
            }
            mpw_msgs.msg(" done\n");
            return 0;
        }

        /// <summary>
        /// Writes one edge in each direction between two nodes of the same polyline, with r1 before
        /// r2 in vertex order. The length is measured along contour 0 between the two vertex
        /// indices, and a polyline without an edge id gets the id -1. With a debug store, both
        /// nodes become points and the edge a two-vertex line, all tagged with the node ids and
        /// edge id.
        /// </summary>
        void write_edges(StreamWriter sw, route_item r1, route_item r2, mpw_store dbgs)
        {
            double l = r1.owner.contour[0].Length(r1.node_n, r2.node_n);

            bool oneway = r1.owner.IsOneway(false);
            string type = null;
            if (write_type_too != null)
            { type = r1.owner.GetExtra(write_type_too); }

            string xedgeid = r1.owner.GetExtra(edgeid);
            if (xedgeid == null)
            { xedgeid = "-1"; }

            // ...12...2...1
            write_edge(sw, r1, r2, false, l, type, true, xedgeid, r1.owner);
            // ...21...1...2
            write_edge(sw, r2, r1, oneway, l, type, true, xedgeid, r1.owner);

            if (dbgs != null)
            {
                Point rp1 = new Point();
                rp1.SetPosition(r1.x, r1.y);
                rp1.SetExtra("rnode_id", r1.node_id.ToString());
                rp1.SetExtra("onode_n", r1.node_n.ToString());
                rp1.SetExtra("object_id", xedgeid);
                rp1.level = 0;
                dbgs.mpw_store_add(rp1);

                Point rp2 = new Point();
                rp2.SetPosition(r2.x, r2.y);
                rp2.SetExtra("rnode_id", r2.node_id.ToString());
                rp2.SetExtra("onode_n", r2.node_n.ToString());
                rp2.SetExtra("object_id", xedgeid);
                rp2.level = 0;
                dbgs.mpw_store_add(rp2);

                Polynode pl = new Polynode();
                pl.kind = MpwObject.POLYLINE_INT;
                pl.level = 0;
                pl.SetExtra("object_id", xedgeid);
                VertexList cnt = new VertexList(2);
                pl.AddContour(cnt);
                cnt.AddVertex(r1.x, r1.y);
                cnt.AddVertex(r2.x, r2.y);

                // Copies the oneway flag to the debug line as a DirIndicator extra.
                if (oneway)
                { pl.SetExtra("DirIndicator", "1"); }

                dbgs.mpw_store_add(pl);
            }
        }

        /// <summary>
        /// Writes one edge element with node ids, vertex indices, lat and lon (y, then x) and
        /// length; the extras of o supply the child elements.
        /// </summary>
        void write_edge(StreamWriter sw, route_item r1, route_item r2, bool oneway, double l, string type, bool close, string id, MpwObject o)
        {
            sw.Write("<edge id=\"");
            sw.Write(XmlHelper.XmlSpecialChars(id));
            sw.Write("\" from=\"");
            sw.Write(r1.node_id);
            sw.Write("\" fromord=\"");
            sw.Write(r1.node_n);
            sw.Write("\" fromlat=\"");
            sw.Write(r1.y.ToString(dformat));
            sw.Write("\" fromlon=\"");
            sw.Write(r1.x.ToString(dformat));
            sw.Write("\" to=\"");
            sw.Write(r2.node_id);
            sw.Write("\" toord=\"");
            sw.Write(r2.node_n);
            sw.Write("\" tolat=\"");
            sw.Write(r2.y.ToString(dformat));
            sw.Write("\" tolon=\"");
            sw.Write(r2.x.ToString(dformat));
            sw.Write("\" length=\"");
            sw.Write(l.ToString(dformat2));
            sw.Write("\"");

            if (oneway)
            {
                sw.Write(" oneway=\"1\" ");
            }

            if (type != null)
            {
                sw.Write(" type=\"");
                sw.Write(XmlHelper.XmlSpecialChars(type));
                sw.Write("\" ");
            }

            // atxset records whether the start tag was left open for child elements; it decides
            // between a self-closing tag and a closing edge tag.
            bool atxset = false;
            string[] extras = null;
            // Three passes, over attribute, speed and bits prefixes, each giving its own element
            // name.
            for (sbyte tr = 0; tr <= 2; tr++)
            {
                if (tr == 0)
                {
                    extras = routeextras;
                }
                else if (tr == 1)
                {
                    extras = speed_routeextras;
                }
                else
                {
                    extras = bits_routeextras;
                }

                if (extras != null)
                {
                    for (int i = 0; i < extras.Length; i++)
                    {
                        foreach (KeyValuePair<string, string> kvp in o)
                        {
                            long lres;
                            double dres;

                            // An extra matches when its key is the prefix followed by an integer
                            // and its value is a number. Example: prefix S and extra S3=50 give
                            // index 3 and value 50, while keys S and S3a are skipped.
                            if (kvp.Key.StartsWith(extras[i]) && kvp.Key.Length > extras[i].Length && ParseHelper.test_long(kvp.Key.Substring(extras[i].Length), out lres) && ParseHelper.test_double(kvp.Value, out dres))
                            {
                                if (!atxset)
                                {
                                    // The first child element closes the start tag, which was
                                    // written without its '>'.
                                    sw.Write(">\n");	// start tag partial
                                    atxset = true;
                                }
                                sw.Write("<" + (tr == 0 ? "attribute" : (tr == 1 ? "speed" : "bits")) + " index=\"");
                                sw.Write(lres.ToString());
                                sw.Write("\" value=\"");
                                sw.Write(kvp.Value);
                                sw.Write("\"/>\n");
                            }
                        }
                    }
                }
            }

            if (!atxset)
            {
                sw.Write("/>\n");
            }
            else
            {
                sw.Write("</edge>\n");
            }
        }
    }
}
