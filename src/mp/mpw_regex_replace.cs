/*
 * Writes a regular-expression rewrite of one extra into another. Create takes 'Source=Target',
 * Parse collects the -regex pattern and the -replacement string, and Exec applies Regex.Replace to
 * the source extra of each object and stores the result under the target name. Objects without the
 * source extra are left untouched, and the target may equal the source to rewrite in place.
 */
using System;
using System.Text.RegularExpressions;

namespace mp
{
  namespace wiz
  {
    public class mpw_regex_replace : mpw_function
    {
      const string COMSTRING = "-regex_replace";
      const string COMNAME = "regex replace";
      
      string extraname_source;
      string extraname_target;
      
      string needle_regex = null;
      string replacement = null;
      
      /// <summary>
      /// COnstructor with possibility to set add status
      /// </summary>
      /// <param name="add">Add (1) or delete (0) mpw_function</param>
      public mpw_regex_replace(bool add) : base(add)
      {
      }
      
      /// <summary>
      /// Constructor for "very final" class
      /// </summary>
      public mpw_regex_replace()
      {
      }
      
      public override bool IsItsCommand(string s)
      {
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
        String[] extranames = null;
        if (arg != null) {
          extranames = arg.Split(new Char[] { '=' });
        }
        // Exactly one '=' with non-empty names on both sides is accepted; "A=B=C" splits into
        // three parts and is rejected.
        if ((arg == null) || (extranames == null) || (extranames.Length != 2) || (extranames[0].Length == 0) || (extranames[1].Length == 0)) {
          throw new Exception("regex replace: requires source and target extra name in form 'SourceExtraName=TargetExtraName'");
        }

        mpw_regex_replace mrr = new mpw_regex_replace();
        mrr.extraname_source = extranames[0];
        mrr.extraname_target = extranames[1];
        parsed = PARSE_ARG_CONSUMED | PARSE_OK;
        return mrr;
      }
      
      public override int Parse(string sw, string arg)
      {
        int parsed = PARSE_NOPE;
        switch(sw) {
          case "-regex":
            if (arg == null) {
              throw new Exception("regex replace: -regex : requires a regular expression argument");
            } else {
              needle_regex = arg;
              parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            }
            break;
          case "-replacement":
            if (arg == null) {
              throw new Exception("regex replace: -replacement : requires a replacement string (possibly with backreferences)");
            } else {
              replacement = arg;
              parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            }
            break;
          default:
            // Any other switch that reaches this instance before both -regex and -replacement are
            // set raises an error; once both are set, other switches fall through as PARSE_NOPE.
            if ((needle_regex == null) || (replacement == null)) {
              throw new Exception("regex replace: requires these additional options : -regex, -replacement"); 
            }
            break;
        }
        return parsed;
      }
      
      public override int Exec(mpw_store s, run_result rr)
      {
        mpw_msgs.msg("regex replace: replacing regex... ");
        // Steps the kind code by doubling, starting at POI_INT and stopping once it passes
        // POLYGON_INT.
        for (sbyte kind = MpwObject.POI_INT; kind <= MpwObject.POLYGON_INT; kind *= 2)
        {
          for (int i = 0; i < s.mpw_object_get_kind_number(kind); i++)
          {
            MpwObject m = s.mpw_object_get_object(kind, i);
            string extra_value = m.GetExtra(this.extraname_source);
            if (extra_value != null)
            {
              // Every match is replaced, and the replacement may use groups such as $1. With
              // pattern "(\d+)" and replacement "#$1", the value "A12" becomes "A#12".
              string replaced_value = Regex.Replace(extra_value, this.needle_regex, this.replacement);
              m.SetExtra(this.extraname_target, replaced_value);
            }
          }
        }
        mpw_msgs.msg("done\n");
        return 0;
      }
    }
  }
}
