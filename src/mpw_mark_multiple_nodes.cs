/*
 * Marks coordinates that occur more than once within one polyline contour by adding a point of the
 * given type there. Each contour is put into a new VertexList and sorted, then scanned for
 * neighbouring equal vertices. Markers go into the store's pois list at the first polyline's
 * level, and the number added is returned.
 */
using System;
using System.IO;

namespace mp.wiz
{
	class mpw_mark_multiple_nodes : mpw_function
	{
		const string COMCHAR = "-n";
		const string COMSTRING = "-multi_node_mark";
		const string COMNAME = "multi-node mark";
		string poitype;

		public mpw_mark_multiple_nodes(bool add) : base (add)
		{
		}

		public mpw_mark_multiple_nodes() : base()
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
			if (arg == null) throw new System.Exception ("multi-node mark: requires a parameter with a Point Type, eg. 0x400");
			mpw_mark_multiple_nodes a = new mpw_mark_multiple_nodes();
			a.poitype = arg;
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			return a;
		}

		public override int Parse(string sw, string arg)
		{
			// This command has no extra switches; every switch is reported as not its own.
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			int i,k,j;
			double xt,yt;
			sbyte l = 0;
			int num2added = 0;
			mpw_msgs.msg("multi-node mark: marking multiple polyline nodes... ");
			if (s.num_polylines > 0)
				l = s.polylines [0].level;
			for (i = 0; i < s.num_polylines; i++) {
				for (k = 0; k < s.polylines [i].num_contours; k++) {
					// The linear scan below depends on sort placing equal coordinates next to each
					// other.
					VertexList v = new VertexList(s.polylines [i].contour [k], true);
					v.sort ();
					// xt,yt hold the last marked coordinate, so a node present three times (A,A,A)
					// gives two equal pairs but one marker. They reset per contour, so a place can
					// be marked once in each contour.
					xt = yt = -200;
					for (j = 0; j < v.num_vertices - 1; j++) {
						if (v.vertex [j].x == v.vertex [j + 1].x &&
						    v.vertex [j].y == v.vertex [j + 1].y &&
						    !(v.vertex [j].x == xt &&
						      v.vertex [j].y == yt)) {
							xt = v.vertex [j].x;
							yt = v.vertex [j].y;
							s.pois.Add (new Point (xt, yt, poitype, l));
							num2added++;
						}
					}
					v=null;
				}
			}
			mpw_msgs.msg("done, # of included markers: "+num2added.ToString()+"\n");
			return num2added;
		}
	}
}
