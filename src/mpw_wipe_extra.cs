/*
 * Implements -wipe_extra. Create splits the comma-separated argument into names, and Exec removes
 * each name with RemoveExtra from every point, polyline and polygon; the header is not touched.
 */
using System;

namespace mp.wiz
{
	/// <summary>
	/// Removes the named extras from every point, polyline and polygon.
	/// </summary>
	public class mpw_wipe_extra : mpw_function
	{
		const string COMCHAR = "-wipe_extra";
		const string COMSTRING = "-wipe_extra";
		const string COMNAME = "wipe extra";

		string[] names;

		public mpw_wipe_extra(bool add) : base(add) {}
		public mpw_wipe_extra() : base() {}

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

			// A missing or empty argument is an error, which is what the test without an argument
			// expects.
			if (arg == null || arg.Length == 0)
				throw new Exception(COMNAME + ": give the names of the extras to remove: NAME[,NAME...]");
			mpw_wipe_extra f = new mpw_wipe_extra();
			// "Label,City" gives two names; pieces are not trimmed, so "Label, City" would give "
			// City".
			f.names = arg.Split(',');
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": removing extras... ");
			foreach (string n in names) {
				for (int i = 0; i < s.num_pois; i++)
					s.pois[i].RemoveExtra(n);
				for (int i = 0; i < s.num_polylines; i++)
					s.polylines[i].RemoveExtra(n);
				for (int i = 0; i < s.num_polygons; i++)
					s.polygons[i].RemoveExtra(n);
			}
			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
