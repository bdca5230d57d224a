/*
 * Turns each polygon of the store into a polyline by appending the first vertex to every non-empty
 * contour, so each ring ends where it starts. The object is refiled under the polyline kind, and
 * the polygon kind is freed afterwards.
 */
using System;

namespace mp.wiz
{
	/// <summary>
	/// Turns every polygon into a polyline whose contours repeat their first vertex at the end.
	/// </summary>
	public class mpw_convertto_polyline : mpw_function
	{
		const string COMCHAR = "-convertto_polyline";
		const string COMSTRING = "-convertto_polyline";
		const string COMNAME = "convert to polyline";

		public mpw_convertto_polyline(bool add) : base(add) {}
		public mpw_convertto_polyline() : base() {}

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

			mpw_convertto_polyline f = new mpw_convertto_polyline();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": converting polygons to polylines... ");
			for (int i = 0; i < s.num_polygons; i++) {
				Polynode p = s.polygons[i];
				foreach (VertexList vl in p.contour) {
					// Example: the ring A,B,C becomes A,B,C,A; a contour with no vertices is left
					// unchanged.
					if (vl.num_vertices > 0) vl.AddVertex(vl.vertex[0]);
				}
				p.kind = MpwObject.POLYLINE_INT;
				s.mpw_store_add(p);
			}
			// The count is taken before mpw_store_free_kind so the message reports the number
			// converted.
			int converted = s.num_polygons;
			s.mpw_store_free_kind(MpwObject.POLYGON_INT);

			mpw_msgs.msg(converted + " converted, done\n");

			return 0;
		}
	}
}
