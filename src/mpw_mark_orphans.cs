/*
 * Adds a point of the given type at each coordinate that appears exactly once in the list
 * elementindex.build_elementindex returns for the store's polylines. Markers go into the store's
 * pois at the first polyline's level, and the number added is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
	class mpw_mark_orphans : mpw_function
	{
		const string COMCHAR = "-o";
		const string COMSTRING = "-orphan_mark";
		const string COMNAME = "orphan mark";
		string poitype;

		public mpw_mark_orphans(bool add) : base (add)
		{
		}

		public mpw_mark_orphans() : base()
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
			if (arg == null) throw new System.Exception ("orphan mark: requires a parameter with a Point Type, eg. 0x400");
			mpw_mark_orphans a = new mpw_mark_orphans();
			a.poitype = arg;
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			return a;
		}

		public override int Parse(string sw, string arg)
		{
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			sbyte l = 0;
			int i=0;
			int num=0;
			int num2added=0;
			mpw_msgs.msg("orphan mark: marking orphan endpoints... ");
			if (s.num_polylines > 0)
				l = s.polylines [0].level;

			double x, y;

			// The scan treats runs of equal x,y as one group, so it depends on equal coordinates
			// being adjacent in this list.
			List<elementindex> eis = elementindex.build_elementindex (s.polylines);
			num = eis.Count;
			while (i < num) {
				// An entry stands alone when it is the last or differs from its successor; whole
				// runs are skipped, so its predecessor never matches it. For example, coordinates
				// A,A,B give one marker, at B.
				if (i == num - 1 || eis [i].x != eis [i + 1].x || eis [i].y != eis [i + 1].y) {
					s.pois.Add (new Point (eis [i].x, eis [i].y, poitype, l));
					i++;
					num2added++;
					continue;
				} else {
					// step to the first inequal element
					for (x = eis [i].x, y = eis [i].y;
						i < num && eis [i].x == x && eis [i].y == y;
						i++);
					continue;
				}
			}
			mpw_msgs.msg("done, # of included markers: "+num2added.ToString()+"\n");
			return num2added;
		}
	}
}
