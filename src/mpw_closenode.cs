namespace mp.wiz
{
  using System;
  using System.IO;

  //----------------------------------------------------------------------------
  //  close nodes
  //  -mark_two-too_close_nodes   (-2)
  //----------------------------------------------------------------------------

  internal class mpw_closenode : mpw_function
  {
    // Commands

    private const string COMCHAR = "-2";
    /// <summary>
    /// Long form of the switch; the short form is matched too.
    /// </summary>
    private const string COMSTRING = "-mark_two-too_close_nodes";
    private const string COMNAME = "mark two too close nodes";

    // Match for extranames

    private string[] matcharray = null;

    // The type of markers to create

    private string poitype = null;

    // The radius to look

    private double limit = 0;

    // struct for node table

    private struct ntable
    {
      /// <summary>
      /// One entry per vertex with its owning object, so nodes of the same object are never paired.
      /// </summary>
      public double x;
      public double y;
      public MpwObject owner;
    };

    //--------------------------------------------------------------------------

    // constructor

    public mpw_closenode() : base() { }
    public mpw_closenode(Boolean add) : base(add) { }

    //--------------------------------------------------------------------------
    // Is it closenode command

    public override Boolean IsItsCommand(String s)
    {
      // short version
      if (s.Equals(COMCHAR)) { return true; }

      // long version
      if (s.Equals(COMSTRING)) { return true; }

      // else
      return false;
    }

    //--------------------------------------------------------------------------
    // Is it level dependant

    public override Boolean IsLevelDependant()
    {
      // Node comparison is not tied to a level.
      return false;
    }

    //--------------------------------------------------------------------------
    // Create function from argument
    // Throws: exception if args were invalid
    // decs = number of decimals in the file (0 -> unknown resolution)

    public override mpw_function Create(string sw, string arg, out int parsed, Byte decs)
    {
      // The limit is in metres and must be above zero.
      base.Create(sw, arg, out parsed, decs);

      // create new instance
      mpw_closenode func = new mpw_closenode();

      // must be numeric
      if ((arg == null) || (!ParseHelper.test_double(arg, out func.limit) || (func.limit <= 0)))
      {
        // error
        throw new Exception(COMNAME + ": requires a positive numeric argument");
      }

      // arg was used
      parsed = PARSE_ARG_CONSUMED | PARSE_OK;

      // return new function
      return func;
    }

    //--------------------------------------------------------------------------
    // parse for switches

    public override int Parse(String sw, String arg)
    {
      // length
      int parsed = PARSE_NOPE;

      // long version
      switch (sw)
      {
        // type
        case ("-p"):
        // Marker type; "0x0" is used when not given.
        case ("-poi_type"):
          // an argument needed
          if (arg == null) { throw new Exception(COMNAME + ": " + sw + ": requires a poi type argument"); }

          // save type
          this.poitype = arg;
          parsed = PARSE_ARG_CONSUMED | PARSE_OK;
          break;

        // extranames
        case ("-x"):
        // Comma-separated list; a pair is marked only when each listed extra is missing on both
        // owners or equal on both.
        case ("-extra_names"):
          // an argument needed
          if (arg == null) { throw new Exception(COMNAME + ": " + sw + ": requires extra name (or names separated by comma)"); }

          // split to array
          this.matcharray = arg.Split(new char[] { ',' });
          parsed = PARSE_ARG_CONSUMED | PARSE_OK;
          break;
      }

      // done
      return parsed;
    }

    //--------------------------------------------------------------------------
    // Exec

    public override int Exec(mpw_store s, run_result rr)
    {
      // number of included markers
      int pc = 0;

      // number of objects of this type
      int no;

      // bounds of the compared objects
      Bounds bounds = default(Bounds);

      // status
      mpw_msgs.msg(COMNAME + ": marking close nodes... ");

      // get max size for node table
      int maxno = s.num_pois;
      // Starts at maxno = POI count, then adds every vertex of polylines and polygons, giving an
      // upper bound for the node table.
      for (sbyte kind = MpwObject.POLYLINE_INT; kind <= MpwObject.POLYGON_INT; kind *= 2)
      {
        // get how many there are
        no = s.mpw_object_get_kind_number(kind);

        // for all ...
        for (int i = 0; i < no; i++)
        {
          // get object
          MpwObject o = s.mpw_object_get_object(kind, i);

          // count all nodes
          for (int j = 0; j < o.num_contours; j++)
          {
            // get contour
            VertexList c = o.contour[j];

            // add vertices
            maxno += c.num_vertices;
          }
        }
      }

      // any nodes to include?
      if (maxno > 0)
      {
        // init node table
        int vc = 0;
        // POIs are not copied, so vc may stay below maxno; only the first vc slots are used.
        ntable[] nt = new ntable[maxno];

        // get enough points
        for (sbyte kind = MpwObject.POLYLINE_INT; kind <= MpwObject.POLYGON_INT; kind *= 2)
        {
          // get how many there are
          no = s.mpw_object_get_kind_number(kind);

          // for all ...
          for (int i = 0; i < no; i++)
          {
            // get object
            MpwObject o = s.mpw_object_get_object(kind, i);

            // extend bounds
            bounds.Extend(o.bounds);

            // for all contours
            for (int j = 0; j < o.num_contours; j++)
            {
              // get contour
              VertexList c = o.contour[j];

              // add points
              for (int k = 0; k < c.num_vertices; k++)
              {
                // store x, y and owner
                nt[vc].owner = o;
                nt[vc].x = c.vertex[k].x;
                nt[vc].y = c.vertex[k].y;
                vc++;
              }
            }
          }
        }
        // there is a bounds for sure...
        Vertex leftup;
        // Corner vertices let the bounding box sides be measured in metres.
        leftup.x = bounds.min.x;
        leftup.y = bounds.max.y;

        Vertex rightdown;
        rightdown.x = bounds.max.x;
        rightdown.y = bounds.min.y;

        // in metres
        double dv = (mpw_math.spheric_distance(bounds.min, leftup));
        // The shorter of the bottom and top edges is used, so the horizontal degree window errs
        // wide where longitude degrees are shorter.
        double dh = (mpw_math.spheric_distance(bounds.min, rightdown));
        double dh1 = (mpw_math.spheric_distance(leftup, bounds.max));
        dh = Math.Min(dh, dh1);

        // as degrees, * 1.1
        dv = (1.1 * (limit / dv)) * (bounds.max.y - bounds.min.y);
        dh = (1.1 * (limit / dh)) * (bounds.max.x - bounds.min.x);

        // all points (column)
        for (int i = 0; i < vc - 1; i++)
        {
          // all points (row)
          for (int j = i + 1; j < vc; j++)
          {
            // not for points belonging to the same object
            if (nt[i].owner == nt[j].owner) { continue; }

            // find if the same 
            if ((nt[i].x == nt[j].x) && (nt[i].y == nt[j].y))
            {
              // skip
              continue;
            }

            // skip if points are not close enough
            if ((Math.Abs(nt[i].x - nt[j].x) > dh) || (Math.Abs(nt[i].y - nt[j].y) > dv))
            {
              // Cheap degree check before the spherical distance; the margin keeps true matches
              // from being cut here.
              continue;
            }

            // create vertices
            Vertex v1;
            v1.x = nt[i].x;
            v1.y = nt[i].y;

            Vertex v2;
            v2.x = nt[j].x;
            v2.y = nt[j].y;

            // calculate distance in meters
            double h = mpw_math.spheric_distance(v1, v2);

            // if required...
            if (h <= this.limit)
            {
              // include, but first check with matches
              Boolean found = true;
              // A pair where only one owner has a listed extra fails the match.
              if (this.matcharray != null)
              {
                // iterate
                for (int k = 0; k < this.matcharray.Length; k++)
                {
                  // compare
                  string s1 = nt[i].owner.GetExtra(this.matcharray[k]);
                  string s2 = nt[j].owner.GetExtra(this.matcharray[k]);

                  // any of them exists?
                  if ((s1 != null) || (s2 != null))
                  {
                    // if they are null but others not
                    if ((s1 == null) || (s2 == null)) { found = false; }

                    // if they are not the same
                    else if (!s1.Equals(s2)) { found = false; }
                  }
                }
              }

              // found if needed
              if (found)
              {
                // add new
                string t = (this.poitype != null) ? (this.poitype) : ("0x0");

                // add point
                s.mpw_store_add(new Point(nt[i].x, nt[i].y, t, nt[i].owner.level));
                // One marker per close pair, placed on the first node; a node close to several
                // others gets several markers.
                pc++;
              }
            }
          }
        }
      }
      // status
      mpw_msgs.msg("done, # of included markers: " + pc.ToString());

      // done
      return (0);
    }

    //--------------------------------------------------------------------------
  }
  //----------------------------------------------------------------------------
}
