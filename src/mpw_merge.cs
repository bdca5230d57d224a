/*
 * Joins the contours of each polyline wherever one contour ends at the point where another starts,
 * so chained pieces become longer single contours. Exec runs this on every polyline in the store.
 * It passes in the result of IsOneway, which Parse switches to the old-style rule with -w. For
 * one-way polylines, only the joins that keep both pieces' direction are tried.
 */
using System;

namespace mp.wiz
{
	public class mpw_merge : mpw_function
	{
		const string COMCHAR = "-m";
		const string COMSTRING = "-merge_elements";
		const string COMNAME = "merge polyline elements";

		private bool use_old_onewayness;

		public mpw_merge(bool add) : base(add) {}
		public mpw_merge() : base() {}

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
			
			mpw_merge f = new mpw_merge();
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

		/// <summary>
		/// Greedy pass: here is the contour being extended, and it stays put after a join so the
		/// grown contour can absorb more pieces. It advances only when no later contour touches it,
		/// and each case below leaves here ending where contour i starts before Join. Example:
		/// (0,0)-(1,1), (2,2)-(3,3), (1,1)-(2,2) absorbs the third contour, then the second, into
		/// one. Every contour needs at least one vertex, since its last index is num_vertices-1.
		/// </summary>
		void merge_polyline_elements(Polynode p, bool oneway)
		{
			int here = 0;
			if (p.num_contours <= 1) return;
			
			while (p.num_contours > 1 && here < p.num_contours-1) {
				bool merged = false;
				int i;
				for (i = here+1; i < p.num_contours; i++) {
					Vertex a,b,c,d;
					a.x = p.contour[here].vertex[0].x;
					a.y = p.contour[here].vertex[0].y;
					b.x = p.contour[here].vertex[p.contour[here].num_vertices-1].x;
					b.y = p.contour[here].vertex[p.contour[here].num_vertices-1].y;
					c.x = p.contour[i].vertex[0].x;
					c.y = p.contour[i].vertex[0].y;
					d.x = p.contour[i].vertex[p.contour[i].num_vertices-1].x;
					d.y = p.contour[i].vertex[p.contour[i].num_vertices-1].y;
					
					// AB + CD
					if (b.x == c.x && b.y == c.y) {
						merged = true;
						break;
					}
					// CD + AB
					if (d.x == a.x && d.y == a.y) {
						p.SwapContours(here,i);
						merged = true;
						break;
					}
					// BA + CD
					if (a.x == c.x && a.y == c.y && !oneway) {
						p.contour[here].Invert();
						merged = true;
						break;
					}
					// AB + DC
					if (b.x == d.x && b.y == d.y && !oneway) {
						p.contour[i].Invert();
						merged = true;
						break;
					}
				}
				if (merged) {
					p.contour[here].Join(p.contour[i]);
					p.contour[here].CalculateBounds();
					p.RemoveContour(i);
				}
				else {
					here++;
				}
			}
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg("merge polyline elements: merging polyline elements if possible... ");
			for (int i = 0; i < s.num_polylines; i++) {
				merge_polyline_elements(s.polylines[i], s.polylines[i].IsOneway(use_old_onewayness));
			}

			// Joining contours changes polyline geometry, so these derived results are marked as
			// no longer valid.
			rr.externalinfo_destroyed = rr.dontdropskey_destroyed = rr.routing_destroyed = true;

			mpw_msgs.msg("done\n");
			
			return 0;
		}
	}
}
