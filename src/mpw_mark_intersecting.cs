/*
 * Adds a point of the configured type wherever polyline segments cross, reading the store's
 * polylines and adding markers to the same store. By default each segment is paired with every
 * later segment of the same line or of any later line. A bounding-box test comes first, then
 * mpw_linec.cutpoint finds the crossings. The -l switch instead pairs only segments within one
 * contour. All markers take the first polyline's level, and Exec returns the count it also prints.
 */
using System;
using System.Linq;
using System.IO;

namespace mp.wiz
{
	class mpw_mark_intersecting : mpw_function
	{
		const string COMCHAR = "-I";
		const string COMSTRING = "-mark_intersecting_lines";
		const string COMNAME = "mark intersecting lines";
		/// <summary>
		/// Point type from the command argument, given unchanged to every marker.
		/// </summary>
		string poitype;
		/// <summary>
		/// Set by -l or -self_intersecting_check; makes Exec check each contour only against
		/// itself.
		/// </summary>
		bool self;

		public mpw_mark_intersecting(bool add) : base (add)
		{
		}

		public mpw_mark_intersecting() : base()
		{
		}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals (COMCHAR) || s.Equals (COMSTRING))
				return true;
			return false;
		}

		public override bool IsLevelDependant()
		{
			return true;
		}

		public override mpw_function Create(string sw,  string arg,  out int parsed, byte decs) 
		{
			base.Create(sw, arg, out parsed, decs);
			if (arg == null) throw new System.Exception ("mark intersecting lines: requires a parameter with a Point Type, eg. 0x400");
			mpw_mark_intersecting a = new mpw_mark_intersecting();
			a.poitype = arg;
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			return a;
		}

		public override int Parse(string sw, string arg)
		{
			int retval = 0;
			// Only the self-check switch is recognized, returning 1; anything else returns 0.
			if (sw == "-l" || sw == "-self_intersecting_check") { self=true; retval = 1; }
			return retval;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			sbyte l = 0;
			string t = poitype;
			int num;
			double xi1, yi1, xi2, yi2;
			double xj1, yj1, xj2, yj2;
			int num2added=0;
			int z;
			// cutpoint writes its crossing points into this array and returns how many it filled.
			Vertex[] cp = new Vertex[4];
			mpw_msgs.msg("mark intersecting lines: marking intersecting sections... ");
			// The first polyline's level is used for every marker, whatever level the crossing
			// lines have; with no polylines it stays 0.
			if (s.num_polylines > 0)
				l = s.polylines[0].level;
			if (self == false) {
				for (int i = 0; i < s.num_polylines; i++) {
					for (int k = 0; k < s.polylines[i].num_contours; k++) {
						// m starts at 1, so each step is the segment from vertex m-1 to m; a
						// contour with fewer than two vertices yields no segments.
						for (int m = 1 ; m < s.polylines[i].contour[k].num_vertices; m++) {
							// j starts at i, so a pair of different lines is visited only with the
							// lower index first.
							for (int j = i; j < s.num_polylines; j++) {
								for (int n = 0; n < s.polylines[j].num_contours; n++) {
									for (int o = 1; o < s.polylines[j].contour[n].num_vertices; o++) {
										// Within one line only the later segments are taken, so each
										// pair is tested once and a segment never with itself.
										if (i != j || n > k || (n == k && o > m)) {
											{
												xi1 = s.polylines[i].contour[k].vertex[m - 1].x;
												yi1 = s.polylines[i].contour[k].vertex[m - 1].y;
												xi2 = s.polylines[i].contour[k].vertex[m].x;
												yi2 = s.polylines[i].contour[k].vertex[m].y;
												xj1 = s.polylines[j].contour[n].vertex[o - 1].x;
												yj1 = s.polylines[j].contour[n].vertex[o - 1].y;
												xj2 = s.polylines[j].contour[n].vertex[o].x;
												yj2 = s.polylines[j].contour[n].vertex[o].y;

												// Both segments' bounding boxes must overlap in x
												// and in y before cutpoint is called. For example, a
												// segment spanning x 0..1 and one spanning x 2..3
												// fail the first test and are skipped.
												if (!(Math.Min (xj1, xj2) > Math.Max (xi1, xi2)) &&
												   !(Math.Max (xj1, xj2) < Math.Min (xi1, xi2)) &&
												   !(Math.Min (yj1, yj2) > Math.Max (yi1, yi2)) &&
												   !(Math.Max (yj1, yj2) < Math.Min (yi1, yi2))) {
													byte row = 0;
													num = mpw_linec.cutpoint (s.polylines [i].contour [k].vertex [m - 1], s.polylines [i].contour [k].vertex [m],
													                   s.polylines [j].contour [n].vertex [o - 1], s.polylines [j].contour [n].vertex [o],
													                   cp, decimals, ref row);
													if (num > 0) {
														for (z = 0; z < num; z++) {
															// A crossing is kept only when it is neither end of
															// segment i, so points at shared nodes of touching
															// lines are not marked.
															if (s.polylines [i].contour [k].vertex [m - 1] != cp [z] &&
															   s.polylines [i].contour [k].vertex [m] != cp [z]) {
																num2added++;
																s.mpw_store_add (new Point (cp [z].x, cp [z].y, t, l));
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			} else {
				// vlast holds the last added crossing and is shared across all lines and contours,
				// so a crossing repeated at once by the next pair is added only once.
				Vertex vlast;
				vlast.x = vlast.y = -200;
				for (int i = 0; i < s.num_polylines; i++) {
					Polynode pl = s.polylines [i];
					for (int j = 0; j < pl.num_contours; j++) {
						VertexList vl = pl.contour [j];
						for (int k = 1; k < vl.num_vertices; k++) {
							// m starts at k+1, so segment k is paired with every later segment of
							// its contour, including its direct neighbour.
							for (int m = k + 1; m < vl.num_vertices; m++) {
								byte row = 0;
								num = mpw_linec.cutpoint (vl.vertex [k - 1], vl.vertex [k],
								                         vl.vertex [m - 1], vl.vertex [m],
								                         cp, decimals, ref row);
								// A single crossing exactly at vertex k between neighbouring
								// segments k and k+1 is just their shared node, so it is skipped.
								if (num == 1 && ((k == m - 1 && vl.vertex [k].Equals (cp [0]))
								    || (m == k - 1 && vl.vertex [m].Equals (cp [0])))) {
									continue;
								}
								for (z = 0; z < num; z++) {
									// The count rises for each crossing found, also when the vlast
									// check below suppresses the marker.
									num2added++;
									if (!vlast.Equals(cp[z])) {
										s.mpw_store_add (new Point (cp [z].x, cp [z].y, t, l));
										vlast = cp [z];
									}
								}
							}
						}
					}
				}
			}

			mpw_msgs.msg("done, # of included markers: "+num2added.ToString()+"\n");
			return num2added;
		}
	}
}
