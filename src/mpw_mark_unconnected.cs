/*
 * Adds a point of the given type at each polyline contour end whose coordinate is shared by no
 * other vertex of any polyline. Every vertex is collected with a flag marking contour ends, sorted
 * by x, then y, then that flag, and scanned one coordinate group at a time. Markers go into the
 * store's pois at the first polyline's level, and the number added is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
	class mpw_mark_unconnected : mpw_function
	{
		const string COMCHAR = "-u";
		const string COMSTRING = "-unconnected_endpoint_mark";
		const string COMNAME = "unconnected endpoint mark";
		string poitype;

		public mpw_mark_unconnected(bool add) : base (add)
		{
		}

		public mpw_mark_unconnected() : base()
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
			return false;
		}

		public override mpw_function Create(string sw,  string arg,  out int parsed, byte decs) 
		{
			base.Create(sw, arg, out parsed, decs);
			if (arg == null) throw new System.Exception ("unconnected endpoint mark: requires a parameter with a Point Type, eg. 0x400");
			mpw_mark_unconnected a = new mpw_mark_unconnected();
			a.poitype = arg;
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			return a;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		struct unconnected_endpoint
		{
			public double x, y;
			public bool endpoint;
		} ;

		/// <summary>
		/// Orders by x, then y, then ends before inner vertices, so a group of equal coordinates
		/// starts with an end if it holds one.
		/// </summary>
		int Comparison(unconnected_endpoint p1, unconnected_endpoint p2)
		{
			if (p1.x < p2.x)
				return -1;
			if (p1.x > p2.x)
				return 1;
			if (p1.y < p2.y)
				return -1;
			if (p1.y > p2.y)
				return 1;
			if (p1.endpoint != p2.endpoint)
			{
				if (p1.endpoint && !p2.endpoint)
					return -1;
				return 1;
			}
			return 0;
		}
		public override int Exec(mpw_store s, run_result rr)
		{
			sbyte l = 0;
			List<unconnected_endpoint> eis = new List<unconnected_endpoint>();
			int i,k,j;
			int num=0;
			int num2added=0;
			mpw_msgs.msg("unconnected endpoint mark: marking unconnected endpoints... ");
			if (s.num_polylines > 0)
				l = s.polylines [0].level;

			for (i = 0; i < s.num_polylines; i++) {
				for (k = 0; k < s.polylines [i].num_contours; k++) {
					for (j = 0; j < s.polylines [i].contour [k].num_vertices; j++) {
						int endpoint;
						// The first and last vertex count as ends; the only vertex of a one-vertex
						// contour counts as well.
						if (j == 0 || j + 1 == s.polylines [i].contour [k].num_vertices)
							endpoint = 1;
						else
							endpoint = 0;
						unconnected_endpoint a;
						 a.endpoint=(endpoint == 1);
						 a.x=s.polylines[i].contour[k].vertex[j].x;
						 a.y=s.polylines[i].contour[k].vertex[j].y;
						eis.Add (a);
						num++;
					}
				}
			}

			eis.Sort (Comparison);
			
			double x, y;
			i = 0;

			while (i < num) {
				x = eis[i].x;
				y = eis[i].y;
				// Marked only when the group holds just this entry and it is an end. For example,
				// a line end lying on another line's vertex forms a group of two and is left
				// unmarked, as is a contour that closes on its own start.
				if (eis[i].endpoint && (i == num - 1 ||
				    !(x == eis [i + 1].x && y == eis [i + 1].y))) {
					s.pois.Add (new Point (x, y, poitype, l));
					num2added++;
				}
				// Skips the rest of the group, so the next pass starts at a new coordinate.
				for (; i < num && (eis[i].x == x && eis[i].y == y); i++);
			}
			mpw_msgs.msg("done, # of included markers: "+num2added.ToString()+"\n");
			return num2added;
		}
	}
}
