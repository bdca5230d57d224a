/*
 * Checks that -load reads maps from mp text, the binary store, GPX, shapefiles and OSM XML, and
 * that bad -load or -find_close calls are refused. Each test runs the program through MpWiz in its
 * own temporary folder, often writing an input file there first, then compares standard output or
 * written files with expected text. Body and Count normalize that text. The Gpx, Osm and Types
 * inputs are shared by several tests, next to the map text kept in CoreTests.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace mp.wiz.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// One waypoint with elevation, name and type, and one named track of two segments, of
        /// which only the first carries elevations.
        /// </summary>
        const string Gpx =
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
"<gpx version=\"1.1\" creator=\"t\" xmlns=\"http://www.topografix.com/GPX/1/1\">\n" +
"<metadata><name>ignored</name></metadata>\n" +
"<wpt lat=\"47.5\" lon=\"19.25\"><ele>120.5</ele><name>Spring</name><type>water</type></wpt>\n" +
"<trk><name>Walk</name>\n" +
"<trkseg><trkpt lat=\"47.5\" lon=\"19\"><ele>100</ele></trkpt><trkpt lat=\"47.5\" lon=\"19.5\"><ele>110</ele></trkpt></trkseg>\n" +
"<trkseg><trkpt lat=\"48\" lon=\"19\"/><trkpt lat=\"48\" lon=\"19.5\"/></trkseg>\n" +
"</trk>\n</gpx>\n";

        // ways 10+11 close into the outer ring of multipolygon 20, way 12 is its inner ring;
        // way 13 is a closed way of its own; relations 21 and 22 are routes over way 10
        const string Osm =
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<osm version=\"0.6\">\n" +
"<bounds minlat=\"47\" minlon=\"19\" maxlat=\"48\" maxlon=\"20\"/>\n" +
"<node id=\"1\" lat=\"47.0\" lon=\"19.0\"/><node id=\"2\" lat=\"47.0\" lon=\"19.1\"/>\n" +
"<node id=\"3\" lat=\"47.1\" lon=\"19.1\"/><node id=\"4\" lat=\"47.1\" lon=\"19.0\"/>\n" +
"<node id=\"5\" lat=\"47.02\" lon=\"19.02\"/><node id=\"6\" lat=\"47.02\" lon=\"19.04\"/><node id=\"7\" lat=\"47.04\" lon=\"19.04\"/>\n" +
"<node id=\"8\" lat=\"47.2\" lon=\"19.2\"><tag k=\"amenity\" v=\"cafe\"/><tag k=\"name\" v=\"Kave\"/></node>\n" +
"<node id=\"9\" lat=\"47.3\" lon=\"19.3\"/>\n" +
"<way id=\"10\"><nd ref=\"1\"/><nd ref=\"2\"/><nd ref=\"3\"/><tag k=\"highway\" v=\"primary\"/></way>\n" +
"<way id=\"11\"><nd ref=\"3\"/><nd ref=\"4\"/><nd ref=\"1\"/></way>\n" +
"<way id=\"12\"><nd ref=\"5\"/><nd ref=\"6\"/><nd ref=\"7\"/><nd ref=\"5\"/></way>\n" +
"<way id=\"13\"><nd ref=\"8\"/><nd ref=\"9\"/><nd ref=\"7\"/><nd ref=\"8\"/><tag k=\"landuse\" v=\"forest\"/></way>\n" +
"<relation id=\"20\"><member type=\"way\" ref=\"10\" role=\"outer\"/><member type=\"way\" ref=\"11\" role=\"outer\"/>" +
"<member type=\"way\" ref=\"12\" role=\"inner\"/><tag k=\"type\" v=\"multipolygon\"/><tag k=\"leisure\" v=\"park\"/></relation>\n" +
"<relation id=\"21\"><member type=\"way\" ref=\"10\" role=\"\"/><tag k=\"type\" v=\"route\"/><tag k=\"ref\" v=\"E75\"/></relation>\n" +
"<relation id=\"22\"><member type=\"way\" ref=\"10\" role=\"\"/><tag k=\"type\" v=\"route\"/><tag k=\"ref\" v=\"REF2\"/></relation>\n" +
"</osm>\n";

        /// <summary>
        /// Tab-separated rows of object kind, type code, tag key and tag value; with them the cafe
        /// node gets 0x2a00, way 10 gets 0x02, the multipolygon 0x17 and way 13 0x50.
        /// </summary>
        const string Types = "POI\t0x2a00\tamenity\tcafe\nPOLYLINE\t0x02\thighway\tprimary\nPOLYLINE\t0x03\ttype\troute\n" +
                             "POLYGON\t0x17\tleisure\tpark\nPOLYGON\t0x50\tlanduse\tforest\n";

        /// <summary>
        /// Drops carriage returns, blank lines and lines beginning "; mp.wiz ", then joins the rest
        /// with "\n" and no final newline, so the expected texts in the tests end in "[END]".
        /// </summary>
        static string Body(string mp)
        {
            return string.Join("\n", mp.Replace("\r", "").Split('\n').Where(l => l.Length > 0 && !l.StartsWith("; mp.wiz ")));
        }

        /// <summary>
        /// Counts lines equal to the whole of line after carriage returns are removed; used to
        /// count section headers such as "[POI]".
        /// </summary>
        static int Count(string mp, string line)
        {
            return mp.Replace("\r", "").Split('\n').Count(l => l == line);
        }

        /// <summary>
        /// Writes the same map once as mp text and once as a binary store, then loads each back and
        /// expects the output of the first run, apart from the remark the binary form drops.
        /// </summary>
        [Fact]
        public void MpAndBinaryReadBackToTheSameMap()
        {
            using (var m = new MpWiz())
            {
                m.Run(CoreTests.Map, "-output", m.File("o.mp"));
                string text = Body(m.Read("o.mp"));
                m.Run(CoreTests.Map, "-binary", "-output", m.File("o.bmp"));
                // standard input is not read when -load is given
                string other = "[IMG ID]\n[END-IMG ID]\n[POI]\nLabel=stdin\nData0=(1,1)\n[END]\n";

                Assert.Equal(text, Body(m.Run(other, "-load", m.File("o.mp"))));
                Assert.Equal(0, m.Code);
                // remarks are not part of the binary store
                Assert.Equal(text.Replace("; a remark\n", ""), Body(m.Run(other, "-load", m.File("o.bmp"), "-type", "bmp")));
                Assert.Equal(0, m.Code);
                // These make sure the compared text holds road ids and a restriction section, so
                // the equalities above cover them.
                Assert.Contains("RoadID=7", text);
                Assert.Contains("[Restrict]\nNod=101\nTraffPoints=100,101,102\nTraffRoads=7,8\n[END-Restrict]", text);
            }
        }

        /// <summary>
        /// A load with -target store must put the input's objects only into the store set, and
        /// -target operation only into the operation set; each input holds one POI, so the counts
        /// are 0 or 1.
        /// </summary>
        [Theory]
        [InlineData("mp")]
        [InlineData("bmp")]
        [InlineData("gpx")]
        [InlineData("shp")]
        public void TargetStoreKeepsObjectsOutOfTheOperationSet(string type)
        {
            using (var m = new MpWiz())
            {
                string file = m.File("in." + type);
                if (type == "mp") m.Write("in.mp", CoreTests.Map);
                if (type == "gpx") m.Write("in.gpx", Gpx);
                // The shapefile input is first written with -shp under the prefix in, and the
                // point file set is then loaded by its name without extension.
                if (type == "shp") { m.Run(CoreTests.Map, "-nooutput", "-0", m.File("in"), "-shp"); file = m.File("in_point"); }
                // a binary store written after a load into the store set keeps that set
                if (type == "bmp") m.Run(null, "-load", m.Write("s.mp", CoreTests.Map), "-target", "store", "-binary", "-output", file);

                // The run must write nothing to standard error; op.mp and st.mp then hold the
                // operation set and the store set, and the stored POI must carry no Bound text, so
                // -add_bound_extra leaves the store set alone.
                m.Run(null, "-nooutput", "-load", file, "-type", type, "-target", "store",
                      "-add_bound_extra", "-0", m.File("op.mp"), "-0", m.File("st.mp"), "-R");
                Assert.Equal("", m.Err);
                Assert.Equal(0, Count(m.Read("op.mp"), "[POI]"));
                Assert.Equal(1, Count(m.Read("st.mp"), "[POI]"));
                Assert.DoesNotContain("Bound", m.Read("st.mp"));

                // The binary input is checked with the store target only.
                if (type == "bmp") return;
                m.Run(null, "-nooutput", "-load", file, "-type", type, "-target", "operation",
                      "-0", m.File("op.mp"), "-0", m.File("st.mp"), "-R");
                Assert.Equal(1, Count(m.Read("op.mp"), "[POI]"));
                Assert.Equal(0, Count(m.Read("st.mp"), "[POI]"));
            }
        }

        /// <summary>
        /// A waypoint becomes a POI, with its GPX type as gpx_type, and the track one POLYLINE with
        /// a Data0 line per segment. Type is 0x0 since no type is given, only the first segment has
        /// an ele0 line because only it has elevations, and coordinates get six decimals.
        /// </summary>
        [Fact]
        public void GpxWaypointsAndTracks()
        {
            using (var m = new MpWiz())
            {
                string o = Body(m.Run(null, "-load", m.Write("t.gpx", Gpx), "-type", "gpx"));
                Assert.Equal(0, m.Code);
                Assert.Contains("[POI]\nType=0x0\nele=120.5\nname=Spring\ngpx_type=water\nData0=(47.500000,19.250000)\n[END]", o);
                Assert.Contains("[POLYLINE]\nType=0x0\nname=Walk\nele0=100,110\n" +
                    "Data0=(47.500000,19.000000),(47.500000,19.500000)\nData0=(48.000000,19.000000),(48.000000,19.500000)\n[END]", o);
            }
        }

        /// <summary>
        /// Root name and desc and the name, desc, link and type of track points must change
        /// nothing: the enriched file gives the same output as the plain one.
        /// </summary>
        [Fact]
        public void GpxNameDescAndTypeInTrackPointsOrAtTheRootAreSkipped()
        {
            using (var m = new MpWiz())
            {
                string plain = Body(m.Run(null, "-load", m.Write("a.gpx", Gpx), "-type", "gpx"));
                // GPX 1.0 has name and desc at the root; a track point may carry name, desc, type and link
                string rich = Gpx.Replace("<metadata>", "<name>Day</name><desc>out</desc><metadata>")
                    .Replace("<ele>100</ele>", "<ele>100</ele><name>P1</name><desc>first</desc><link href=\"http://x\"/><type>x</type>");
                Assert.Equal(plain, Body(m.Run(null, "-load", m.Write("b.gpx", rich), "-type", "gpx")));
                Assert.Equal(0, m.Code);
            }
        }

        /// <summary>
        /// A null shape in a point shapefile must be skipped without losing step with the attribute
        /// records, so the remaining point keeps its own label and type.
        /// </summary>
        [Fact]
        public void ShapefileNullShapeRecordKeepsTheRestInStep()
        {
            using (var m = new MpWiz())
            {
                m.Run("[IMG ID]\n[END-IMG ID]\n[POI]\nType=0x2f06\nLabel=One\nData0=(47.5,19.05)\n[END]\n" +
                      "[POI]\nType=0x2f07\nLabel=Two\nData0=(47.6,19.1)\n[END]\n", "-nooutput", "-0", m.File("s"), "-shp");
                // the first point record (8 + 20 bytes) becomes a null shape: number 1, content length 2 words, type 0
                byte[] shp = File.ReadAllBytes(m.File("s_point.shp"));
                // Joins the 100-byte file header, the 12-byte null record and everything from byte
                // 128 (100 + 8 + 20) on, so the second point record follows unchanged.
                File.WriteAllBytes(m.File("s_point.shp"), shp.Take(100).Concat(new byte[] { 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 0 }).Concat(shp.Skip(128)).ToArray());
                string o = Body(m.Run(null, "-load", m.File("s_point"), "-type", "shp"));
                Assert.Equal(0, m.Code);
                Assert.Equal("[POI]\nTYPE=0x2f07\nLABEL=Two\nData0=(47.600000,19.100000)\n[END]", o);
            }
        }

        /// <summary>
        /// Writes CoreTests.Map as shapefiles under prefix s and reads them back: with
        /// -shp_all_kinds the bare prefix loads points and lines, while s_polygon loads the polygon
        /// set alone.
        /// </summary>
        [Fact]
        public void ShapefilesWrittenByTheShpWriterReadBack()
        {
            using (var m = new MpWiz())
            {
                m.Run(CoreTests.Map, "-nooutput", "-0", m.File("s"), "-shp");
                string all = Body(m.Run(null, "-load", m.File("s"), "-type", "shp", "-shp_all_kinds"));
                Assert.Equal(0, m.Code);
                Assert.Contains("[POI]\nTYPE=0x2f06\nLABEL=Fuel\nData0=(47.500000,19.050000)\n[END]", all);
                Assert.Equal(2, Count(all, "[POLYLINE]"));
                Assert.Contains("LABEL=Main street\nData0=(47.500000,19.000000),(47.510000,19.010000),(47.520000,19.020000)\n[END]", all);

                // one file set; the polygon's closing vertex is dropped again
                string gon = Body(m.Run(null, "-load", m.File("s_polygon"), "-type", "shp"));
                // The outer contour and the hole each come back as their own Data0 line of four
                // vertices, the outer one first.
                Assert.Equal("[POLYGON]\nTYPE=0x4c\nLABEL=Lake\n" +
                    "Data0=(47.400000,19.000000),(47.400000,19.100000),(47.500000,19.100000),(47.500000,19.000000)\n" +
                    "Data0=(47.420000,19.020000),(47.420000,19.040000),(47.440000,19.040000),(47.440000,19.020000)\n[END]", gon);
            }
        }

        /// <summary>
        /// Checks a tagged node, a way carrying its route relation's tags, a multipolygon built
        /// from its member ways and a closed way turned into a polygon.
        /// </summary>
        [Fact]
        public void OsmNodesWaysAndMultipolygon()
        {
            using (var m = new MpWiz())
            {
                // a blank line in the type file is skipped
                string o = Body(m.Run(null, "-load", m.Write("t.osm", Osm), "-type", "osm",
                    "-osm_typefile", m.Write("types.txt", Types + "\n"), "-osm_typeextraname", "Kind", "-osm_createid"));
                Assert.Equal(0, m.Code);
                Assert.Contains("[POI]\namenity=cafe\nname=Kave\nKind=0x2a00\nid=n:8\nData0=(47.200000,19.200000)\n[END]", o);
                // Way 10 carries its own tag and the tags of route relation 21 only; without
                // -osm_relation the ref of relation 22 is not joined in.
                Assert.Contains("[POLYLINE]\nhighway=primary\ntype=route\nref=E75\nKind=0x02\nid=w:10\n" +
                    "Data0=(47.000000,19.000000),(47.000000,19.100000),(47.100000,19.100000)\n[END]", o);
                // the two outer ways joined into one ring, the inner way as a second contour, not an object of its own
                Assert.Contains("[POLYGON]\nid=r:20\ntype=multipolygon\nleisure=park\nKind=0x17\n" +
                    "Data0=(47.000000,19.000000),(47.000000,19.100000),(47.100000,19.100000),(47.100000,19.000000)\n" +
                    "Data0=(47.020000,19.020000),(47.020000,19.040000),(47.040000,19.040000)\n[END]", o);
                // Ways 10 (nodes 1,2,3) and 11 (3,4,1) meet at node 3 and close at node 1, which
                // gives the outer ring 1,2,3,4; way 12 (5,6,7,5) gives the inner contour 5,6,7.
                Assert.DoesNotContain("id=w:12", o);
                // the joined way 11 is used up by the ring (way 10 is a line of its own)
                Assert.DoesNotContain("id=w:11", o);
                // a closed way is a polygon without its repeated last node
                Assert.Contains("[POLYGON]\nid=w:13\nlanduse=forest\nKind=0x50\n" +
                    "Data0=(47.200000,19.200000),(47.300000,19.300000),(47.040000,19.040000)\n[END]", o);
            }
        }

        /// <summary>
        /// Way 10 lies in two route relations. Counting Type=0x02 and Type=0x03 lines gives how
        /// many line objects come out of it, and reftag shows how the relations' ref values end up
        /// on it: one object with E75 by default, two with -osm_multiobjects, and both refs joined
        /// by ';' under the -osm_relation rule.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "ref=E75\n", 1)]
        [InlineData(new[] { "-osm_multiobjects" }, "ref=E75\n", 2)]
        [InlineData(new[] { "-osm_relation", "ref+|;|type|route|ref" }, "ref=E75;REF2\n", 1)]
        [InlineData(new[] { "-osm_relation", "ref+|;|type|route|ref", "-osm_relationtagvalueonce", "-osm_relationtagjoinmode", "join_all" }, "ref=E75\n", 1)]
        public void OsmRelationTagsAndMultiObjects(string[] opts, string reftag, int lines)
        {
            using (var m = new MpWiz())
            {
                // with the last case both routes carry the same ref, which -osm_relationtagvalueonce writes once
                m.Write("t.osm", opts.Contains("-osm_relationtagvalueonce") ? Osm.Replace("REF2", "E75") : Osm);
                // Without -osm_typeextraname the type code goes on Type= lines, which the count
                // below relies on.
                string o = Body(m.Run(null, new[] { "-load", m.File("t.osm"), "-type", "osm", "-osm_typefile", m.Write("types.txt", Types) }.Concat(opts).ToArray()));
                Assert.Equal(0, m.Code);
                Assert.Equal(lines, o.Split('\n').Count(l => l == "Type=0x02" || l == "Type=0x03"));
                Assert.Contains(reftag, o);
                // join_all gives the multipolygon the tags of its member ways
                Assert.Equal(opts.Contains("join_all"), o.Contains("leisure=park\nhighway=primary\n"));
            }
        }

        /// <summary>
        /// near.gpx, in a sub folder, keeps the original track; far.gpx moves the second segment
        /// from latitude 48 to 48.1; x.txt must not be listed.
        /// </summary>
        [Theory]
        [InlineData("1", "near.gpx")]
        [InlineData("20", "far.gpx\nnear.gpx")]
        public void FindCloseListsGpxFilesWithinKm(string km, string expected)
        {
            using (var m = new MpWiz())
            {
                Directory.CreateDirectory(m.File("d/sub"));
                m.Write("d/sub/near.gpx", Gpx);
                m.Write("d/far.gpx", Gpx.Replace("lat=\"48\"", "lat=\"48.1\""));
                m.Write("d/x.txt", "not a gpx");
                // From 48.005,19.2 every track point of near.gpx is at least 0.2 degrees of
                // longitude, about 15 km, away, but its segment along latitude 48 passes 0.005
                // degrees, about 0.56 km, south of it. So the 1 km match cannot come from a track
                // point alone. far.gpx lies about 10.6 km north and is found only at 20 km.
                m.Run(null, "-noinput", "-nooutput", "-find_close", m.File("d"), "-pos", "48.005,19.2", "-dist", km);
                Assert.Equal(2, m.Code);
                // Names are sorted so the comparison does not depend on the order in which paths
                // are printed.
                var found = m.Out.Replace("\r", "").Split('\n').Where(l => l.Length > 0).Select(Path.GetFileName).OrderBy(f => f);
                Assert.Equal(expected, string.Join("\n", found));
            }
        }

        /// <summary>
        /// A position with ';' instead of ',' and a -dist with no -pos must each end with exit code
        /// 1 and the given error.
        /// </summary>
        [Theory]
        [InlineData("-pos requires a lat,lon tuple", "-pos", "48.005;19.2")]
        [InlineData("requires the -pos lat,lon option", "-dist", "1")]
        public void FindCloseWithoutAValidPosIsRefused(string error, params string[] opts)
        {
            using (var m = new MpWiz())
            {
                Directory.CreateDirectory(m.File("d"));
                m.Run(null, new[] { "-noinput", "-nooutput", "-find_close", m.File("d") }.Concat(opts).ToArray());
                Assert.Equal(1, m.Code);
                Assert.Contains(error, m.Err);
            }
        }

        /// <summary>
        /// Each file type refuses a missing file and an unknown type name is refused; either way
        /// the map on standard input is not written out.
        /// </summary>
        [Theory]
        [InlineData("mp", "Could not find file")]
        [InlineData("gpx", "Could not find file")]
        [InlineData("shp", "Could not find file")]
        [InlineData("osm", "Could not find file")]
        [InlineData("bmp", "Could not find file")]
        [InlineData("png", "requires a valid type name")]
        public void MissingFileOrUnknownTypeIsRefused(string type, string error)
        {
            using (var m = new MpWiz())
            {
                m.Run(CoreTests.Map, "-load", m.File("missing"), "-type", type);
                Assert.Equal(1, m.Code);
                Assert.Contains(error, m.Err);
                Assert.Equal("", m.Out);
            }
        }
    }
}
