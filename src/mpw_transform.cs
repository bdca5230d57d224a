/*
 * Implements the -transform command. Create parses its argument into a new instance holding the
 * shift and scale, and Exec applies that mapping in place to every point position and to every
 * polyline and polygon vertex, recomputing each poly's bounds. Because positions change, Exec
 * reports that the protected nodes are no longer valid.
 */
using System;

namespace mp.wiz
{
	/// <summary>
	/// Moves and scales every vertex and point: lat*mlat+dlat, lon*mlon+dlon.
	/// </summary>
	public class mpw_transform : mpw_function
	{
		const string COMCHAR = "-transform";
		const string COMSTRING = "-transform";
		const string COMNAME = "transform";

		/// <summary>
		/// The scales default to 1, so a two-number argument only shifts.
		/// </summary>
		double dlat, dlon, mlat = 1.0, mlon = 1.0;

		public mpw_transform(bool add) : base(add) {}
		public mpw_transform() : base() {}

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

			mpw_transform f = new mpw_transform();
			string[] a = arg == null ? new string[0] : arg.Split(',');
			// Exactly two or four numbers are accepted. "1,-2,2,0.5" maps the point (47,19) to lat
			// 47*2+1=95 and lon 19*0.5-2=7.5.
			if ((a.Length != 2 && a.Length != 4)
				|| !ParseHelper.test_double(a[0], out f.dlat) || !ParseHelper.test_double(a[1], out f.dlon)
				|| (a.Length == 4 && (!ParseHelper.test_double(a[2], out f.mlat) || !ParseHelper.test_double(a[3], out f.mlon))))
				throw new Exception(COMNAME + ": give \"dlat,dlon[,mlat,mlon]\" as numbers");
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		void transform(Polynode p)
		{
			foreach (VertexList vl in p.contour) {
				for (int i = 0; i < vl.num_vertices; i++) {
					// x is longitude and y latitude, so mlon and dlon apply to x.
					vl.SetVertex(i, vl.vertex[i].x*mlon+dlon, vl.vertex[i].y*mlat+dlat);
				}
			}
			// Bounds are recomputed because every vertex may have moved.
			p.CalculateBounds();
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": transforming coordinates... ");
			for (int i = 0; i < s.num_pois; i++) {
				Vertex v = s.pois[i].position;
				s.pois[i].SetPosition(v.x*mlon+dlon, v.y*mlat+dlat);
			}
			for (int i = 0; i < s.num_polylines; i++)
				transform(s.polylines[i]);
			for (int i = 0; i < s.num_polygons; i++)
				transform(s.polygons[i]);

			// The protected nodes are positions, which have all moved.
			rr.dontdropskey_destroyed = true;

			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
