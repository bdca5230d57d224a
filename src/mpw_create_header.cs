namespace mp.wiz
{
  using System;
  using System.IO;

  //----------------------------------------------------------------------------
  //  create header
  //  -create_header   
  //----------------------------------------------------------------------------

  internal class mpw_create_header : mpw_function
  {
    // Commands

    private const string COMSTRING = "-create_header";
    /// <summary>
    /// The header switch takes no argument.
    /// </summary>
    private const string COMNAME = "create header";

    //--------------------------------------------------------------------------
    // Is it createheader command

    public override Boolean IsItsCommand(String s)
    {
      // Only the long form is recognised.
      return (COMSTRING.Equals(s));
    }

    //--------------------------------------------------------------------------
    // Is it createheader command for onload

    public override Boolean IsItsOnloadCommand(String s)
    {
      // Never runs during loading.
      return (false);
    }

    //--------------------------------------------------------------------------
    // Is it level dependant

    public override Boolean IsLevelDependant()
    {
      // The header is not per level.
      return false;
    }

    // constructor

    public mpw_create_header() : base() { }
    /// <summary>
    /// Forwards the add flag to the base constructor.
    /// </summary>
    public mpw_create_header(Boolean add) : base(add) { }

    //--------------------------------------------------------------------------
    // Create function from argument
    // Throws: exception if args were invalid
    // decs = number of decimals (0 -> unknown resolution)

    public override mpw_function Create(string sw, string arg, out int parsed, Byte decs)
    {
      // Value 1 means only the switch was consumed; any following argument is left for others.
      base.Create(sw, arg, out parsed, decs);

      // create new instance
      mpw_create_header func = new mpw_create_header();

      // only the switch was used
      parsed = PARSE_OK;

      // return new function
      return func;
    }

    //--------------------------------------------------------------------------
    // Exec

    public override int Exec(mpw_store s, run_result rr)
    {
      // status
      mpw_msgs.msg(COMNAME + ": creating header... ");

      // create if no header
      if (s.header == null)
      {
        // An existing header is kept unchanged, so running the step twice has no further effect.
        s.header = new MpwObject();
        // Kind 32 marks the object as the header.
        s.header.kind = MpwObject.HEADER_INT;
      }
      // Reports done whether or not a header was created.
      mpw_msgs.msg(COMNAME + " done\n");

      // done
      return (0);
    }

    //--------------------------------------------------------------------------
  }
  //----------------------------------------------------------------------------
}
