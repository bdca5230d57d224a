using System;
using System.Collections.Generic;

namespace mp.wiz
{
	/// <summary>
	/// Command step that joins polylines of the same level and equal extras where exactly two line
	/// ends meet; a one-way line is only joined head to tail, never reversed.
	/// </summary>
	public class mpw_join_object : mpw_function
	{
		const string COMCHAR = "-j";
		const string COMSTRING = "-join";
		const string COMNAME = "join";

		private bool use_old_onewayness;

		public mpw_join_object(bool add) : base(add) {}
		public mpw_join_object() : base() {}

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

			mpw_join_object f = new mpw_join_object();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			if (sw.Equals("-w") || sw.Equals("-use_old-style_onewayness")) {
				use_old_onewayness = true;
			} else {
				return PARSE_NOPE;
			}
			return PARSE_OK;
		}

		static bool same_extras(MpwObject a, MpwObject b)
		{
			if (a.ExtraCount != b.ExtraCount) return false;
			foreach (KeyValuePair<string, string> kvp in a) {
				if (kvp.Value != b.GetExtra(kvp.Key)) return false;
			}
			return true;
		}

		/// <summary>
		/// One pass: every line end is listed at its point (code = line*2, +1 for the last vertex;
		/// -1 for an end of a multi-contour line, which counts but is not joined). Where exactly two
		/// ends meet, the two lines are joined; each line takes part in one join per pass.
		/// </summary>
		int join_pass(mpw_store s)
		{
			var ends = new Dictionary<(double, double), List<int>>();
			for (int i = 0; i < s.num_polylines; i++) {
				Polynode p = s.polylines[i];
				foreach (VertexList vl in p.contour) {
					if (vl.num_vertices < 1) continue;
					for (int e = 0; e < 2; e++) {
						Vertex v = vl.vertex[e == 0 ? 0 : vl.num_vertices-1];
						List<int> l;
						if (!ends.TryGetValue((v.x, v.y), out l)) {
							l = new List<int>();
							ends.Add((v.x, v.y), l);
						}
						l.Add(p.num_contours == 1 ? i*2+e : -1);
					}
				}
			}

			bool[] used = new bool[s.num_polylines];
			bool[] gone = new bool[s.num_polylines];
			int joins = 0;
			foreach (List<int> l in ends.Values) {
				if (l.Count != 2 || l[0] < 0 || l[1] < 0) continue;
				int i = l[0] / 2, j = l[1] / 2;
				bool ilast = (l[0] % 2) == 1, jlast = (l[1] % 2) == 1;
				if (i == j || used[i] || used[j]) continue;
				Polynode a = s.polylines[i], b = s.polylines[j];
				if (a.level != b.level || !same_extras(a, b)) continue;
				bool oneway = a.IsOneway(use_old_onewayness) || b.IsOneway(use_old_onewayness);

				Polynode keep, drop;
				if (ilast && !jlast) {
					keep = a; drop = b; gone[j] = true;
				} else if (!ilast && jlast) {
					keep = b; drop = a; gone[i] = true;
				} else if (oneway) {
					continue;
				} else if (!ilast) {
					// both start here: the first is reversed so that it ends here
					a.contour[0].Invert();
					keep = a; drop = b; gone[j] = true;
				} else {
					// both end here: the second is reversed so that it starts here
					b.contour[0].Invert();
					keep = a; drop = b; gone[j] = true;
				}
				keep.contour[0].Join(drop.contour[0]);
				keep.contour[0].CalculateBounds();
				keep.CalculateBounds();
				used[i] = used[j] = true;
				joins++;
			}

			if (joins > 0) {
				FastRemoveList<Polynode> kept = new FastRemoveList<Polynode>(s.num_polylines - joins);
				for (int i = 0; i < s.num_polylines; i++) {
					if (!gone[i]) kept.Add(s.polylines[i]);
				}
				s.polylines = kept;
			}
			return joins;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg("join: joining polylines... ");
			int joins = 0, n;
			while ((n = join_pass(s)) > 0) {
				joins += n;
			}

			// Joining changes the vertices of the lines, so data derived from them is marked invalid.
			rr.externalinfo_destroyed = rr.dontdropskey_destroyed = rr.routing_destroyed = true;

			mpw_msgs.msg(joins + " joined, done\n");

			return 0;
		}
	}
}
