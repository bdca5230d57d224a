using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace mp.wiz.Tests
{
    /// <summary>
    /// The filters (-k, -f, -q, -Q, -V, -U and the onload forms), -compare, -sort, -statistics,
    /// -distinct and -split2files, run as users run them.
    /// </summary>
    public class FilterTests
    {
        // Points Alpha (twice at one place, one with Pop), beta, Gamma (level 1); roads A (7.6 km)
        // and B (76 m, level 1); polygons Park (about 84 km2) and Pond (about 0.008 km2).
        const string Map =
            "[IMG ID]\nID=1\nName=T\n[END-IMG ID]\n" +
            "[POI]\nType=0x2f00\nLabel=Alpha\nPop=10\nData0=(47.00000,19.00000)\n[END]\n" +
            "[POI]\nType=0x2f01\nLabel=beta\nPop=9\nData0=(47.01000,19.01000)\n[END]\n" +
            "[POI]\nType=0x2f00\nLabel=Alpha\nData0=(47.00000,19.00000)\n[END]\n" +
            "[POI]\nType=0xA\nLabel=Gamma\nPop=100\nData1=(47.02000,19.02000)\n[END]\n" +
            "[POLYLINE]\nType=0x1\nLabel=Road A\nData0=(47.00000,19.00000),(47.00000,19.10000)\n[END]\n" +
            "[POLYLINE]\nType=0x2\nLabel=Road B\nData1=(47.00000,19.00000),(47.00000,19.00100)\n[END]\n" +
            "[POLYGON]\nType=0x4e\nLabel=Park\nData0=(47.00000,19.00000),(47.00000,19.10000),(47.10000,19.10000),(47.10000,19.00000)\n[END]\n" +
            "[POLYGON]\nType=0x4e\nLabel=Pond\nData0=(47.00000,19.00000),(47.00000,19.00100),(47.00100,19.00100),(47.00100,19.00000)\n[END]\n";

        const string Small = "(47.00000,19.00000),(47.00000,19.00100),(47.00100,19.00100),(47.00100,19.00000)";
        const string Big = "(47.00000,19.00000),(47.00000,19.10000),(47.10000,19.10000),(47.10000,19.00000)";
        const string Hole = "(47.01000,19.01000),(47.01000,19.09000),(47.09000,19.09000),(47.09000,19.01000)";

        // Two: a 0.008 km2 contour, then an 84 km2 one; Holed: 84 km2 with a 54 km2 hole.
        const string Multi = "[IMG ID]\nID=2\n[END-IMG ID]\n" +
            "[POLYGON]\nType=0x4e\nLabel=Two\nData0=" + Small + "\nData0=" + Big + "\n[END]\n" +
            "[POLYGON]\nType=0x4e\nLabel=Holed\nData0=" + Big + "\nData0=" + Hole + "\n[END]\n";

        /// <summary>Each object of the output as Label+Pop, in output order, comma separated.</summary>
        static string Keys(string mp)
        {
            return string.Join(",", Regex.Matches(mp.Replace("\r", ""), @"^\[(POI|POLYLINE|POLYGON)\]\n(.*?)^\[END\]", RegexOptions.Multiline | RegexOptions.Singleline)
                .Cast<Match>().Select(m => Value(m.Value, "Label") + Value(m.Value, "Pop")));
        }

        static string Value(string section, string key)
        {
            Match m = Regex.Match(section, "^" + key + "=(.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>The same keys sorted, so that the order of a store's lists does not count.</summary>
        static string Sorted(string mp)
        {
            return string.Join(",", Keys(mp).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(k => k, StringComparer.Ordinal));
        }

        static string Run(MpWiz m, string map, params string[] args)
        {
            string o = m.Run(map, args);
            Assert.True(m.Code == 0 || m.Code == 2, m.Err);
            return o;
        }

        [Theory]
        [InlineData("Alpha,Alpha10,Gamma100,beta9", "-k", "POI")]
        [InlineData("Park,Pond,Road A,Road B", "-k", "POLY")]
        [InlineData("Park,Pond,Road A,Road B", "-kind_filter", "POI", "-t")]
        [InlineData("Park", "-f", "@;Type=0x4e;Label=^P.r")]
        [InlineData("Alpha,Alpha10,beta9", "-filter", "Label=^(alpha|BETA)$", "-ignorecase")]
        [InlineData("Alpha10,Gamma100,beta9", "-f", "^(Pop|Xy)$=.", "-extraname_is_regex")]
        [InlineData("Alpha,Alpha10,Gamma100,Park,Road A,Road B,beta9", "-q", "1")]
        [InlineData("Alpha,Alpha10,Gamma100,Pond,Road A,Road B,beta9", "-max_area_filter", "1")]
        [InlineData("Alpha,Alpha10,Gamma100,Park,Pond,Road A,beta9", "-q", "1", "-l")]
        [InlineData("Gamma100,Road B", "-V", "1")]
        // -i: what a filter drops waits in the store set; -U brings it back or kills it
        [InlineData("Alpha,Alpha10,Park,Pond,Road A,Road B", "-k", "POI", "-i", "-f", "Label=Alpha", "-U")]
        [InlineData("Alpha,Alpha10", "-k", "POI", "-f", "Label=Alpha", "-U")]
        [InlineData("Alpha,Alpha10", "-k", "POI", "-i", "-f", "Label=Alpha", "-unfilter", "-kill_store_set")]
        [InlineData("Alpha,Alpha10,Gamma100,beta9", "-k", "POI", "-inclusive", "-U", "-negate", "-f", "Label=Alpha")]
        [InlineData("Park,Pond,Road A,Road B", "-k", "POI", "-i", "-U", "-t", "-kill_store_set")]
        public void Filter_keeps_what_matches(string expected, params string[] args)
        {
            using (var m = new MpWiz())
            {
                Assert.Equal(expected, Sorted(Run(m, Map, args)));
            }
        }

        [Theory]
        [InlineData("Holed", "-q", "1")]
        [InlineData("Holed,Two", "-q", "1", "-T", "sum")]
        [InlineData("Two", "-q", "60", "-T", "subtract_holes")]
        [InlineData("Holed,Two", "-q", "60", "-T", "ignore_holes", "-R", "0.5")]
        public void Area_filter_types(string expected, params string[] args)
        {
            using (var m = new MpWiz())
            {
                Assert.Equal(expected, Sorted(Run(m, Multi, args)));
            }
        }

        [Fact]
        public void Drop_elements_removes_contours_not_objects()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Multi, "-Q", "1", "-D");
                Assert.Equal("Two", Keys(o));
                Assert.Single(o.Split('\n'), l => l.StartsWith("Data0="));
                Assert.Contains("Data0=(47.000000,19.000000),(47.000000,19.001000),", o);
            }
        }

        [Theory]
        [InlineData(true, "POI|HEADER")]
        [InlineData(false, "POI")]
        public void Kind_filter_moves_header_unless_it_names_it(bool kept, string kinds)
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-k", kinds, "-U", "-kill_store_set");
                Assert.Equal(kept, o.Replace("\r", "").Contains("[IMG ID]\nID=1\nName=T\n[END-IMG ID]"));
                Assert.Equal("Alpha,Alpha10,Gamma100,beta9", Sorted(o));
            }
        }

        [Theory]
        [InlineData("Park,Pond", "filtered: 6", "+k", "POLYGON")]
        [InlineData("Alpha,Alpha10,Gamma100,Park,Road A,Road B,beta9", "filtered: 1", "+q", "1")]
        [InlineData("Alpha,Alpha10,Gamma100,Park,Pond,Road A,Road B,beta9", "filtered: 0", "+V", "1", "-i")]
        public void Onload_filters_apply_while_reading(string expected, string count, params string[] args)
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, new[] { "-v" }.Concat(args).ToArray());
                Assert.Equal(expected, Sorted(o));
                Assert.Contains(count, m.Err);
            }
        }

        [Fact]
        public void Compare_as_last_command()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-compare", "=", "-left", "<Label>", "-right", "Alpha", "-noninclusive");
                Assert.Equal("Alpha,Alpha10", Sorted(o));
            }
        }

        [Theory]
        // without -noninclusive the others wait in the store set: kill the working set to see them
        [InlineData("Park,Pond,Road A,Road B,beta9,Gamma100", "=", "<Label>", "Alpha", "-U", "-t", "-kill_store_set")]
        [InlineData("Alpha10,beta9", "<=", "<Pop>", "10", "-numbers", "-noninclusive")]
        [InlineData("Alpha10", "<=", "<Pop>", "10", "-noninclusive")]
        [InlineData("Gamma100", ">", "<Pop>", "10", "-numbers", "-noninclusive")]
        [InlineData("Alpha,Alpha10", "=", "<Label>", "ALPHA", "-ignorecase", "-noninclusive")]
        [InlineData("Alpha,Alpha10,Road A,Road B", "R", "<Label>", "^a|^r", "-ignorecase", "-noninclusive")]
        [InlineData("Alpha,Alpha10,beta9", "=", "<Type=0,4>", "0x2f", "-noninclusive")]
        public void Compare_keeps_what_satisfies_the_operator(string expected, string op, string left, string right, params string[] more)
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, new[] { "-compare", op, "-left", left, "-right", right }.Concat(more).Concat(new[] { "-sort", "Label" }).ToArray());
                Assert.Equal(string.Join(",", expected.Split(',').OrderBy(k => k, StringComparer.Ordinal)), Sorted(o));
            }
        }

        [Theory]
        [InlineData("Alpha10,Alpha,beta9,Gamma100,Road A,Road B,Park,Pond", "-sort", "Label")]
        [InlineData("Gamma100,beta9,Alpha10,Alpha,Road B,Road A,Pond,Park", "-sort", "Label", "-desc")]
        [InlineData("Alpha10,Gamma100,beta9,Alpha,Road A,Road B,Park,Pond", "-sort", "Pop", "-kind", "POI")]
        [InlineData("Alpha,beta9,Alpha10,Gamma100", "-sort", "Pop", "-as_dec", "-emptys", "to_start", "-kind", "POI")]
        [InlineData("Alpha,Gamma100,Alpha10,beta9", "-sort", "Pop", "-as_float", "-desc", "-kind", "POI")]
        [InlineData("Gamma100,Alpha,Alpha10,beta9", "-sort", "Type", "-as_hex", "-additional_sort", "Pop", "-as_string", "-emptys", "to_start", "-kind", "POI")]
        public void Sort_orders_by_the_keys(string expected, params string[] args)
        {
            using (var m = new MpWiz())
            {
                Assert.StartsWith(expected, Keys(Run(m, Map, args)));
            }
        }

        [Theory]
        [InlineData("Type\t8|Label\t8|Pop\t3")]
        [InlineData("<kind>\tType\t<count>\t<nodecount>\t<nodemin>\t<nodemax>\t<nodeavg>\t<nodestddev>|point\t0x2f00\t2\t2\t1\t1\t1\t0|" +
            "polyline\t0x1\t1\t2\t2\t2\t2\t0|polygon\t0x4e\t2\t8\t4\t4\t4\t0", "-extras", "^Type$", "-kind", "-nodes")]
        public void Statistics_writes_counts(string expected, params string[] args)
        {
            using (var m = new MpWiz())
            {
                Run(m, Map, new[] { "-statistics", "st.txt" }.Concat(args).ToArray());
                string[] got = File.ReadAllLines(m.File("st.txt"));
                Assert.Equal(expected.Split('|'), expected.Split('|').Intersect(got));
            }
        }

        [Theory]
        [InlineData("Alpha10,Gamma100,Park,Road A,Road B,beta9", "Type", "-remove")]
        [InlineData("Alpha10,Gamma100,Park,Pond,Road A,Road B,beta9", "<geometry>", "-remove")]
        [InlineData("Alpha,Alpha10,Gamma100,Park,Pond,Road A,Road B,beta9", "Pop,<geometry>", "-remove")]
        public void Distinct_remove_keeps_one_per_group(string expected, params string[] args)
        {
            using (var m = new MpWiz())
            {
                Assert.Equal(expected, Sorted(Run(m, Map, new[] { "-distinct" }.Concat(args).ToArray())));
            }
        }

        [Fact]
        public void Distinct_marks_groups()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-distinct", "Label");
                Assert.Equal(new[] { "Alpha", "Alpha" }, Regex.Matches(o, @"^Label=(\w+)\r?\n(?:Pop=\d+\r?\n)?DistinctGroup=0", RegexOptions.Multiline).Cast<Match>().Select(x => x.Groups[1].Value));
                Assert.DoesNotContain("DistinctGroup=1", o);
            }
        }

        [Fact]
        public void Split2files_writes_one_file_per_value()
        {
            using (var m = new MpWiz())
            {
                Run(m, Map, "-split2files", "Type", "-prefix", "out_", "-nooutput");
                Assert.Equal(new[] { "out_0x1.mp", "out_0x2.mp", "out_0x2f00.mp", "out_0x2f01.mp", "out_0x4e.mp", "out_0xA.mp" },
                    Directory.GetFiles(m.Dir, "out_*").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("Park,Pond", Keys(m.Read("out_0x4e.mp")));
                Assert.Equal("Alpha10,Alpha", Keys(m.Read("out_0x2f00.mp")));
            }
        }

        [Theory]
        [InlineData("bad filter format", "-f", "Label")]
        [InlineData("level filter requires level-number", "-V", "1,10")]
        [InlineData("-T after -q or -Q requires", "-q", "1", "-T", "largest")]
        [InlineData("requires an operator sign", "-compare", "==", "-left", "<Label>", "-right", "x")]
        [InlineData("compare: left is not valid token", "-compare", "=", "-left", "<Label", "-right", "x", "-sort", "Label")]
        [InlineData("requires both left and right operand", "-compare", "=", "-left", "<Label>", "-sort", "Label")]
        [InlineData("not a valid regular expression: (", "-compare", "R", "-left", "<Label>", "-right", "(")]
        [InlineData("-emptys reqiures 'to_start' or 'to_end'", "-sort", "Pop", "-emptys", "middle")]
        [InlineData("statistics: requires a regex", "-statistics", "st.txt", "-extras")]
        [InlineData("distinct: requires a parameter", "-distinct")]
        [InlineData("-prefix : requires an argument", "-split2files", "Type", "-prefix", " ")]
        public void Wrong_arguments_are_refused(string message, params string[] args)
        {
            using (var m = new MpWiz())
            {
                m.Run(Map, args);
                Assert.Equal(1, m.Code);
                Assert.Contains(message, m.Err);
            }
        }
    }
}
