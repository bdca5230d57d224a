using System;

namespace mp
{
  namespace wiz
  {
    /// <summary>
    /// Rounds the coordinates of every point, polyline and polygon to the program's decimals.
    /// </summary>
    class mpw_round : mpw_function
    {
      const string COMCHAR = "";
      const string COMSTRING = "-round_coos";
      const string COMNAME = "round coordinates";

      /// <summary>
      /// COnstructor with possibility to set add status
      /// </summary>
      /// <param name="add">Add (1) or delete (0) mpw_function</param>
      public mpw_round(bool add) : base(add)
      {
      }

      /// <summary>
      /// Constructor for "very final" class
      /// </summary>
      public mpw_round()
      {
      }

      public override bool IsItsCommand(string s)
      {
        if (s.Equals(COMCHAR))
          return true;
        if (s.Equals(COMSTRING))
          return true;
        return false;
      }

      public override bool IsLevelDependant()
      {
        return false;
      }

      public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
      {
        base.Create(sw, arg, out parsed, decs);
        mpw_round mr = new mpw_round();
        // Only the switch itself is consumed; no argument is read.
        parsed = PARSE_OK;
        return mr;
      }

      public override int Parse(string sw, string arg)
      {
        return PARSE_NOPE;
      }

      public override int Exec(mpw_store s, run_result rr)
      {
        mpw_msgs.msg(COMNAME + ": rounding coordinates...");
        for (int i = 0; i < s.num_pois; i++)
          s.pois[i].SetPosition(mpw_math.MROUND(s.pois[i].position.x, decimals), mpw_math.MROUND(s.pois[i].position.y, decimals));
        for (int i = 0; i < s.num_polylines; i++)
          s.polylines[i].RoundNodes(decimals);
        for (int i = 0; i < s.num_polygons; i++)
          s.polygons[i].RoundNodes(decimals);
        mpw_msgs.msg(" done\n");
        return 0;
      }
    }
  }
}
