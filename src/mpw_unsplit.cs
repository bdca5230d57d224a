using System;
using System.Collections.Generic;
using System.Text;

namespace mp.wiz
{
	/// <summary>
	/// Undoes -split: polylines or polygons of one level with identical extras become one object
	/// holding all their contours, in the place of the first of them.
	/// </summary>
	public class mpw_unsplit : mpw_function
	{
		const string COMCHAR = "-unsplit";
		const string COMSTRING = "-unsplit";
		const string COMNAME = "unsplit";

		public mpw_unsplit(bool add) : base(add) {}
		public mpw_unsplit() : base() {}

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

			mpw_unsplit f = new mpw_unsplit();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		/// <summary>
		/// Level and the extras sorted by name; a name holds no '=' and a value no line break, so
		/// equal keys mean equal extras.
		/// </summary>
		static string group_key(MpwObject o)
		{
			List<string> ex = new List<string>();
			foreach (KeyValuePair<string, string> kvp in o) {
				ex.Add(kvp.Key + "=" + kvp.Value);
			}
			ex.Sort(StringComparer.Ordinal);
			return o.level + "\n" + String.Join("\n", ex);
		}

		static FastRemoveList<Polynode> unsplit(FastRemoveList<Polynode> list)
		{
			FastRemoveList<Polynode> ret = new FastRemoveList<Polynode>();
			Dictionary<string, Polynode> first = new Dictionary<string, Polynode>();
			foreach (Polynode p in list) {
				Polynode f;
				string key = group_key(p);
				if (first.TryGetValue(key, out f)) {
					foreach (VertexList vl in p.contour) {
						f.AddContour(vl);
					}
				} else {
					first.Add(key, p);
					ret.Add(p);
				}
			}
			return ret;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": joining objects of the same extras... ");
			s.polylines = unsplit(s.polylines);
			s.polygons = unsplit(s.polygons);

			rr.routing_destroyed = true;

			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
