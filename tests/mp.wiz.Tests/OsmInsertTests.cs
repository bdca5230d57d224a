/*
 * Checks -osminsert against a live database. Each test empties the rows of its own country id,
 * runs the program on a small map, then reads back objects, props and nodes with the mariadb
 * client and compares the tab-separated rows. ConnStr gives one connection string to both the
 * program and Sql, which splits it into client options with Part. The last tests check refusals
 * that end before any connection.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using Xunit;

namespace mp.wiz.Tests
{
    /// <summary>
    /// -osminsert against the local MariaDB whose connection string is in MPWIZ_TEST_DB
    /// (set by .ci/run; tables from db/osminsert.sql). Each test works on its own country_id.
    /// </summary>
    public class OsmInsertTests
    {
        const string Header = "[IMG ID]\nID=1\nName=t\n[END-IMG ID]\n";

        /// <summary>
        /// Throws instead of skipping when the variable is unset, so the database tests fail where
        /// no database is given.
        /// </summary>
        static string ConnStr()
        {
            string cs = Environment.GetEnvironmentVariable("MPWIZ_TEST_DB");
            if (string.IsNullOrEmpty(cs))
                throw new InvalidOperationException("MPWIZ_TEST_DB is not set: give it the connection string of the test database "
                    + "(e.g. server=127.0.0.1;uid=mpwiz;pwd=mpwiz;database=mpwiz_test), made from db/osminsert.sql as .ci/run does");
            return cs;
        }

        /// <summary>
        /// Returns the value of the first key present, or dflt; several aliases are tried because
        /// connection strings name the same part differently.
        /// </summary>
        static string Part(DbConnectionStringBuilder b, string dflt, params string[] keys)
        {
            foreach (string k in keys)
                if (b.ContainsKey(k)) return b[k].ToString();
            return dflt;
        }

        /// <summary>Runs one query with the mariadb client; returns its rows, tab-separated, one per line.</summary>
        static string Sql(string query)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = ConnStr() };
            // --batch and --skip-column-names give bare tab-separated rows; the query goes inside
            // double quotes, so its own quotes are escaped.
            string args = "--batch --skip-column-names -h " + Part(b, "127.0.0.1", "server", "host", "data source")
                + " -P " + Part(b, "3306", "port") + " -u " + Part(b, "", "uid", "user id", "user", "username")
                + " " + Part(b, "", "database", "initial catalog") + " -e \"" + query.Replace("\"", "\\\"") + "\"";
            var psi = new ProcessStartInfo("mariadb", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The password goes in MYSQL_PWD, not on the client's command line.
            psi.EnvironmentVariables["MYSQL_PWD"] = Part(b, "", "pwd", "password");
            using (Process p = Process.Start(psi))
            {
                // Error text is read asynchronously while output is read to the end, so neither
                // pipe can block the client.
                var err = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("mariadb: " + err.Result);
                // Trailing newlines are trimmed to match expected strings that have no final
                // newline.
                return o.Replace("\r", "").TrimEnd('\n');
            }
        }

        /// <summary>Empties the country's rows and lists Label as a stored key for all kinds.</summary>
        static void Reset(int country)
        {
            // The multi-table delete with left joins also removes objects that have no props or
            // nodes; insert ignore leaves keys already listed alone.
            Sql("delete from objects,props,nodes using objects left join props on objects.object_id=props.object_id"
                + " left join nodes on objects.object_id=nodes.object_id where country_id=" + country
                + "; insert ignore into propkeys(kind_id,`key`) values (1,'Label'),(2,'Label'),(3,'Label')");
        }

        [Fact]
        public void InsertsObjectsWithBoundsPropsAndNodes()
        {
            Reset(201);
            string map = Header
                + "[POI]\nType=0x2f06\nLabel=Cafe Central\nosm=n:123\nData0=(47.123456,19.5)\n[END]\n"
                + "[POLYLINE]\nType=0x6\nLabel=Main\nosm=w:45\nData0=(47.1,19.1),(47.2,19.3)\nData0=(47.0,19.2),(47.05,19.25),(47.3,19.0)\n[END]\n"
                + "[POLYGON]\nType=0x4e\nosm=r:9\nData0=(46.5,18.5),(46.6,18.5),(46.6,18.7)\n[END]\n"
                + "[POI]\nType=0x2f06\nLabel=No id\nData0=(47.5,19.5)\n[END]\n";
            using (var m = new MpWiz())
            {
                // -idextra osm takes ids from the osm= lines, and -maxextrasize 4 cuts stored
                // values to four characters, so Cafe Central is stored as Cafe.
                m.Run(map, "-v", "-osminsert", ConnStr(), "-idextra", "osm", "-turn", "3", "-country", "201", "-maxextrasize", "4");
                Assert.True(m.Code == 0, m.Err);
                // The point without id is not inserted. In the rows checked next, mp_type holds
                // the type as a number (0x2f06 is 12038), positions are degrees times 1,000,000
                // (47.123456 becomes 47123456), and the line's bounds cover both contours, 47.0 to
                // 47.3; n:123 gives osmid 1231 and w:45 gives 455.
                Assert.Contains("number of objects inserted: 3", m.Err);
            }
            // osmid = OSM id * 10 + the digit of (element, kind): node as point 1, way as line 5, relation as polygon 9
            Assert.Equal(
                "3\t78\t46500000\t18500000\t46600000\t18700000\tLINESTRING(46500000 18500000,46600000 18700000)\t3\t99\n"
                + "2\t6\t47000000\t19000000\t47300000\t19300000\tLINESTRING(47000000 19000000,47300000 19300000)\t3\t455\n"
                + "1\t12038\t47123456\t19500000\t47123456\t19500000\tLINESTRING(47123456 19500000,47123456 19500000)\t3\t1231",
                Sql("select kind_id,mp_type,min_pos_lat,min_pos_lon,max_pos_lat,max_pos_lon,AsText(mbr),turn,osmid"
                    + " from objects where country_id=201 order by osmid"));
            // The polygon has no Label, so only the line and the point have a props row.
            Assert.Equal("455\tLabel\tMain\n1231\tLabel\tCafe",
                Sql("select o.osmid,k.`key`,p.`value` from props p join objects o on o.object_id=p.object_id"
                    + " join propkeys k on k.propkey_id=p.propkey_id where o.country_id=201 order by o.osmid"));
            // element is the contour index and order the vertex index within it; the point has no
            // node rows.
            Assert.Equal(
                "99\t0\t0\t46500000\t18500000\n99\t0\t1\t46600000\t18500000\n99\t0\t2\t46600000\t18700000\n"
                + "455\t0\t0\t47100000\t19100000\n455\t0\t1\t47200000\t19300000\n"
                + "455\t1\t0\t47000000\t19200000\n455\t1\t1\t47050000\t19250000\n455\t1\t2\t47300000\t19000000",
                Sql("select o.osmid,n.element,n.`order`,n.pos_lat,n.pos_lon from nodes n join objects o on o.object_id=n.object_id"
                    + " where o.country_id=201 order by o.osmid,n.element,n.`order`"));
        }

        /// <summary>
        /// A run replaces a stored object only when its turn is higher than the stored row's; rows
        /// of equal or later turns are counted as ignorable and kept.
        /// </summary>
        [Fact]
        public void LaterTurnReplacesOnlyRowsOfEarlierTurns()
        {
            Reset(202);
            string Line(string id, string label, string data) =>
                "[POLYLINE]\nType=0x1\nLabel=" + label + "\nid=" + id + "\nData0=" + data + "\n[END]\n";
            using (var m = new MpWiz())
            {
                m.Run(Header + Line("w:1", "old", "(1,1),(1,2),(1,3)") + Line("w:2", "old", "(2,1),(2,2)") + Line("w:3", "old", "(3,1),(3,2)"),
                    "-osminsert", ConnStr(), "-turn", "1", "-country", "202");
                Assert.True(m.Code == 0, m.Err);
                // Rows 25 and 35 now look as if written by turns 2 and 3, while 15 stays at turn
                // 1.
                Sql("update objects set turn=2 where country_id=202 and osmid=25; update objects set turn=3 where country_id=202 and osmid=35");
                // The object_id of w:1 is kept to check that its props and nodes go when it is
                // replaced.
                string oldid = Sql("select object_id from objects where country_id=202 and osmid=15");

                m.Run(Header + Line("w:1", "new", "(1,1),(1,5)") + Line("w:2", "new", "(2,1),(2,5)") + Line("w:3", "new", "(3,1),(3,5)"),
                    "-v", "-osminsert", ConnStr(), "-turn", "2", "-country", "202");
                Assert.True(m.Code == 0, m.Err);
                Assert.Contains("number of ignorable osm entities: 2", m.Err);
                // the replaced object leaves no props or nodes behind
                Assert.Equal("0", Sql("select (select count(*) from props where object_id=" + oldid + ")+(select count(*) from nodes where object_id=" + oldid + ")"));
            }
            // Only 15 was rewritten, with turn 2, label new and two nodes instead of three; 25 and
            // 35 keep their old label and turn.
            Assert.Equal("15\t2\tnew\t2\n25\t2\told\t2\n35\t3\told\t2",
                Sql("select o.osmid,o.turn,p.`value`,(select count(*) from nodes n where n.object_id=o.object_id)"
                    + " from objects o join props p on p.object_id=o.object_id where o.country_id=202 order by o.osmid"));
        }

        [Fact]
        public void EmptyTrackSegmentStoresTheOthers()
        {
            Reset(203);
            // a GPX track with an empty segment (its name used as the id) keeps the empty contour as element 1
            string gpx = "<?xml version=\"1.0\"?><gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><name>w:6</name>"
                + "<trkseg><trkpt lat=\"47.1\" lon=\"19.1\"/><trkpt lat=\"47.2\" lon=\"19.2\"/></trkseg><trkseg></trkseg>"
                + "<trkseg><trkpt lat=\"47.3\" lon=\"19.3\"/><trkpt lat=\"47.4\" lon=\"19.4\"/></trkseg></trk></gpx>";
            using (var m = new MpWiz())
            {
                // -idextra name takes the id w:6 from the track name.
                m.Run(null, "-load", m.Write("t.gpx", gpx), "-type", "gpx", "-nooutput", "-osminsert", ConnStr(), "-idextra", "name", "-country", "203");
                Assert.True(m.Code == 2, m.Err);
            }
            // The first and third segments store two nodes each; the empty second stores none but
            // still takes index 1, so the third is element 2.
            Assert.Equal("0\t0\n0\t1\n2\t0\n2\t1", Sql("select n.element,n.`order` from nodes n join objects o on o.object_id=n.object_id"
                + " where o.country_id=203 order by n.element,n.`order`"));
        }

        [Fact]
        public void FailedInsertKeepsTheReplacedObjects()
        {
            Reset(204);
            string Line(string id, string type, string label) =>
                "[POLYLINE]\nType=" + type + "\nLabel=" + label + "\nid=" + id + "\nData0=(1,1),(1,2)\n[END]\n";
            using (var m = new MpWiz())
            {
                m.Run(Header + Line("w:1", "0x1", "old"), "-osminsert", ConnStr(), "-turn", "1", "-country", "204");
                Assert.True(m.Code == 0, m.Err);
                // the type does not fit mp_type: the insert of w:2 fails after w:1 was deleted
                m.Run(Header + Line("w:2", "0x100000000", "new") + Line("w:1", "0x1", "new"), "-osminsert", ConnStr(), "-turn", "2", "-country", "204");
                Assert.Equal(1, m.Code);
            }
            // w:1 is still the turn 1 row with label old and two nodes, so the deletion made by
            // the failed run was undone with it.
            Assert.Equal("15\t1\told\t2", Sql("select o.osmid,o.turn,p.`value`,(select count(*) from nodes n where n.object_id=o.object_id)"
                + " from objects o join props p on p.object_id=o.object_id where o.country_id=204"));
        }

        [Fact]
        public void EmptyMapOpensNoConnection()
        {
            // port 1 on this machine has no server: a connection attempt would fail with exit 1
            using (var m = new MpWiz())
            {
                // The header alone holds no object, so the run ends with exit code 2 and this
                // message without connecting.
                m.Run(Header, "-v", "-osminsert", "server=127.0.0.1;port=1;uid=x;pwd=x;database=x");
                Assert.True(m.Code == 2, m.Err);
                Assert.Contains("nothing to insert", m.Err);
            }
        }

        /// <summary>
        /// A negative turn, a country of 256 and a non-numeric size must each end with exit code 1
        /// and their message.
        /// </summary>
        [Theory]
        [InlineData("-turn", "-1", "turn requires a positive integer")]
        [InlineData("-country", "256", "country requires a positive integer")]
        [InlineData("-maxextrasize", "x", "maxextrasize requires a positive integer")]
        public void RejectsBadNumbers(string sw, string arg, string msg)
        {
            using (var m = new MpWiz())
            {
                m.Run(Header, "-osminsert", "server=127.0.0.1", sw, arg);
                Assert.Equal(1, m.Code);
                Assert.Contains(msg, m.Err);
            }
        }
    }
}
