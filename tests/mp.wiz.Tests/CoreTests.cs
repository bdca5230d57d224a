using System.IO;
using System.Linq;
using Xunit;

namespace mp.wiz.Tests
{
    public class CoreTests
    {
        public const string Map =
"; a remark\n" +
"[IMG ID]\nID=1234\nName=Test map\n[END-IMG ID]\n" +
"[POI]\nType=0x2f06\nLabel=Fuel\nData0=(47.500000,19.050000)\n[END]\n" +
"[POLYLINE]\nType=0x06\nLabel=Main street\nRoadID=7\n" +
"Data0=(47.500000,19.000000),(47.510000,19.010000),(47.520000,19.020000)\n" +
"Data1=(47.500000,19.000000),(47.520000,19.020000)\n" +
"Nod1=0,100,0\nNod2=2,101,0\n[END]\n" +
"[POLYGON]\nType=0x4c\nLabel=Lake\n" +
"Data0=(47.400000,19.000000),(47.400000,19.100000),(47.500000,19.100000),(47.500000,19.000000)\n" +
"Data0=(47.420000,19.020000),(47.420000,19.040000),(47.440000,19.040000),(47.440000,19.020000)\n[END]\n" +
"[Restrict]\nNod=101\nTraffPoints=100,101,102\nTraffRoads=7,8\n[END-Restrict]\n";

        static string Body(string mp)
        {
            return string.Join("\n", mp.Replace("\r", "").Split('\n').Where(l => l.Length > 0 && !l.StartsWith("; mp.wiz ")));
        }

        [Fact]
        public void RoundTripKeepsEverything()
        {
            using (var m = new MpWiz())
            {
                string o = m.Run(Map);
                Assert.Equal(0, m.Code);
                Assert.StartsWith("; mp.wiz ", o);
                string b = Body(o);
                Assert.Contains("; a remark", b);
                Assert.Contains("[IMG ID]\nID=1234\nName=Test map\n[END-IMG ID]", b);
                Assert.Contains("[POI]\nType=0x2f06\nLabel=Fuel\nData0=(47.500000,19.050000)\n[END]", b);
                Assert.Contains("RoadID=7\nData0=(47.500000,19.000000),(47.510000,19.010000),(47.520000,19.020000)\nNod1=0,100,0\nNod2=2,101,0\n[END]", b);
                Assert.Contains("Label=Main street\nData1=(47.500000,19.000000),(47.520000,19.020000)\n[END]", b);
                Assert.Contains("Data0=(47.420000,19.020000),(47.420000,19.040000),(47.440000,19.040000),(47.440000,19.020000)\n[END]", b);
                Assert.Contains("[Restrict]\nNod=101\nTraffPoints=100,101,102\nTraffRoads=7,8\n[END-Restrict]", b);

                // the output read again gives the same map, and signatures do not pile up
                string again = m.Run(o);
                Assert.Equal(b, Body(again));
                Assert.Single(again.Split('\n'), l => l.StartsWith("; mp.wiz "));
            }
        }

        [Fact]
        public void FilesInputOutputAppendAndExitCodes()
        {
            using (var m = new MpWiz())
            {
                string input = m.Write("in.mp", Map);
                m.Run(null, "-input", input, "-output", m.File("out.mp"));
                Assert.Equal(0, m.Code);
                m.Run(null, "--", input, "-@", m.File("out.mp"));
                Assert.Equal(2, m.Read("out.mp").Split('\n').Count(l => l == "[POI]"));

                m.Run(Map, "-nooutput");
                Assert.Equal(2, m.Code);
                Assert.Equal("", m.Out);

                m.Run(null, "-noinput", "-.");
                Assert.Equal(2, m.Code);
                Assert.Contains("[IMG ID]", m.Out);

                m.Run(Map, "-input", input);
                Assert.Equal(0, m.Code);
                m.Run(Map, "-input", input, "-noinput");
                Assert.Equal(1, m.Code);
                Assert.Contains("noinput: an input file is already specified", m.Err);
                Assert.NotEmpty(Directory.GetFiles(m.Dir, "*.errlog"));
            }
        }

        [Fact]
        public void HeaderOptions()
        {
            string noheader = "[POI]\nData0=(1,2)\n[END]\n";
            using (var m = new MpWiz())
            {
                m.Run(noheader);
                Assert.Equal(1, m.Code);
                Assert.Contains("no [IMG ID] header", m.Err);

                string o = m.Run(noheader, "-h");
                Assert.Equal(0, m.Code);
                Assert.DoesNotContain("[IMG ID]", o);
                Assert.Contains("Data0=(1.000000,2.000000)", o);

                Assert.Contains("[IMG ID]\n[END-IMG ID]", Body(m.Run(noheader, "-h", "-.")));
                Assert.DoesNotContain("[IMG ID]", m.Run(Map, "-H"));
                Assert.Contains("Data0=(47.50000,19.05000)", m.Run(Map, "-5"));
            }
        }

        [Fact]
        public void BinaryOutputHasTheOwnTag()
        {
            using (var m = new MpWiz())
            {
                m.Run(Map, "-binary", "-output", m.File("o.bmp"));
                Assert.Equal(0, m.Code);
                byte[] b = File.ReadAllBytes(m.File("o.bmp"));
                Assert.Contains("mp.wiz binary store", System.Text.Encoding.ASCII.GetString(b));
                Assert.Contains("Main street", System.Text.Encoding.UTF8.GetString(b));
            }
        }

        [Fact]
        public void VerboseMessagesGoToStandardError()
        {
            using (var m = new MpWiz())
            {
                string o = m.Run(Map, "-v");
                Assert.Contains("input has been read, loaded: 4, filtered: 0, empty: 0", m.Err);
                Assert.Contains("4 object(s) has been written out", m.Err);
                Assert.DoesNotContain("loaded", o);
            }
        }

        [Fact]
        public void InputCharset()
        {
            using (var m = new MpWiz())
            {
                File.WriteAllBytes(m.File("w.mp"), new byte[] { 0x5b, 0x50, 0x4f, 0x49, 0x5d, 0x0a, 0x4c, 0x3d, 0xfb, 0x0a, 0x44, 0x61, 0x74, 0x61, 0x30, 0x3d, 0x28, 0x31, 0x2c, 0x32, 0x29, 0x0a, 0x5b, 0x45, 0x4e, 0x44, 0x5d, 0x0a });
                m.Run(null, "-h", "-input", m.File("w.mp"), "-output", m.File("o.mp"));
                Assert.Contains(new byte[] { 0x4c, 0x3d, 0xfb, 0x0a }, Chunks(File.ReadAllBytes(m.File("o.mp"))));

                Assert.Contains("L=ű", m.Run("[POI]\nL=ű\nData0=(1,2)\n[END]\n", "-h", "-input_charset", "utf-8"));

                m.Run(Map, "-input_charset", "no-such-charset");
                Assert.Equal(1, m.Code);
                Assert.Contains("`no-such-charset` is not a valid codepage name", m.Err);
            }
        }

        static System.Collections.Generic.IEnumerable<byte[]> Chunks(byte[] b)
        {
            for (int i = 0; i + 4 <= b.Length; i++)
            {
                yield return b.Skip(i).Take(4).ToArray();
            }
        }

        [Fact]
        public void IncludeFile()
        {
            using (var m = new MpWiz())
            {
                m.Write("opts.txt", "# comment line\n-5\n-add_bound_extra\n");
                Assert.Contains("Bounds=47.50000,19.05000,47.50000,19.05000", m.Run(Map, "-#", m.File("opts.txt")));

                m.Run(Map, "-include_file", m.File("missing.txt"));
                Assert.Equal(1, m.Code);
                Assert.Contains("does not exist", m.Err);

                m.Write("self.txt", "-# " + m.File("self.txt") + "\n");
                m.Run(Map, "-#", m.File("self.txt"));
                Assert.Equal(1, m.Code);
                Assert.Contains("recurring file include", m.Err);
            }
        }

        [Theory]
        [InlineData("-gc_memlimit", "0", "gc_memlimit: give a long int argument greater than 0")]
        [InlineData("-gc_oplimit", "x", "gc_oplimit: give a positive int argument")]
        public void GcLimitsRefuseBadValues(string sw, string bad, string message)
        {
            using (var m = new MpWiz())
            {
                m.Run(Map, sw, "1");
                Assert.Equal(0, m.Code);
                m.Run(Map, sw, bad);
                Assert.Equal(1, m.Code);
                Assert.Contains(message, m.Err);
            }
        }

        [Fact]
        public void AddBoundExtraAndCalculate()
        {
            using (var m = new MpWiz())
            {
                string o = m.Run(Map, "-add_bound_extra", "-extra_name", "B", "-separator", ";");
                Assert.Contains("B=47.400000;19.000000;47.500000;19.100000", o);

                o = m.Run("[POI]\nLabel=10.4\nData0=(1,2)\n[END]\n[POI]\nE=7\nData0=(1,2)\n[END]\n", "-h", "-calculate", "3");
                Assert.Contains("Label=31.2", o);
                o = m.Run("[POI]\nLabel=10.4\nData0=(1,2)\n[END]\n[POI]\nE=7\nData0=(1,2)\n[END]\n", "-h", "-calculate", "0.5", "-operation", "add", "-extra", "E", "-round", "0");
                Assert.Contains("E=8", o);
                Assert.Contains("Label=10.4", o);
            }
        }

        [Fact]
        public void CalculateGaussSmoothsElevationsAndWritesNoFile()
        {
            using (var m = new MpWiz())
            {
                string o = m.Run("[POLYLINE]\nele0=100,110,140\nData0=(47.5,19),(47.5001,19.0001),(47.5002,19.0002)\n[END]\n",
                                 "-h", "-calculate", "1", "-operation", "gauss");
                Assert.Equal(0, m.Code);
                Assert.Contains("ele0=113.14886047076,115.728789504457,120.860628414002", o);
                Assert.Empty(Directory.GetFiles(m.Dir));
            }
        }

        [Fact]
        public void BoundaryNodeMark()
        {
            using (var m = new MpWiz())
            {
                m.Write("area.mp", "[POLYGON]\nName=A\nData0=(47,18),(48,18),(48,20),(47,20)\n[END]\n" +
                                   "[POLYGON]\nName=B\nData0=(47.5,19),(47.6,19),(47.6,19.1)\n[END]\n");
                string map = "[POLYLINE]\nData0=(47.55,19),(47.6,19.5),(48,20)\nNod1=0,1,0\nNod2=2,2,0\n[END]\n";
                string o = m.Run(map, "-h", "-b", m.File("area.mp"));
                Assert.Contains("Nod1=0,1,0\nNod2=2,2,1", o.Replace("\r", ""));

                o = m.Run(map, "-h", "-b", m.File("area.mp"), "-C", "Name=B", "-l", "10");
                Assert.Contains("Nod1=0,1,1\nNod2=2,2,0", o.Replace("\r", ""));
            }
        }

        [Fact]
        public void UnknownSwitchIsRefused()
        {
            using (var m = new MpWiz())
            {
                m.Run(Map, "-no_such_switch");
                Assert.Equal(1, m.Code);
                Assert.Contains("unknown operation option: -no_such_switch", m.Err);
            }
        }
    }
}
