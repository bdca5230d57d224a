using System.Linq;
using Xunit;

namespace mp.wiz.Tests
{
    public class ExtrasTests
    {
        const string Map =
"[IMG ID]\nID=1\nName=Test map\n[END-IMG ID]\n" +
"[POI]\nType=0x2f06\nLabel=Fuel station\nFlags=5\nData0=(47.500000,19.050000)\n[END]\n" +
"[POLYLINE]\nType=0x06\nLabel=main street/side road\nRef=12/34\n" +
"Data0=(47.500000,19.000000),(47.510000,19.010000),(47.520000,19.020000)\n[END]\n" +
"[POLYGON]\nType=0x4c\nLabel=Lake\n" +
"Data0=(47.400000,19.000000),(47.400000,19.100000),(47.500000,19.100000),(47.500000,19.000000)\n[END]\n";

        static string Run(MpWiz m, string map, params string[] args)
        {
            string o = m.Run(map, args).Replace("\r", "");
            Assert.True(m.Code == 0, m.Err);
            return o;
        }

        [Fact]
        public void SetExtraFillsTemplatesOnObjectsAndHeader()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-e", "N=<Label=0,4>:<<<Name>:>>", "-e", "P=<°>|<@>");
                Assert.Contains("Name=Test map\nN=:<Test map:>\nP=|\n[END-IMG ID]", o);
                Assert.Contains("N=Fuel:<:>\nP=47.500000,19.050000|47.500000,19.050000\n", o);
                Assert.Contains("N=main:<:>\nP=|\n", o);
                Assert.Contains("N=Lake:<:>\nP=47.450000,19.050000|47.450000,19.050000\n", o);

                // with -a an existing value is extended, a missing one set; an empty template removes
                o = Run(m, Map, "-e", "Label=<Type>", "-a", "; ", "-e", "Ref=");
                Assert.Contains("Label=Fuel station; 0x2f06\n", o);
                Assert.Contains("Name=Test map\nLabel=\n", o);
                Assert.DoesNotContain("Ref=", o);
            }
        }

        [Fact]
        public void RegexReplaceWritesTheTarget()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-regex_replace", "Label=Short", "-regex", @"^(\w+).*", "-replacement", "$1!");
                Assert.Contains("Label=Fuel station\nFlags=5\nShort=Fuel!\n", o);
                Assert.Contains("Short=Lake!\n", o);
            }
        }

        [Theory]
        [InlineData("-create_id", "X")]
        [InlineData()]
        public void RegexReplaceWithoutItsOptionsIsRefused(params string[] after)
        {
            // the options are checked also when the command line ends inside the command
            using (var m = new MpWiz())
            {
                m.Run(Map, new[] { "-regex_replace", "Label=Short", "-regex", "a" }.Concat(after).ToArray());
                Assert.Equal(1, m.Code);
                Assert.Contains("regex replace: requires these additional options : -regex, -replacement", m.Err);
            }
        }

        [Fact]
        public void ReencodeReadsTheValueInAnotherEncoding()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map.Replace("Label=Lake", "Label=CafÃ©"), "-input_charset", "utf-8", "-reencode", "Label,iso-8859-1,utf-8");
                Assert.Contains("Label=Café\n", o);
                Assert.Contains("Label=Fuel station\n", o);
            }
        }

        [Fact]
        public void SetbitModes()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-setbit", "Flags,1=1");
                Assert.Equal(new[] { "Flags=7", "Flags=2", "Flags=2" }, o.Split('\n').Where(l => l.StartsWith("Flags=")));

                o = Run(m, Map, "-setbit", "Flags,0=1", "-mode", "xor", "-initvalue", "8");
                Assert.Equal(new[] { "Flags=4", "Flags=9", "Flags=9" }, o.Split('\n').Where(l => l.StartsWith("Flags=")));

                // -mode and leaves a 1 alone, and clears with 0
                o = Run(m, Map, "-setbit", "Flags,2=1", "-mode", "and", "-setbit", "Flags,0=0", "-mode", "and");
                Assert.Contains("Flags=4\n", o);

                o = Run(m, Map.Replace("Flags=5", "Flags=x"), "-setbit", "Flags,0=1");
                Assert.Contains("Flags=x\n", o);
                m.Run(Map.Replace("Flags=5", "Flags=x"), "-setbit", "Flags,0=1", "-die_on_error", "yes");
                Assert.Equal(1, m.Code);
                Assert.Contains("an object has invalid initial value: Flags=x", m.Err);
            }
        }

        [Fact]
        public void RoundCoosRoundsToTheDecimals()
        {
            using (var m = new MpWiz())
            {
                // rounded to 6 decimals first, 47.1234549 becomes 47.123455 and is written as 47.12346
                string map = "[IMG ID]\n[END-IMG ID]\n[POI]\nData0=(47.1234549,19.0000051)\n[END]\n" +
                    "[POLYLINE]\nData0=(1.1234549,2.5),(1.5,2.1234549)\n[END]\n";
                Assert.Contains("Data0=(47.12345,19.00001)", Run(m, map, "-5"));
                string o = Run(m, map, "-round_coos", "-5");
                Assert.Contains("Data0=(47.12346,19.00001)", o);
                Assert.Contains("Data0=(1.12346,2.50000),(1.50000,2.12346)", o);
            }
        }

        [Fact]
        public void ConcatStringParts()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-+", "J,Label,Ref");
                Assert.Contains("J=main street-12,side road-34\n", o);
                Assert.Contains("J=Lake-\n", o);

                o = Run(m, Map, "-concat_string_parts", "J,Ref,Label", "-D", "/+;", "-i");
                Assert.Contains("J=12+main street;34+side road\n", o);
                Assert.Contains("J=+Lake\n", o);

                // an empty result sets the target only with -B
                Assert.Equal(1, Run(m, Map, "-+", "J,Ref,X").Split('\n').Count(l => l.StartsWith("J=")));
                Assert.Equal(3, Run(m, Map, "-+", "J,Ref,X", "-B").Split('\n').Count(l => l.StartsWith("J=")));
            }
        }

        [Fact]
        public void YankOffStringAndReplace()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-y", "a", "-R", "A");
                Assert.Contains("Label=mAin street/side road\n", o);
                Assert.Contains("Label=LAke\n", o);

                o = Run(m, Map, "-yank_off_string_and_replace", "3", "-N", "^Re", "-A", "-R", "");
                Assert.Contains("Ref=12/4\n", o);
                Assert.Contains("Flags=5\n", o);
                o = Run(m, Map, "-y", "a", "-A", "-N", "^Lab");
                Assert.Contains("Label=min street/side rod\n", o);
            }
        }

        [Theory]
        [InlineData("Label=Main Street/side Road", "-K", "u", "-1")]
        [InlineData("Label=Main street/side road", "-K", "u", "-!")]
        [InlineData("Label=main street/Side road", "-K", "u", "-1", "-word_separators", "/")]
        [InlineData("Label=MAIN STREET/SIDE ROAD", "-change_character_coding", "u")]
        [InlineData("Label=Moskva Žižkov", "-K", "ru")]
        [InlineData("L2=Kyjiv", "-K", "ua", "-N", "L2")]
        [InlineData("Label=Москва Zizkov", "-K", "a")]
        public void ChangeCharacterCoding(string expected, params string[] args)
        {
            string map = "[IMG ID]\n[END-IMG ID]\n[POI]\nLabel=Москва Žižkov\nL2=Київ\nData0=(1,2)\n[END]\n" +
                "[POLYLINE]\nLabel=main street/side road\nData0=(1,2),(3,4)\n[END]\n";
            using (var m = new MpWiz())
            {
                Assert.Contains(expected + "\n", Run(m, map, new[] { "-input_charset", "utf-8" }.Concat(args).ToArray()));
            }
        }

        [Fact]
        public void FilterExtrasNowAndOnLoad()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-F", "^(Type|Label)$");
                Assert.Contains("[POI]\nType=0x2f06\nLabel=Fuel station\nData0=", o);
                Assert.Contains("ID=1\nName=Test map\n", o);

                o = Run(m, Map, "-filter_extras", "^(Type|Label)$", "-t");
                Assert.Contains("[POI]\nFlags=5\nData0=", o);
                Assert.Contains("[POLYGON]\nData0=", o);

                o = Run(m, Map, "-v", "+F", "^Ty");
                Assert.Contains("[POLYLINE]\nType=0x06\nData0=", o);
                Assert.Contains("input has been read, loaded: 3, filtered: 0", m.Err);
            }
        }

        [Fact]
        public void CreateIdAndCreateHeader()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-create_id", "Id");
                Assert.Equal(new[] { "Id=0", "Id=1", "Id=2" }, o.Split('\n').Where(l => l.StartsWith("Id=")));

                string noheader = Map.Substring(Map.IndexOf("[POI]"));
                o = Run(m, noheader, "-h", "-create_header");
                Assert.Contains("[IMG ID]\n[END-IMG ID]\n[POI]", o);
                Assert.Contains("ID=1\nName=Test map\n", Run(m, Map, "-create_header"));
            }
        }

        [Fact]
        public void DuplicateCopiesEveryObject()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map, "-d", "Copy=yes");
                Assert.Contains("Label=Fuel station\nFlags=5\nData0=(47.500000,19.050000)\n[END]\n[POI]\nType=0x2f06\nLabel=Fuel station\nFlags=5\nCopy=yes\nData0=(47.500000,19.050000)", o);
                Assert.Equal(2, o.Split('\n').Count(l => l == "[POLYGON]"));
                Assert.Equal(3, o.Split('\n').Count(l => l == "Copy=yes"));

                o = Run(m, Map, "-duplicate", "-");
                Assert.Equal(2, o.Split('\n').Count(l => l == "[POLYLINE]"));
                Assert.DoesNotContain("Copy", o);
            }
        }

        [Fact]
        public void SetLevelWritesTheNewLevel()
        {
            using (var m = new MpWiz())
            {
                string o = Run(m, Map.Replace("Data0=(47.40", "Data1=(47.40"), "-E", "3");
                Assert.Equal(3, o.Split('\n').Count(l => l.StartsWith("Data3=(")));
                Assert.DoesNotContain("Data0", o);
                Assert.DoesNotContain("Data1", o);
            }
        }

        [Theory]
        [InlineData("set extra: wrong replace string", "-e", "N=<Label")]
        [InlineData("regex replace: requires source and target extra name", "-regex_replace", "Label")]
        [InlineData("reencode: argument must consist of three values", "-reencode", "Label,utf-8")]
        [InlineData("set bit: there must be a number between 0 and 63", "-setbit", "Flags,64=1")]
        [InlineData("set bit: mode must have one of these arguments", "-setbit", "Flags,1=1", "-mode", "nand")]
        [InlineData("concat string-partsrequires at least 3 extra name", "-+", "J,Label")]
        [InlineData("concat string-parts: D modifier of concat requires exactly three characters", "-+", "J,Label,Ref", "-D", "/+")]
        [InlineData("yank off string and replace: requires an argument: the string to be found", "-y")]
        [InlineData("change character coding: requires an operation letter", "-K", "x")]
        [InlineData("filter extras by name: requires a regex argument", "-F")]
        [InlineData("create id: requires an extra name argument", "-create_id")]
        [InlineData("duplicate object: requires a Key=Value argument", "-d", "Copy")]
        [InlineData("set level: required an integer between 0 and 9", "-E", "10")]
        public void WrongArgumentsAreRefused(string message, params string[] args)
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
