using System;

namespace mp.wiz
{
	/// <summary>
	/// Marks as a hole every polygon contour that lies in an odd number of the polygon's other
	/// contours; with a node ratio R, a contour counts as lying in another when at least R of its
	/// vertices do.
	/// </summary>
	public class mpw_detect_holes_dumb : mpw_function
	{
		const string COMCHAR = "-detect_holes_dumb";
		const string COMSTRING = "-detect_holes_dumb";
		const string COMNAME = "detect holes dumb";

		double node_ratio = 0.0;

		public mpw_detect_holes_dumb(bool add) : base(add) {}
		public mpw_detect_holes_dumb() : base() {}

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

			mpw_detect_holes_dumb f = new mpw_detect_holes_dumb();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			if (sw.Equals("-R") || sw.Equals("-node_ratio")) {
				if (!ParseHelper.test_double(arg, out node_ratio) || node_ratio <= 0.0 || node_ratio >= 1.0)
					throw new Exception(COMNAME + ": " + sw + " needs a ratio greater than 0 and less than 1");
				return PARSE_ARG_CONSUMED | PARSE_OK;
			}
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": detecting holes... ");
			for (int i = 0; i < s.num_polygons; i++)
				s.polygons[i].DetectHoles(node_ratio);
			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
