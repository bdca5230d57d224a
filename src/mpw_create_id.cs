namespace mp.wiz
{
  using System;
  using System.IO;

  //----------------------------------------------------------------------------
  //  create id
  //  -create_id   
  //----------------------------------------------------------------------------

  internal class mpw_create_id : mpw_function
  {
    // Commands

    private const string COMSTRING = "-create_id";
    /// <summary>
    /// Numbering needs a target extra name.
    /// </summary>
    private const string COMNAME = "create id";

    // extra name to use for generated count

    private string extraname;


    //--------------------------------------------------------------------------
    // constructor
    public mpw_create_id() : base() { }
    /// <summary>
    /// Forwards the add flag to the base constructor.
    /// </summary>
    public mpw_create_id(Boolean add) : base(add) { }

    //--------------------------------------------------------------------------
    // Is it createid command

    public override Boolean IsItsCommand(String s)
    {
      // long version
      if (s.Equals(COMSTRING)) { return true; }

      // else
      return false;
    }

    //--------------------------------------------------------------------------
    // Is it level dependant

    public override Boolean IsLevelDependant()
    {
      // Numbering covers all levels at once.
      return false;
    }

    //--------------------------------------------------------------------------
    // Create function from argument
    // Throws: exception if args were invalid
    // decs = number of decimals in the file (0 -> unknown resolution)

    public override mpw_function Create(string sw, string arg, out int parsed, Byte decs)
    {
      // An empty or missing name is rejected below.
      base.Create(sw, arg, out parsed, decs);

      // create new instance
      mpw_create_id func = new mpw_create_id();

      // arg must exist
      if ((arg == null) || (arg.Length == 0))
      {
        // error
        throw new Exception(COMNAME + ": requires an extra name argument");
      }

      // save extraname
      func.extraname = arg;

      // arg was used
      parsed = PARSE_ARG_CONSUMED | PARSE_OK;

      // return new function
      return func;
    }

    //--------------------------------------------------------------------------
    // Exec

    public override int Exec(mpw_store s, run_result rr)
    {
      // status
      mpw_msgs.msg("create id: creating identifiers...");

      // get only real ones
      int count = 0;
      // Counting runs across all real kinds in the order of REAL_KINDS, so identifiers are unique
      // over the file, start at 0, and overwrite any existing value of that extra.
      foreach (sbyte kind in MpwObject.REAL_KINDS)
      {
        // get how many there are
        int no = s.mpw_object_get_kind_number(kind);

        // nothing
        if (no == 0) { continue; }

        // for all ...
        for (int i = 0; i < no; i++)
        {
          // get the object, add the extra
          s.mpw_object_get_object(kind, i).SetExtra(this.extraname, count.ToString());

          // increment
          count++;
        }
      }

      // done
      return (0);
    }

    //--------------------------------------------------------------------------
  }
  //----------------------------------------------------------------------------
}
