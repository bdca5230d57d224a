/*
 * Calls Invert on every contour of every polyline and polygon in the store. The command takes no
 * argument, so Create reports PARSE_OK without consuming one.
 */
using System;

namespace mp
{
	namespace wiz
	{
		class mpw_reverse_polynodes : mpw_function
		{
			const string COMSTRING = "-reverse_polynodes";
			const string COMNAME = "reverse polynodes";

      public override bool IsItsCommand(string s)
      {
        return COMSTRING.Equals(s);
      }

      public override bool IsItsOnloadCommand(string s)
      {
        return false;
      }

      public override bool IsLevelDependant()
      {
        return false;
      }
			
      /// <summary>
      /// COnstructor with possibility to set add status
      /// </summary>
      /// <param name="add">Add (1) or delete (0) mpw_function</param>
			public mpw_reverse_polynodes(bool add) : base(add)
			{
			}

      /// <summary>
      /// Constructor for "very final" class
      /// </summary>
			public mpw_reverse_polynodes()
			{
			}

      public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
      {
        base.Create(sw, arg, out parsed, decs);
        mpw_reverse_polynodes mrp = new mpw_reverse_polynodes();
        parsed = PARSE_OK;
        return mrp;
      }
		
			/// <summary>
			/// Visits contours 0 to num_contours-1 through the Polynode indexer; a node with no
			/// contours is left as it is.
			/// </summary>
			private void reverse(Polynode pn)
			{
				for (int c = 0; c < pn.num_contours; c++) {
					pn[c].Invert();
				}
			}
			
      public override int Exec(mpw_store s, run_result rr)
      {
        mpw_msgs.msg("reverse polynodes: reversing polynodes... ");
        // Polylines are processed before polygons, and each pass reads its object count once,
        // before its loop.
        sbyte kind = MpwObject.POLYLINE_INT;
        int cnt = s.mpw_object_get_kind_number(kind);
        for (int i = 0; i < cnt; i++) {
          // Objects of polyline and polygon kind must be Polynode instances; otherwise this cast
          // throws InvalidCastException and stops the run.
          Polynode pn = (Polynode)s.mpw_object_get_object(kind, i);
          reverse (pn);
        }
        kind = MpwObject.POLYGON_INT;
        cnt = s.mpw_object_get_kind_number(kind);
        for (int i = 0; i < cnt; i++) {
          Polynode pn = (Polynode)s.mpw_object_get_object(kind, i);
          reverse (pn);
        }
        mpw_msgs.msg("reverse polynodes done\n");
        return 0;
      }
		}
	}
}
