/*
 * Each test builds a small .mp map from HDR, Line and Polygon, runs it through MpWiz with
 * command-line switches, and checks the exit Code, the written map or the Err text. Coordinates
 * come back with six decimals and lines may end in "\r\n", so many checks strip '\r' first. Some
 * tests also write side files with Write and pass their paths with File.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace mp.wiz.Tests
{
	/// <summary>
	/// The commands that edit the map's shapes and extras, run as users run them.
	/// </summary>
	public class CommandTests
	{
		/// <summary>
		/// A minimal header, so reading never fails for a missing [IMG ID].
		/// </summary>
		const string HDR = "[IMG ID]\nID=1\n[END-IMG ID]\n";

		static string Line(string extras, string data, string level = "0")
		{
			return "[POLYLINE]\n" + extras + "Data" + level + "=" + data + "\n[END]\n";
		}

		static string Polygon(string extras, params string[] data)
		{
			return "[POLYGON]\n" + extras + string.Concat(data.Select(d => "Data0=" + d + "\n")) + "[END]\n";
		}

		/// <summary>
		/// The pattern is escaped because names such as "[POLYLINE]" contain regex brackets.
		/// </summary>
		static int Count(string text, string what)
		{
			return Regex.Matches(text, Regex.Escape(what)).Count;
		}

		[Fact]
		public void Join_JoinsTwoEndsAndLeavesThreeWayPoint()
		{
			const string ow = "Type=0x1\nRouteParam=3,2,1,0\n";
			// The first two lines share an end and join; the three Type=0x2 lines meet at (6,6),
			// so none of them joins, leaving 1+3 polylines.
			string map = HDR
				+ Line(ow, "(1,1),(1,2)") + Line(ow, "(1,2),(1,3)")
				+ Line("Type=0x2\n", "(5,5),(6,6)") + Line("Type=0x2\n", "(6,6),(7,7)") + Line("Type=0x2\n", "(6,6),(5,7)");
			using (var m = new MpWiz())
			{
				string o = m.Run(map, "-join");
				Assert.Equal(0, m.Code);
				Assert.Contains("Data0=(1.000000,1.000000),(1.000000,2.000000),(1.000000,3.000000)\n", o.Replace("\r", ""));
				Assert.Equal(4, Count(o, "[POLYLINE]"));
			}
		}

		/// <summary>
		/// Only the last row's lines become one polyline (1,1),(1,2),(1,3); in the other rows they
		/// differ in extras or in RouteParam, or carry DirIndicator with -w, and stay as two.
		/// </summary>
		[Theory]
		[InlineData("Type=0x1\nRouteParam=3,2,1,0\n", "Type=0x1\nRouteParam=3,2,1,0\n", null, 2)]
		[InlineData("Type=0x1\nDirIndicator=1\n", "Type=0x1\nDirIndicator=1\n", "-w", 2)]
		[InlineData("Type=0x1\nLabel=A\n", "Type=0x1\nLabel=B\n", null, 2)]
		[InlineData("Type=0x1\nRouteParam=3,2,0,0\n", "Type=0x1\nRouteParam=3,2,0,0\n", null, 1)]
		public void Join_ReversesOnlyTwoWayLinesOfEqualExtras(string a, string b, string sw, int lines)
		{
			// Both lines start at (1,2): joining needs one of them reversed.
			string map = HDR + Line(a, "(1,2),(1,1)") + Line(b, "(1,2),(1,3)");
			using (var m = new MpWiz())
			{
				string o = sw == null ? m.Run(map, "-j") : m.Run(map, "-j", sw);
				Assert.Equal(0, m.Code);
				Assert.Equal(lines, Count(o, "[POLYLINE]"));
				if (lines == 1)
					Assert.Contains("Data0=(1.000000,1.000000),(1.000000,2.000000),(1.000000,3.000000)", o);
			}
		}

		[Fact]
		public void ConvertToPolygon_DropsClosingVertexAndShortContours()
		{
			// The first line closes on (1,1), which the polygon drops; the two-vertex line yields
			// no polygon, so one polygon is all that remains.
			string map = HDR + Line("Type=0x1\n", "(1,1),(1,2),(2,2),(1,1)") + Line("Type=0x2\n", "(3,3),(4,4)");
			using (var m = new MpWiz())
			{
				string o = m.Run(map, "-convertto_polygon");
				Assert.Equal(0, m.Code);
				Assert.Equal(0, Count(o, "[POLYLINE]"));
				Assert.Equal(1, Count(o, "[POLYGON]"));
				Assert.Contains("Data0=(1.000000,1.000000),(1.000000,2.000000),(2.000000,2.000000)\n", o.Replace("\r", ""));
			}
		}

		[Fact]
		public void ConvertToPolyline_AfterConvertToPolygonGivesTheLineBack()
		{
			const string data = "(1.000000,1.000000),(1.000000,2.000000),(2.000000,2.000000),(1.000000,1.000000)";
			using (var m = new MpWiz())
			{
				// Converting back restores the closing vertex (1,1), so the line text is
				// unchanged.
				string o = m.Run(HDR + Line("Type=0x1\n", data), "-convertto_polygon", "-convertto_polyline");
				Assert.Equal(0, m.Code);
				Assert.Equal(0, Count(o, "[POLYGON]"));
				Assert.Contains("[POLYLINE]\nType=0x1\nData0=" + data + "\n[END]", o.Replace("\r", ""));
			}
		}

		[Fact]
		public void WipeExtra_RemovesTheNamedExtrasOnly()
		{
			string map = HDR + "[POI]\nType=0x2c00\nLabel=Inn\nCity=Pecs\nData0=(1,1)\n[END]\n"
				+ Line("Type=0x1\nLabel=Road\n", "(1,1),(1,2)");
			using (var m = new MpWiz())
			{
				string o = m.Run(map, "-wipe_extra", "Label,City");
				Assert.Equal(0, m.Code);
				Assert.DoesNotContain("Label=", o);
				Assert.DoesNotContain("City=", o);
				// The header holds only ID, so the two remaining Type= lines are those of the POI
				// and the line.
				Assert.Equal(2, Count(o, "Type="));
			}
		}

		[Fact]
		public void Unsplit_GathersObjectsOfSameKindLevelAndExtras()
		{
			// The objects already share kind, level and extras, as -split leaves them.
			string map = HDR + Line("Type=0x1\nLabel=A\n", "(1,1),(1,2)") + Line("Type=0x1\nLabel=B\n", "(2,1),(2,2)")
				+ Line("Type=0x1\nLabel=A\n", "(3,1),(3,2)") + Line("Type=0x1\nLabel=A\n", "(4,1),(4,2)", "1")
				+ Polygon("Type=0x4\n", "(0,0),(0,5),(5,5)") + Polygon("Type=0x4\n", "(1,1),(1,2),(2,2)");
			using (var m = new MpWiz())
			{
				string o = m.Run(map, "-unsplit").Replace("\r", "");
				Assert.Equal(0, m.Code);
				Assert.Equal(3, Count(o, "[POLYLINE]"));
				Assert.Contains("Label=A\nData0=(1.000000,1.000000),(1.000000,2.000000)\nData0=(3.000000,1.000000),(3.000000,2.000000)\n[END]", o);
				Assert.Equal(1, Count(o, "[POLYGON]"));
				Assert.Equal(2, Count(o.Substring(o.IndexOf("[POLYGON]")), "Data0="));

				// what -split separated comes back as the one object
				string two = HDR + "[POLYLINE]\nType=0x1\nData0=(1,1),(1,2)\nData0=(3,1),(3,2)\n[END]\n";
				string back = m.Run(two, "-split", "-unsplit").Replace("\r", "");
				Assert.Equal(1, Count(back, "[POLYLINE]"));
				Assert.Contains("Data0=(1.000000,1.000000),(1.000000,2.000000)\nData0=(3.000000,1.000000),(3.000000,2.000000)\n[END]", back);
			}
		}

		/// <summary>
		/// Two named polygons, so the -C switch must choose B; A lies far from the test shapes.
		/// </summary>
		const string CUTTERS = HDR + "[POLYGON]\nType=0x4\nLabel=A\nData0=(5,5),(5,6),(6,6)\n[END]\n"
			+ "[POLYGON]\nType=0x4\nLabel=B\nData0=(0,0),(0,2),(2,2),(2,0)\n[END]\n";

		[Fact]
		public void VirtualCut_InsertsBoundaryCrossingsOfTheNamedPolygon()
		{
			string map = HDR + Line("Type=0x1\n", "(1,-1),(1,3)") + Polygon("Type=0x4\n", "(1,1),(1,3),(3,3),(3,1)");
			using (var m = new MpWiz())
			{
				m.Write("cut.mp", CUTTERS);
				// B is the square from 0 to 2. The line at lat 1 from lon -1 to 3 crosses it at
				// lon 0 and 2, and the polygon's edges cross it at (1,2) and, on the closing edge,
				// at (2,1).
				string o = m.Run(map, "-virtual_cut", m.File("cut.mp"), "-C", "Label=B");
				Assert.Equal(0, m.Code);
				Assert.Contains("Data0=(1.000000,-1.000000),(1.000000,0.000000),(1.000000,2.000000),(1.000000,3.000000)", o);
				// the closing edge (3,1)-(1,1) is crossed too
				Assert.Contains("Data0=(1.000000,1.000000),(1.000000,2.000000),(1.000000,3.000000),(3.000000,3.000000),(3.000000,1.000000),(2.000000,1.000000)", o);
			}
		}

		[Fact]
		public void SetOptions_ChangesTheCharsetFromItsPlaceOn()
		{
			// Read as windows-1250 (the default), then written as UTF-8 after -set_options.
			string map = HDR + "[POI]\nType=0x2c00\nLabel=Caf\u00e9\nData0=(1,1)\n[END]\n";
			using (var m = new MpWiz())
			{
				// The label changes because the reading and writing charsets differ once
				// -set_options switches to UTF-8. The run without -input_charset keeps it as it
				// was.
				string o = m.Run(map, "-set_options", "-gc_memlimit", "100", "-gc_oplimit", "2", "-input_charset", "utf-8");
				Assert.Equal(0, m.Code);
				Assert.Contains("Label=Caf\u0102\u00a9", o);
				Assert.Contains("Label=Caf\u00e9", m.Run(map, "-set_options", "-gc_oplimit", "2"));

				// a later -load reads in the new charset
				m.Write("u.mp", "[POI]\nLabel=Caf\u00e9\nData0=(2,2)\n[END]\n");
				// No map is given, so -h lets the missing header pass; the expected accented
				// letter shows that -load used the new charset.
				o = m.Run(null, "-h", "-set_options", "-input_charset", "utf-8", "-load", m.File("u.mp"), "-e", "L=<Label=3,1>");
				Assert.Contains("L=\u00e9\n", o);
			}
		}

		[Fact]
		public void UnitePolygon_MergesOverlappingContours()
		{
			string map = HDR + Polygon("Type=0x4\n", "(0,0),(0,2),(2,2),(2,0)", "(1,1),(1,3),(3,3),(3,1)");
			using (var m = new MpWiz())
			{
				string o = m.Run(map, "-unite_polygon");
				Assert.Equal(0, m.Code);
				string data = o.Replace("\r", "").Split('\n').Single(l => l.StartsWith("Data0="));
				// The union of the two overlapping squares traces eight vertices:
				// (0,0),(0,2),(1,2),(1,3),(3,3),(3,1),(2,1),(2,0).
				Assert.Equal(8, Count(data, "("));
				foreach (string v in new[] { "(0.000000,0.000000)", "(1.000000,2.000000)", "(1.000000,3.000000)", "(3.000000,3.000000)", "(2.000000,1.000000)" })
					Assert.Contains(v, data);
			}
		}

		[Fact]
		public void Transform_MovesAndScalesEveryVertex()
		{
			string map = HDR + "[POI]\nType=0x2c00\nData0=(47,19)\n[END]\n" + Line("Type=0x1\n", "(1,2),(3,4)");
			using (var m = new MpWiz())
			{
				// lat*2+1 and lon*0.5-2: the POI (47,19) becomes (95,7.5), and the line becomes
				// (3,-1),(7,0).
				string o = m.Run(map, "-transform", "1,-2,2,0.5");
				Assert.Equal(0, m.Code);
				Assert.Contains("Data0=(95.000000,7.500000)", o);
				Assert.Contains("Data0=(3.000000,-1.000000),(7.000000,0.000000)", o);
			}
		}

		[Fact]
		public void DetectHolesDumb_MarksTheInnerContourAsHoleForSetWinding()
		{
			// Both rings wind the same way; only the outer one is turned once the inner is a hole.
			string map = HDR + Polygon("Type=0x4\n", "(0,0),(0,4),(4,4),(4,0)", "(1,1),(1,2),(2,2),(2,1)");
			using (var m = new MpWiz())
			{
				string o = m.Run(map, "-detect_holes_dumb", "-set_winding");
				Assert.Equal(0, m.Code);
				Assert.Contains("Data0=(4.000000,0.000000),(4.000000,4.000000),(0.000000,4.000000),(0.000000,0.000000)", o);
				Assert.Contains("Data0=(1.000000,1.000000),(1.000000,2.000000),(2.000000,2.000000),(2.000000,1.000000)", o);
			}
		}

		[Theory]
		[InlineData("wipe extra:", "-wipe_extra")]
		[InlineData("virtual cut: no polygon", "-virtual_cut", "cut.mp", "-C", "Label=Z")]
		[InlineData("set options:", "-set_options", "-gc_oplimit", "0")]
		[InlineData("transform:", "-transform", "1,2,3")]
		[InlineData("detect holes dumb:", "-detect_holes_dumb", "-R", "1")]
		public void WrongArgumentIsAnError(string message, params string[] args)
		{
			using (var m = new MpWiz())
			{
				m.Write("cut.mp", CUTTERS);
				// Each row must end with exit code 1 and its message in Err: -wipe_extra without
				// names, a cutter name that matches no polygon, a -transform argument with three
				// numbers, and the set options and detect holes dumb cases with their shown
				// arguments.
				m.Run(HDR + Line("Type=0x1\n", "(1,1),(1,2)"), args);
				Assert.Equal(1, m.Code);
				Assert.Contains(message, m.Err);
			}
		}
	}
}
