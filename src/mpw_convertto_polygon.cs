/*
 * Turns each polyline of the store into a polygon. Every contour is trimmed of a closing vertex,
 * dropped if fewer than 3 vertices remain, and cleared of routing nodes and externals. The object
 * then loses its dontdrops and is refiled as a polygon. After the loop the polyline kind is freed,
 * and the run result marks routing and external info as destroyed.
 */
using System;

namespace mp.wiz
{
	/// <summary>
	/// Turns every polyline into a polygon: a closing vertex equal to the first is dropped, and
	/// contours of fewer than 3 vertices are dropped.
	/// </summary>
	public class mpw_convertto_polygon : mpw_function
	{
		const string COMCHAR = "-convertto_polygon";
		const string COMSTRING = "-convertto_polygon";
		const string COMNAME = "convert to polygon";

		public mpw_convertto_polygon(bool add) : base(add) {}
		public mpw_convertto_polygon() : base() {}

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

			mpw_convertto_polygon f = new mpw_convertto_polygon();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": converting polylines to polygons... ");
			int converted = 0;
			for (int i = 0; i < s.num_polylines; i++) {
				Polynode p = s.polylines[i];
				FastRemoveList<VertexList> kept = new FastRemoveList<VertexList>(p.num_contours);
				foreach (VertexList vl in p.contour) {
					// Example: the closed line A,B,C,A loses its final A and becomes the triangle
					// A,B,C; the line A,B,A becomes A,B and is then dropped by the next test.
					if (vl.num_vertices > 1 && vl.vertex[0] == vl.vertex[vl.num_vertices-1]) {
						vl.RemoveVertex(vl.num_vertices-1);
					}
					if (vl.num_vertices < 3) continue;
					vl.ClearRnodes();
					vl.ClearExternals();
					kept.Add(vl);
				}
				// Contours that were not added to kept are discarded with the old list.
				p.SetContour(kept);
				p.RemoveDontdrops();
				// A line with no contour left is not carried over.
				if (p.IsEmpty()) continue;
				// The kind is set before mpw_store_add so that the store files the object as a
				// polygon.
				p.kind = MpwObject.POLYGON_INT;
				s.mpw_store_add(p);
				converted++;
			}
			// This runs only after the loop, since the loop still reads s.polylines.
			s.mpw_store_free_kind(MpwObject.POLYLINE_INT);

			rr.routing_destroyed = rr.externalinfo_destroyed = true;

			mpw_msgs.msg(converted + " converted, done\n");

			return 0;
		}
	}
}
