/*
 * Runs the map tool's output writers end to end. Each test feeds the shared .mp text to its own
 * MpWiz inside a using block, passes command-line switches, and then checks the files written to
 * the instance's folder: as text, as raw bytes, or parsed into LINQ to XML trees. Run, Xml and
 * Json wrap the common steps, and J looks up JSON members in the trees that Json produces. BigInt
 * and Dbf decode the binary shapefile and dBASE layouts so that their headers and records can be
 * compared field by field.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace mp.wiz.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// Every expectation below depends on this exact text. It has two POIs, two polylines that
        /// share the vertex (47.51,19.01), one polygon with two Data0 rings (an outer ring and a
        /// smaller ring inside it) and one restriction. Its bounds are lat 47 to 47.52 and lon 19
        /// to 19.1, taken from the park's corners and the end of Side.
        /// </summary>
        const string Map =
"[IMG ID]\nID=11\nName=Test map\n[END-IMG ID]\n" +
"[POI]\nType=0x2c00\nLabel=Bank & Co\nSpeed=5\ngpx_type=atm\nData0=(47.500000,19.000000)\n[END]\n" +
"[POI]\nType=0x2f00\nLabel=Shop\nname=Shop <1>\nsym=Flag\nData0=(47.510000,19.020000)\n[END]\n" +
"[POLYLINE]\nType=0x06\nLabel=Main street\nSpeed=3\nRoadID=7\nRouteParam=3,0,1,0,0,0,0,0,0,0,0,0\n" +
"Attr1=12\nSpd0=30\nBit3=1\nFolder=Roads/Main\nMinL=64\nAlt=120\n" +
"Data0=(47.500000,19.000000),(47.500000,19.010000),(47.510000,19.010000)\nNod1=0,100,0\nNod2=2,200,1\n[END]\n" +
"[POLYLINE]\nType=0x07\nLabel=Side\nRoadID=8\nFolder=Roads/Side\n" +
"Data0=(47.510000,19.010000),(47.520000,19.010000)\nNod1=0,200,0\nNod2=1,300,0\n[END]\n" +
"[POLYGON]\nType=0x4e\nLabel=Park\n" +
"Data0=(47.000000,19.000000),(47.000000,19.100000),(47.100000,19.100000),(47.100000,19.000000)\n" +
"Data0=(47.020000,19.020000),(47.020000,19.050000),(47.050000,19.050000),(47.050000,19.020000)\n[END]\n" +
"[Restrict]\nNod=200\nTraffPoints=100,200,300\nTraffRoads=7,8\n[END-Restrict]\n";

        /// <summary>
        /// This square, from lat 46 to 48 and lon 18 to 20, encloses every object in Map, so
        /// passing it as the -c file keeps everything.
        /// </summary>
        const string Big = "[POLYGON]\nType=0x4b\nData0=(46,18),(46,20),(48,20),(48,18)\n[END]\n";

        /// <summary>
        /// -nooutput goes before the caller's switches, and the expected exit code is 2, not 0.
        /// m.Err is the assertion message, so a failing run shows the tool's error text.
        /// </summary>
        static void Run(MpWiz m, params string[] args)
        {
            m.Run(Map, new[] { "-nooutput" }.Concat(args).ToArray());
            Assert.True(m.Code == 2, m.Err);
        }

        static XDocument Xml(MpWiz m, string file)
        {
            // XDocument.Parse throws on malformed XML, so a badly formed output fails the test
            // here.
            return XDocument.Parse(m.Read(file));
        }

        static XElement Json(MpWiz m, string file)
        {
            // JsonReaderWriterFactory exposes JSON as XML: an object becomes an element with its
            // members as children, and an array holds item children. The Max quotas stop large
            // outputs from being rejected by the reader's limits.
            byte[] b = Encoding.UTF8.GetBytes(m.Read(file));
            using (var r = JsonReaderWriterFactory.CreateJsonReader(b, XmlDictionaryReaderQuotas.Max))
                return XElement.Load(r);
        }

        // a JSON member by its key (keys that are no XML names are kept in the item attribute)
        static XElement J(XElement o, string key)
        {
            // First throws when no member matches, so a missing key fails the test. Matching on
            // the element name covers keys that are valid XML names.
            return o.Elements().First(e => (string)e.Attribute("item") == key || e.Name.LocalName == key);
        }

        [Fact]
        public void MpIsWrittenFromTheMiddleOfTheChain()
        {
            using (var m = new MpWiz())
            {
                // Speed=5 is still 5 in part.mp but 50 in the returned text, which shows the -0
                // file is written before the -calculate step that follows it in the chain.
                string o = m.Run(Map, "-0", "part.mp", "-calculate", "10", "-extra", "Speed");
                // This run has no -nooutput, and here the expected code is 0 rather than the 2
                // that Run expects.
                Assert.Equal(0, m.Code);
                string part = m.Read("part.mp");
                Assert.Contains("[IMG ID]\nID=11\nName=Test map\n[END-IMG ID]", part);
                Assert.Contains("Label=Bank & Co\nSpeed=5\n", part);
                // RoadID and the Nod lines must come out unchanged and in their original order
                // after Data0.
                Assert.Contains("RoadID=7\nData0=(47.500000,19.000000),(47.500000,19.010000),(47.510000,19.010000)\nNod1=0,100,0\nNod2=2,200,1\n", part);
                Assert.Contains("[Restrict]", part);
                Assert.Contains("Label=Bank & Co\nSpeed=50\n", o);
            }
        }

        // -rectangle_filter -i moves what lies outside into the store set
        [Theory]
        [InlineData("Shop,Side,Park", "-R")]
        [InlineData("Bank & Co,Main street,Shop,Side,Park", "-R", "-O")]
        [InlineData("Shop,Side,Park", "-O", "-R")]
        [InlineData("Bank & Co,Main street,Shop,Side,Park", "-p", "Label", "-R", "-O")]
        [InlineData("47,19,47.52,19.1", "-p", "<mapbounds>", "-R")]
        public void StoreSetSwitchesChooseTheSets(string expected, params string[] sw)
        {
            using (var m = new MpWiz())
            {
                // The rectangle lat 47.49–47.505, lon 18.99–19.005 holds only (47.5,19.0): Bank &
                // Co and the first vertex of Main street. Shop, Side and Park lie outside it. -R
                // and -O in opposite order give different results, so the order of the two
                // switches counts.
                Run(m, new[] { "-4", "47.49,18.99,47.505,19.005", "-i", "-0", "p.mp" }.Concat(sw).ToArray());
                string p = m.Read("p.mp");
                // Map output is reduced to its Label values in file order. -p output has no [END]
                // lines and is compared as written. In the "-R -O" case, Bank & Co and Main street
                // come before the other three objects.
                if (p.Contains("[END]"))
                    p = string.Join(",", p.Split('\n').Where(l => l.StartsWith("Label=")).Select(l => l.Substring(6)));
                Assert.Equal(expected, p);
            }
        }

        [Fact]
        public void AppendAndBinary()
        {
            using (var m = new MpWiz())
            {
                // The file is seeded before the run, so -a must keep "PRE\n" at the front and add
                // the map after it.
                m.Write("a.mp", "PRE\n");
                Run(m, "-0", "a.mp", "-a");
                string a = m.Read("a.mp");
                Assert.StartsWith("PRE\n", a);
                // Exactly two [POI] lines means the map was appended once.
                Assert.Equal(2, a.Split('\n').Count(l => l == "[POI]"));

                // The -B output still holds the label bytes but has no section headers like the
                // text format.
                Run(m, "-0", "b.bin", "-B");
                string b = Encoding.UTF8.GetString(File.ReadAllBytes(m.File("b.bin")));
                Assert.Contains("Bank & Co", b);
                Assert.DoesNotContain("[POI]", b);
                // With -R, the Bank & Co label is no longer in the written file.
                Run(m, "-0", "r.bin", "-B", "-R");
                Assert.DoesNotContain("Bank & Co", Encoding.UTF8.GetString(File.ReadAllBytes(m.File("r.bin"))));
            }
        }

        [Fact]
        public void Magellan()
        {
            using (var m = new MpWiz())
            {
                Run(m, "-0", "g.txt", "-!");
                // Only the POIs appear. Each one is written as its type in brackets and then
                // "label; lon; lat", with a comma as the decimal separator and longitude first,
                // and a blank line separates the entries.
                Assert.Equal("[0x2c00]\nBank & Co; 19,000000; 47,500000\n\n[0x2f00]\nShop; 19,020000; 47,510000\n", m.Read("g.txt"));
            }
        }

        [Fact]
        public void RoutingXml()
        {
            using (var m = new MpWiz())
            {
                // -A, -D and -bit_extras pick extras by their name prefix (Attr1, Spd0, Bit3) and
                // turn them into attribute, speed and bits children. "-i Label" makes the label
                // the edge id, -xml_addition is copied into the root as is, and -write_type_too
                // adds the Type attribute.
                Run(m, "-0", "r.xml", "-x", "-A", "Attr", "-D", "Spd", "-bit_extras", "Bit", "-C", "-i", "Label",
                    "-xml_addition", "<meta v=\"1\"/>", "-write_type_too", "Type");
                XElement x = Xml(m, "r.xml").Root;
                Assert.Equal("1", (string)x.Element("meta").Attribute("v"));
                var edges = x.Elements("edge").ToList();
                // Each road yields two edges, so Main street and Side give four.
                Assert.Equal(4, edges.Count);
                XElement e = edges[0];
                // Main street's first edge runs from node 100 at vertex 0 to node 200 at vertex 2,
                // taken from Nod1=0,100,0 and Nod2=2,200,1, with coordinates at six decimals.
                Assert.Equal("Main street|100|0|47.500000|19.000000|200|2|47.510000|19.010000|0|0x06",
                    string.Join("|", new[] { "id", "from", "fromord", "fromlat", "fromlon", "to", "toord", "tolat", "tolon", "oneway", "type" }
                        .Select(n => (string)e.Attribute(n))));
                // Precision 0 compares the values rounded to whole numbers. The polyline spans
                // 0.01° east and then 0.01° north at lat 47.5, roughly 750 plus 1110, so the
                // length is the sum along all its vertices, not the straight line between the end
                // nodes.
                Assert.Equal(1862, (double)e.Attribute("length"), 0);
                Assert.Equal("1", (string)edges[1].Attribute("oneway"));
                Assert.Equal("100", (string)edges[1].Attribute("to"));
                // Each child's index is the digit that follows the matched prefix, and its value
                // is the extra's value. For example, Spd0=30 gives "speed 0 30".
                Assert.Equal("attribute 1 12,speed 0 30,bits 3 1", string.Join(",", edges[1].Elements()
                    .Select(c => c.Name + " " + c.Attribute("index").Value + " " + c.Attribute("value").Value)));
                Assert.Equal("0", (string)edges[3].Attribute("oneway"));
                Assert.Empty(edges[3].Elements());
                // The first edgecoos lists all three vertices of Main street, including the one
                // between the two nodes.
                Assert.Equal(3, x.Elements("edgecoos").First().Elements("coo").Count());
                XElement t = x.Element("trestrict");
                // The restriction's from/through/to come from TraffPoints=100,200,300 in order.
                Assert.Equal("100 200 300", t.Attribute("from").Value + " " + t.Attribute("through").Value + " " + t.Attribute("to").Value);
            }
        }

        /// <summary>
        /// Objects come out in file order, separated by commas by default.
        /// </summary>
        [Theory]
        [InlineData("Bank & Co,Shop,Main street,Side,Park", "-p", "Label")]
        [InlineData("Bank & Co|5\nShop|\nMain street|3\nSide|\nPark|", "-p", "Label,Speed", "-param_separator", "|", "-object_separator", "\\n")]
        [InlineData("47,19,47.52,19.1", "-p", "<mapbounds>")]
        public void ParameterList(string expected, params string[] sw)
        {
            using (var m = new MpWiz())
            {
                Run(m, new[] { "-0", "p.txt" }.Concat(sw).ToArray());
                Assert.Equal(expected, m.Read("p.txt"));
            }
        }

        [Fact]
        public void Gpx()
        {
            using (var m = new MpWiz())
            {
                Run(m, "-0", "g.gpx", "-gpx");
                XNamespace n = "http://www.topografix.com/GPX/1/1";
                XElement g = Xml(m, "g.gpx").Root;
                var w = g.Elements(n + "wpt").ToList();
                Assert.Equal("47.500000 19.000000", w[0].Attribute("lat").Value + " " + w[0].Attribute("lon").Value);
                // GpxReader keeps <type> as the extra gpx_type: the writer gives it back
                Assert.Equal("atm", (string)w[0].Element(n + "type"));
                // name is in CDATA and stays as it is
                Assert.Equal("Shop <1>", (string)w[1].Element(n + "name"));
                Assert.Equal("Flag", (string)w[1].Element(n + "sym"));
                // Without -gpx_polygons only the two polylines become tracks, and the park is left
                // out.
                Assert.Equal(2, g.Elements(n + "trk").Count());

                Run(m, "-0", "p.gpx", "-gpx", "-gpx_polygons");
                var trk = Xml(m, "p.gpx").Root.Elements(n + "trk").ToList();
                Assert.Equal(3, trk.Count);
                var segs = trk[2].Elements(n + "trkseg").Select(s => s.Elements(n + "trkpt").Select(p => p.Attribute("lat").Value + "," + p.Attribute("lon").Value).ToList()).ToList();
                // Each ring has four vertices plus its first one repeated to close it, so each
                // trkseg holds 5 points, one segment per ring. Point [4] of the second segment is
                // therefore the inner ring's start.
                Assert.Equal(new[] { 5, 5 }, segs.Select(s => s.Count));
                Assert.Equal("47.020000,19.020000", segs[1][4]);
            }
        }

        /// <summary>
        /// Reads a 32-bit integer in big-endian order, the byte order that shapefile headers and
        /// record headers use. The other shapefile fields are little-endian and are read with
        /// BitConverter.
        /// </summary>
        static int BigInt(byte[] b, int o) { return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]; }

        // the .dbf as "NAME:type:len" fields and its records' text
        static string Dbf(byte[] f)
        {
            // The dBASE header holds the record count at offset 4, the header length at 8 and the
            // record length at 10, read little-endian. Field descriptors are 32 bytes each from
            // offset 32, up to the 0x0d terminator, with an 11-byte zero-padded name, a type
            // letter at 11 and a length at 16.
            int n = BitConverter.ToInt32(f, 4), hl = BitConverter.ToInt16(f, 8), rl = BitConverter.ToInt16(f, 10);
            var sb = new StringBuilder();
            for (int i = 32; f[i] != 0x0d; i += 32)
                sb.Append(Encoding.ASCII.GetString(f, i, 11).TrimEnd('\0') + ":" + (char)f[i + 11] + ":" + f[i + 16] + " ");
            for (int r = 0; r < n; r++)
                sb.Append("|" + Encoding.ASCII.GetString(f, hl + r * rl, rl));
            // The file must end exactly after the last record plus one 0x1a end-of-file byte.
            Assert.Equal(hl + n * rl + 1, f.Length);
            Assert.Equal(0x1a, f[f.Length - 1]);
            return sb.ToString();
        }

        [Fact]
        public void Shapefiles()
        {
            using (var m = new MpWiz())
            {
                // "-0 s" is a base name: each geometry kind gets its own s_point, s_polyline and
                // s_polygon files.
                Run(m, "-0", "s", "-shp");
                byte[] shp = File.ReadAllBytes(m.File("s_polygon.shp"));
                Assert.Equal(9994, BigInt(shp, 0));
                // The header's file length counts 16-bit words, so it equals half the byte count.
                Assert.Equal(shp.Length / 2, BigInt(shp, 24));
                Assert.Equal(5, BitConverter.ToInt32(shp, 32));
                // The bounding box is xmin, ymin, xmax, ymax, with longitude as x. Here it comes
                // from the park's outer corners.
                Assert.Equal(new[] { 19.0, 47.0, 19.1, 47.1 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToDouble(shp, 36 + 8 * i)));
                // record 1: type, box, 2 parts, 10 points (each ring closed), parts at 0 and 5
                Assert.Equal(1, BigInt(shp, 100));
                // There is only one polygon, so its content length in words is the file size minus
                // the 100-byte header and the 8-byte record header, halved.
                Assert.Equal((shp.Length - 108) / 2, BigInt(shp, 104));
                // From offset 144 come the part count, the point count and the part starts. Both
                // 4-vertex rings are closed, so there are 10 points and the second ring starts at
                // index 5.
                Assert.Equal(new[] { 2, 10, 0, 5 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(shp, 144 + 4 * i)));
                // Points start at byte 160 with 16 bytes each, so index 9 is the repeated first
                // vertex of the inner ring, (19.02, 47.02).
                Assert.Equal(new[] { 19.02, 47.02 }, new[] { BitConverter.ToDouble(shp, 160 + 16 * 9), BitConverter.ToDouble(shp, 168 + 16 * 9) });
                byte[] shx = File.ReadAllBytes(m.File("s_point.shx"));
                // Each .shx entry is an offset and a length in words. The first record sits at
                // word 50 (byte 100), a point's content is 10 words (type, x, y = 20 bytes), and
                // the second record is at 50 + 4 + 10 = 64.
                Assert.Equal(new[] { 50, 10, 64, 10 }, Enumerable.Range(0, 4).Select(i => BigInt(shx, 100 + 4 * i)));
                // The second point record begins at byte 128, and its x follows the 8-byte header
                // and the 4-byte type, giving Shop's longitude.
                Assert.Equal(19.02, BitConverter.ToDouble(File.ReadAllBytes(m.File("s_point.shp")), 128 + 12));
                // Field names are uppercased by default, and Speed is numeric because its only
                // value, 5, is a number. Shop's row is padded: "Shop" to 9 bytes, then blank SPEED
                // and GPX_TYPE.
                Assert.Equal("TYPE:C:6 LABEL:C:9 SPEED:N:1 GPX_TYPE:C:3 NAME:C:8 SYM:C:4 | 0x2c00Bank & Co5atm            | 0x2f00Shop         Shop <1>Flag",
                    Dbf(File.ReadAllBytes(m.File("s_point.dbf"))));
                Assert.StartsWith("GEOGCS[", File.ReadAllText(m.File("s_polyline.prj")));
            }
        }

        [Fact]
        public void ShapefileOptions()
        {
            using (var m = new MpWiz())
            {
                // The map is cut before the first polyline, so only the two POIs remain, and Shop
                // gets an extra key with no value.
                string map = Map.Substring(0, Map.IndexOf("[POLYLINE]")).Replace("Label=Shop\n", "Label=Shop\nEmpty=\n");
                m.Run(map, "-nooutput", "-0", "t", "-shp", "-shp_writeempty", "POLYGON", "-shp_writeempty_att", "-shp_emptyatt_nozerolength",
                    "-shp_textfields", "^Spe", "-shp_createprj", "no", "-shp_mandatory_atts", "Note,Label", "-shp_upper_fieldnames", "no");
                Assert.Equal(2, m.Code);
                // Ordinal sorting keeps the comparison stable. There are no polyline files because
                // the input has none, and no .prj because of "-shp_createprj no".
                Assert.Equal(new[] { "t_point.dbf", "t_point.shp", "t_point.shx", "t_polygon.dbf", "t_polygon.shp", "t_polygon.shx" },
                    Directory.GetFiles(m.Dir, "t_*").Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal));
                // Field names keep their case, ^Spe forces Speed to type C, the empty key becomes
                // a one-byte field, and the mandatory Note is added at the end while Label is
                // already present.
                Assert.Equal("Type:C:6 Label:C:9 Speed:C:1 gpx_type:C:3 Empty:C:1 name:C:8 sym:C:4 Note:C:1 | 0x2c00Bank & Co5atm              | 0x2f00Shop          Shop <1>Flag ",
                    Dbf(File.ReadAllBytes(m.File("t_point.dbf"))));
                byte[] shp = File.ReadAllBytes(m.File("t_polygon.shp"));
                // The forced polygon file is a bare 100-byte header: length 50 words and shape
                // type 5, with no records.
                Assert.Equal(new[] { 100, 50, 5 }, new[] { shp.Length, BigInt(shp, 24), BitConverter.ToInt32(shp, 32) });
                // The empty polygon table has only the two mandatory fields and no records, so
                // nothing follows the field list.
                Assert.Equal("Note:C:1 Label:C:1 ", Dbf(File.ReadAllBytes(m.File("t_polygon.dbf"))));
            }
        }

        [Fact]
        public void ShapefileEmptyValueKeepsTheNumericType()
        {
            using (var m = new MpWiz())
            {
                // Shop's Speed key has an empty value, while Bank & Co has 5.
                m.Run(Map.Replace("Label=Shop\n", "Label=Shop\nSpeed=\n"), "-nooutput", "-0", "e", "-shp", "-shp_writeempty_att");
                Assert.Equal(2, m.Code);
                // The empty value does not turn the numeric Speed field into text.
                Assert.Contains(" SPEED:N:1 ", Dbf(File.ReadAllBytes(m.File("e_point.dbf"))));
            }
        }

        [Fact]
        public void Osm()
        {
            using (var m = new MpWiz())
            {
                Run(m, "-0", "o.osm", "-osm");
                XElement o = Xml(m, "o.osm").Root;
                // With no version switch the root says 0.5, and ids are negative, starting at -1.
                Assert.Equal("0.5", (string)o.Attribute("version"));
                XElement bank = o.Elements("node").First();
                Assert.Equal("-1 47.500000 19.000000 Label=Bank & Co", bank.Attribute("id").Value + " " + bank.Attribute("lat").Value + " " + bank.Attribute("lon").Value
                    + " " + bank.Elements("tag").Where(t => t.Attribute("k").Value == "Label").Select(t => "Label=" + t.Attribute("v").Value).Single());
                // 2 points, 12 distinct vertices (the lines share one)
                Assert.Equal(14, o.Elements("node").Count());
                var ways = o.Elements("way").ToList();
                // Four ways: the two polylines and one per park ring.
                Assert.Equal(4, ways.Count);
                // the two lines meet in one node
                Assert.Single(ways[0].Elements("nd").Select(e => e.Attribute("ref").Value).Intersect(ways[1].Elements("nd").Select(e => e.Attribute("ref").Value)));
                // a ring is closed by repeating its first node
                Assert.Equal(ways[2].Elements("nd").First().Attribute("ref").Value, ways[2].Elements("nd").Last().Attribute("ref").Value);
                XElement rel = o.Element("relation");
                // The relation's members are the two ring ways, in ring order.
                Assert.Equal(new[] { ways[2].Attribute("id").Value, ways[3].Attribute("id").Value }, rel.Elements("member").Select(e => e.Attribute("ref").Value));
                // By default the multipolygon's tags sit on the relation, so the ring ways carry
                // none.
                Assert.Equal("type=multipolygon Type=0x4e Label=Park", string.Join(" ", rel.Elements("tag").Select(t => t.Attribute("k").Value + "=" + t.Attribute("v").Value)));
                Assert.Empty(ways[2].Elements("tag"));
            }
        }

        [Fact]
        public void OsmOptions()
        {
            using (var m = new MpWiz())
            {
                // The lines are tab-separated: object kind, type, then key/value pairs, so the
                // park gets both leisure=park and area=yes. "0x2C00" still matches the POI written
                // as 0x2c00.
                m.Write("tm.txt", "POI\t0x2C00\tamenity\tbank\nPOLYGON\t0x4e\tleisure\tpark\tarea\tyes\n");
                Run(m, "-0", "o.osm", "-osm", "-osm_typemapfile", "tm.txt", "-osm_writerole", "yes", "-osm_multipolygon_tagging", "R-O+",
                    "-osm_version", "0.6", "-osm_tagmap_file", "tags.xml", "-osm_positiveids", "-osm_allowedkeys", "^Label$");
                XElement o = Xml(m, "o.osm").Root;
                Assert.Equal("0.6", (string)o.Attribute("version"));
                // The bound box is minlat,minlon,maxlat,maxlon at six decimals.
                Assert.Equal("47.000000,19.000000,47.520000,19.100000", (string)o.Element("bound").Attribute("box"));
                // Every element with an id carries version 1 in this run.
                Assert.All(o.Elements().Where(e => e.Attribute("id") != null), e => Assert.Equal("1", (string)e.Attribute("version")));
                XElement bank = o.Elements("node").First();
                // With -osm_positiveids the first node is 1. ^Label$ keeps only Label among the
                // map's own keys, after the mapped tags.
                Assert.Equal("1 amenity=bank Label=Bank & Co", bank.Attribute("id").Value + " " + string.Join(" ", bank.Elements("tag").Select(t => t.Attribute("k").Value + "=" + t.Attribute("v").Value)));
                var ways = o.Elements("way").ToList();
                // With "R-O+" the park's tags go on its first ring way instead of the relation.
                Assert.Equal("leisure=park area=yes Label=Park", string.Join(" ", ways[2].Elements("tag").Select(t => t.Attribute("k").Value + "=" + t.Attribute("v").Value)));
                XElement rel = o.Element("relation");
                Assert.Equal(new[] { "outer", "outer" }, rel.Elements("member").Select(e => e.Attribute("role").Value));
                // The ring ways are 3 and 4 although 14 nodes come first, so way ids are counted
                // apart from node ids.
                Assert.Equal(new[] { "3", "4" }, rel.Elements("member").Select(e => e.Attribute("ref").Value));
                Assert.Single(rel.Elements("tag"));
                string tags = m.Read("tags.xml");
                Assert.Contains("<osm-tag key=\"amenity\" value=\"bank\"/>", tags);
                Assert.Contains("<osm-tag key=\"Label\" value=\"Park\"/>", tags);
                // The tag map lists the pairs that were written, so the filtered-out Type key is
                // absent.
                Assert.DoesNotContain("key=\"Type\"", tags);

                // the cut by a polygon around all marks the park's inner ring as a hole
                m.Write("big.mp", Big);
                // Here the park's second ring is marked inner, and "I+R-" puts its tags on the
                // inner ring way, not on the outer one.
                Run(m, "-c", "big.mp", "-0", "h.osm", "-osm", "-osm_writerole", "yes", "-osm_multipolygon_tagging", "I+R-");
                o = Xml(m, "h.osm").Root;
                Assert.Equal(new[] { "outer", "inner" }, o.Element("relation").Elements("member").Select(e => e.Attribute("role").Value));
                Assert.Equal(new[] { 0, 2 }, o.Elements("way").Skip(2).Select(w => w.Elements("tag").Count()));
            }
        }

        [Fact]
        public void OsmTagMapOfPointsOnly()
        {
            using (var m = new MpWiz())
            {
                m.Run(Map.Substring(0, Map.IndexOf("[POLYLINE]")), "-nooutput", "-0", "o.osm", "-osm", "-osm_tagmap_file", "tags.xml");
                Assert.Equal(2, m.Code);
                Assert.Equal(2, Xml(m, "o.osm").Root.Elements("node").Count());
                // The tag map is written even with no ways, and & is escaped as &amp;.
                Assert.Contains("<osm-tag key=\"Label\" value=\"Bank &amp; Co\"/>", m.Read("tags.xml"));
            }
        }

        [Fact]
        public void TopoJson()
        {
            using (var m = new MpWiz())
            {
                Run(m, "-0", "t.json", "-topojson");
                XElement t = Json(m, "t.json");
                Assert.Equal("Topology", (string)t.Element("type"));
                // Coordinates are quantized with scale 1e-6 and translated to the minimum lon 19
                // and lat 47.
                Assert.Equal(new[] { 1e-6, 1e-6, 19, 47 }, J(t, "transform").Elements().SelectMany(e => e.Elements()).Select(e => (double)e));
                var arcs = J(t, "arcs").Elements().Select(a => string.Join(" ", a.Elements().Select(p => string.Join(",", p.Elements().Select(v => v.Value))))).ToList();
                // Arcs are delta-encoded. Main street starts at (19.0,47.5) → (0,500000), then
                // moves +10000 in x (0.01° lon) and +10000 in y. Each park ring returns to its
                // start, so its deltas sum to zero.
                Assert.Equal(new[] { "0,500000 10000,0 0,10000", "10000,510000 0,10000",
                    "0,0 100000,0 0,100000 -100000,0 0,-100000", "20000,20000 30000,0 0,30000 -30000,0 0,-30000" }, arcs);
                var geo = J(J(J(t, "objects"), "TopoJsonObjects"), "geometries").Elements().ToList();
                Assert.Equal("Point Point LineString LineString Polygon", string.Join(" ", geo.Select(g => g.Element("type").Value)));
                // Points are not arcs: Shop's position is absolute, (19.02,47.51) → 20000,510000.
                Assert.Equal("20000,510000", string.Join(",", J(geo[1], "coordinates").Elements().Select(v => v.Value)));
                Assert.Equal("Bank & Co", J(J(geo[0], "properties"), "Label").Value);
                Assert.Equal("1", J(geo[3], "arcs").Value);
                // The polygon refers to one arc per ring, 2 and 3, after the lines' arcs 0 and 1.
                Assert.Equal("2 3", string.Join(" ", J(geo[4], "arcs").Elements().Select(r => r.Value)));
            }
        }

        [Fact]
        public void JVectorMap()
        {
            using (var m = new MpWiz())
            {
                Run(m, "-0", "j.json", "-jvectormap");
                XElement j = Json(m, "j.json");
                // Paths are keyed by Label, and points get no path.
                Assert.Equal(new[] { "Main street", "Side", "Park" }, J(j, "paths").Elements().Select(p => (string)p.Attribute("item") ?? p.Name.LocalName));
                // Longitude grows to the right and latitude upward, so the y values shrink as Main
                // street goes north. In this output even the polyline ends with Z.
                Assert.Equal("M0.00,160.00 L80.00,160.00 L80.00,80.00 Z", J(J(j, "paths"), "Main street").Element("path").Value);
                Assert.Equal("merc", J(j, "projection").Element("type").Value);

                Run(m, "-0", "k.json", "-jvectormap", "-jvm_key", "Type", "-jvm_name", "Label", "-jvm_proj", "mill", "-jvm_width", "400", "-jvm_insets");
                j = Json(m, "k.json");
                XElement park = J(J(j, "paths"), "0x4e");
                Assert.Equal("Park", park.Element("name").Value);
                // Both park rings are in one path, each starting with M, with a single Z at the
                // end. With width 400, lon 19→0 and 19.1→400.
                Assert.Equal("M0.00,2080.00 L400.00,2080.00 L400.00,1680.00 L0.00,1680.00 M80.00,2000.00 L200.00,2000.00 L200.00,1880.00 L80.00,1880.00 Z", park.Element("path").Value);
                Assert.Equal(400, (int)J(j, "width"));
                // The height equals the y of the southernmost point, lat 47.0 at 2080.
                Assert.Equal(2080, (double)J(j, "height"), 6);
                Assert.Equal("mill", J(j, "projection").Element("type").Value);
                // The inset's bbox is given as lon/lat pairs, covering the whole map.
                Assert.Equal("19 47 19.1 47.52", string.Join(" ", J(j, "insets").Elements().Single().Element("bbox").Elements().SelectMany(p => p.Elements()).Select(v => v.Value)));
            }
        }

        [Fact]
        public void Kml()
        {
            using (var m = new MpWiz())
            {
                m.Write("big.mp", Big);
                // -c with Big encloses every object, and -kml_name takes each placemark's name
                // from Label.
                Run(m, "-c", "big.mp", "-0", "k.kml", "-kml", "-kml_name", "Label");
                XNamespace n = "http://www.opengis.net/kml/2.2";
                var pm = Xml(m, "k.kml").Root.Element(n + "Document").Elements(n + "Placemark").ToList();
                Assert.Equal(5, pm.Count);
                Assert.Equal("Bank & Co", (string)pm[0].Element(n + "name"));
                // KML coordinates are lon,lat at six decimals.
                Assert.Equal("19.000000,47.500000", pm[0].Descendants(n + "coordinates").Single().Value);
                Assert.Equal("19.000000,47.500000 19.010000,47.500000 19.010000,47.510000", pm[2].Descendants(n + "coordinates").Single().Value.Trim());
                Assert.Single(pm[4].Descendants(n + "outerBoundaryIs"));
                // Each ring is written with its four vertices, without repeating the first at the
                // end.
                Assert.Equal("19.020000,47.020000 19.020000,47.050000 19.050000,47.050000 19.050000,47.020000", pm[4].Element(n + "Polygon").Element(n + "innerBoundaryIs").Value.Trim());
            }
        }

        [Fact]
        public void KmlOptions()
        {
            using (var m = new MpWiz())
            {
                m.Write("st.kml", "<Style id=\"s1\"/>");
                // Extras feed the placemark fields: Alt gives the altitude, MinL the region's
                // minLodPixels, and Folder the folder path, split at "/".
                Run(m, "-0", "k.kml", "-kml", "-kml_name", "Type", "-kml_description", "Label", "-kml_styleurl", "Type", "-kml_altitude", "Alt",
                    "-kml_folder", "Root", "-kml_folder_extra", "Folder", "-kml_include_style", "st.kml", "-kml_minlodpixels", "MinL", "-kml_maxlodpixels", "MaxL");
                XNamespace n = "http://www.opengis.net/kml/2.2";
                XElement doc = Xml(m, "k.kml").Root.Element(n + "Document");
                // The style file's content is copied into Document before the root folder.
                Assert.Equal("s1", (string)doc.Element(n + "Style").Attribute("id"));
                XElement root = doc.Element(n + "Folder");
                Assert.Equal("Root", (string)root.Element(n + "name"));
                // Objects without a Folder extra sit directly in the root folder, named by Type.
                Assert.Equal(new[] { "0x2c00", "0x2f00", "0x4e" }, root.Elements(n + "Placemark").Select(p => (string)p.Element(n + "name")));
                XElement roads = root.Element(n + "Folder");
                Assert.Equal("Roads:Main,Side", roads.Element(n + "name").Value + ":" + string.Join(",", roads.Elements(n + "Folder").Select(f => f.Element(n + "name").Value)));
                XElement main = roads.Elements(n + "Folder").First();
                Assert.Equal("64", main.Descendants(n + "minLodPixels").Single().Value);
                Assert.Equal("47", main.Descendants(n + "south").Single().Value);
                // Side has no MinL, and its folder has no Region.
                Assert.Empty(roads.Elements(n + "Folder").Last().Elements(n + "Region"));
                XElement line = main.Element(n + "Placemark");
                Assert.Equal("Main street|0x06", line.Element(n + "description").Value + "|" + line.Element(n + "styleUrl").Value);
                // The Alt value is written as the third coordinate of each vertex.
                Assert.StartsWith("19.000000,47.500000,120 ", line.Descendants(n + "coordinates").Single().Value);

                Run(m, "-0", "h.kml", "-kml", "-kml_dont_write_header");
                // With -kml_dont_write_header the file starts with the first Placemark, with no
                // XML declaration or Document.
                Assert.StartsWith("<Placemark>", m.Read("h.kml"));
            }
        }

        [Fact]
        public void KmlReadOnlyStyleAndSeveralOuterRings()
        {
            using (var m = new MpWiz())
            {
                string st = m.Write("st.kml", "<Style id=\"s1\"/>");
                // The style file is read-only, so the run must still be able to include it.
                File.SetAttributes(st, FileAttributes.ReadOnly);
                // root may write any file whose mode forbids it; the immutable flag stops root too
                bool root = Environment.UserName == "root";
                // The immutable flag is set only when running as root.
                if (root) System.Diagnostics.Process.Start("chattr", "+i " + st).WaitForExit();
                m.Write("big.mp", Big);
                try
                {
                    // The third ring lies outside the first one, which makes a second outer ring.
                    m.Run("[POLYGON]\nType=0x4e\nData0=(47,19),(47,19.1),(47.1,19.1),(47.1,19)\nData0=(47.02,19.02),(47.02,19.05),(47.05,19.05),(47.05,19.02)\n"
                        + "Data0=(47.3,19.3),(47.3,19.4),(47.4,19.4),(47.4,19.3)\n[END]\n", "-h", "-nooutput", "-c", "big.mp", "-0", "k.kml", "-kml", "-kml_include_style", st);
                }
                finally
                {
                    // The flag is cleared in finally so the test folder can still be removed if
                    // the run throws.
                    if (root) System.Diagnostics.Process.Start("chattr", "-i " + st).WaitForExit();
                }
                Assert.True(m.Code == 2, m.Err);
                XNamespace n = "http://www.opengis.net/kml/2.2";
                XElement doc = Xml(m, "k.kml").Root.Element(n + "Document");
                Assert.Equal("s1", (string)doc.Element(n + "Style").Attribute("id"));
                // each outer ring is a Polygon of its own, the hole in the one that holds it
                var polys = doc.Element(n + "Placemark").Element(n + "MultiGeometry").Elements(n + "Polygon");
                // Sorting makes the check independent of polygon order: one Polygon holds only an
                // outer ring, and the other holds an outer ring and a hole.
                Assert.Equal(new[] { "1 0", "1 1" }, polys.Select(p => p.Elements(n + "outerBoundaryIs").Count() + " " + p.Elements(n + "innerBoundaryIs").Count()).OrderBy(x => x));
                Assert.StartsWith("19.020000,47.020000 ", polys.Single(p => p.Element(n + "innerBoundaryIs") != null).Element(n + "innerBoundaryIs").Value.Trim());
                // The hole's Polygon is the one whose outer ring starts at (19,47), so the hole is
                // placed in the ring that contains it.
                Assert.Contains("19.000000,47.000000 ", polys.Single(p => p.Element(n + "innerBoundaryIs") != null).Element(n + "outerBoundaryIs").Value);
            }
        }

        [Theory]
        [InlineData("filename", "-0")]
        [InlineData("-jvm_width requires a positive integer", "-0", "f", "-jvm_width", "0")]
        [InlineData("-osm_multipolygon_tagging requires", "-0", "f", "-osm_multipolygon_tagging", "R+O")]
        [InlineData("-shp_writeempty requires", "-0", "f", "-shp_writeempty", "LINE")]
        public void BadOptionsStopTheRun(string message, params string[] args)
        {
            using (var m = new MpWiz())
            {
                // Without -nooutput, each of these runs must end with code 1 and an error that
                // names the problem.
                m.Run(Map, args);
                Assert.Equal(1, m.Code);
                Assert.Contains(message, m.Err);
            }
        }
    }
}
