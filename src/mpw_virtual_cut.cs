using System;
using System.Collections.Generic;

namespace mp.wiz
{
	/// <summary>
	/// Inserts every crossing of a line or polygon contour with the boundary of a polygon as a new
	/// vertex; nothing is removed.
	/// </summary>
	public class mpw_virtual_cut : mpw_function
	{
		const string COMCHAR = "-virtual_cut";
		const string COMSTRING = "-virtual_cut";
		const string COMNAME = "virtual cut";

		string polygonfile;
		string polygon_name;

		public mpw_virtual_cut(bool add) : base(add) {}
		public mpw_virtual_cut() : base() {}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals(COMCHAR)) return true;
			if (s.Equals(COMSTRING)) return true;

			return false;
		}

		public override bool IsLevelDependant()
		{
			return false;
		}

		public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
		{
			base.Create(sw,arg,out parsed,decs);

			if (arg == null)
				throw new Exception(COMNAME + ": give the file of the cutting polygon");
			mpw_virtual_cut f = new mpw_virtual_cut();
			f.polygonfile = arg;
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			if (sw.Equals("-C") || sw.Equals("-polygon_name")) {
				if (arg == null)
					throw new Exception(COMNAME + ": " + sw + " needs an argument: Name=Value");
				polygon_name = arg;
				return PARSE_ARG_CONSUMED | PARSE_OK;
			}
			return PARSE_NOPE;
		}

		static double dist2(Vertex a, Vertex b)
		{
			return (b.x-a.x)*(b.x-a.x) + (b.y-a.y)*(b.y-a.y);
		}

		/// <summary>
		/// Walks the segments backwards, so inserting after vertex i leaves the earlier indices as
		/// they are; the crossings of one segment go in by their distance from its start.
		/// </summary>
		void cut_contour(VertexList vl, bool closed, Polynode cutter)
		{
			Vertex[] cp = new Vertex[2];
			byte row = 0;
			int n = vl.num_vertices;
			if (n < 2) return;
			for (int i = closed ? n-1 : n-2; i >= 0; i--) {
				Vertex a1 = vl.vertex[i], a2 = vl.vertex[(i+1) % n];
				List<Vertex> found = new List<Vertex>();
				foreach (VertexList cc in cutter.contour) {
					int m = cc.num_vertices;
					for (int k = 0; k < m; k++) {
						int c = mpw_linec.cutpoint(a1, a2, cc.vertex[k], cc.vertex[(k+1) % m], cp, decimals, ref row);
						for (int j = 0; j < c; j++) {
							if (cp[j] != a1 && cp[j] != a2 && !found.Contains(cp[j])) found.Add(cp[j]);
						}
					}
				}
				// Farthest first: each later insert at i+1 pushes the farther ones back.
				found.Sort((p, q) => dist2(a1, q).CompareTo(dist2(a1, p)));
				foreach (Vertex v in found) {
					vl.AddVertex(v, i+1);
				}
			}
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": reading the polygon... ");
			Polynode cutter = mpw_mpio.read_one_polygon(polygonfile, polygon_name, decimals);
			if (cutter == null)
				throw new Exception(COMNAME + ": no polygon " + (polygon_name == null ? "" : polygon_name + " ") + "in " + polygonfile);

			mpw_msgs.msg("inserting crossings... ");
			for (int i = 0; i < s.num_polylines; i++) {
				foreach (VertexList vl in s.polylines[i].contour)
					cut_contour(vl, false, cutter);
				s.polylines[i].CalculateBounds();
			}
			for (int i = 0; i < s.num_polygons; i++) {
				foreach (VertexList vl in s.polygons[i].contour)
					cut_contour(vl, true, cutter);
				s.polygons[i].CalculateBounds();
			}

			// The road nodes count vertices, which have moved.
			rr.routing_destroyed = true;

			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
