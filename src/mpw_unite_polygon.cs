/*
 * Implements -unite_polygon. Exec folds the contours of each multi-contour polygon into one
 * running union with GpcWrapper.Clip, replaces the polygon's contours with the result and reorders
 * its holes. The -T or -detect_holes_as_mapedit_do switch sets the flag passed to
 * BringHolesToBack.
 */
using System;

namespace mp.wiz
{
	/// <summary>
	/// Unites the contours of each polygon into the area they cover together.
	/// </summary>
	public class mpw_unite_polygon : mpw_function
	{
		const string COMCHAR = "-unite_polygon";
		const string COMSTRING = "-unite_polygon";
		const string COMNAME = "unite polygon";

		bool use_mapedit_holes = false;

		public mpw_unite_polygon(bool add) : base(add) {}
		public mpw_unite_polygon() : base() {}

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

			mpw_unite_polygon f = new mpw_unite_polygon();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			if (sw.Equals("-T") || sw.Equals("-detect_holes_as_mapedit_do")) {
				use_mapedit_holes = true;
				return PARSE_OK;
			}
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": uniting the contours of polygons... ");
			for (int i = 0; i < s.num_polygons; i++) {
				Polynode p = s.polygons[i];
				// A polygon with zero or one contour has nothing to unite and stays as it is.
				if (p.num_contours <= 1) continue;
				Polynode R = new Polynode();
				Polynode PG = new Polynode();
				R.AddContour(p.contour[0]);
				for (int c = 1; c < p.num_contours; c++) {
					// PG is reused and only ever holds the single contour being added.
					PG.contour.Clear();
					PG.AddContour(p.contour[c]);
					// R is replaced by each union result, so contour c is united with everything
					// before it.
					R = GpcWrapper.Clip(GpcOperation.Union, R, PG);
				}
				p.SetContour(R.contour);
				p.BringHolesToBack(use_mapedit_holes);
			}
			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
