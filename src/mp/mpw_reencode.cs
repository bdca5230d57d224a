/*
 * Reinterprets the text of one named extra on every object. Create parses 'extra,from,to'. Exec
 * turns each non-empty value into bytes with the from encoding and reads those bytes back with the
 * to encoding. Parse consumes no switches, and IsItsOnloadCommand always answers false.
 */
using System;
using System.Text;

namespace mp
{
  namespace wiz
  {
    class mpw_reencode : mpw_function
    {
      /// <summary>
      /// Name of the extra to rewrite; from and to are the encodings used to turn its value into
      /// bytes and back.
      /// </summary>
      string extra;
      Encoding from;
      Encoding to;
      const string COMSTRING = "-reencode";
      const string COMNAME = "reencode";
      
      /// <summary>
      /// COnstructor with possibility to set add status
      /// </summary>
      /// <param name="add">Add (1) or delete (0) mpw_function</param>
      public mpw_reencode(bool add) : base(add)
      {
      }
      
      /// <summary>
      /// Constructor for "very final" class
      /// </summary>
      public mpw_reencode()
      {
      }
      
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
      
      public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
      {
        base.Create(sw, arg, out parsed, decs);
        mpw_reencode mo = new mpw_reencode();
        string[] split = null;
        if (arg != null) {
          split = arg.Split(new Char[] { ',' });
        }
        if ((split == null) || (split.Length != 3)) {
          throw new Exception("reencode: argument must consist of three values separated by comma");
        }
        mo.extra = split[0];
        // Only the exact lowercase name "utf-8" gets a UTF8Encoding that emits no byte-order mark
        // and throws on invalid bytes. Other names, including "UTF-8", go through
        // Encoding.GetEncoding, which throws ArgumentException for names it does not know.
        if (split[1].Equals("utf-8")) {
          mo.from = new UTF8Encoding(false,true);
        } else {
          mo.from = Encoding.GetEncoding(split[1]);
        }
        if (split[2].Equals("utf-8")) {
          mo.to = new UTF8Encoding(false,true);
        } else {
          mo.to = Encoding.GetEncoding(split[2]);
        }
        parsed = PARSE_ARG_CONSUMED | PARSE_OK;
        return mo;
      }
      
      public override int Parse(string sw, string arg)
      {
        return PARSE_NOPE;
      }
      
      public override int Exec(mpw_store s, run_result rr)
      {
        mpw_msgs.msg("reencode: reencoding `" + extra + "` from `" + from.WebName + "` to `" + to.WebName + "` ... ");
        foreach (sbyte kind in MpwObject.REAL_KINDS) {
          int n = s.mpw_object_get_kind_number(kind);
          for (int i = 0; i < n; i++) {
            MpwObject obj = s.mpw_object_get_object(kind, i);
            string val = obj.GetExtra(this.extra);
            if ((val != null) && (val.Length > 0)) {
              // Null and empty values are skipped. Example: with from iso-8859-1 and to utf-8, the
              // value "Ã©" becomes bytes C3 A9, which decode as "é". With the strict utf-8 target,
              // bytes that are not valid UTF-8 make GetString throw.
              byte[] bytes = from.GetBytes(val);
              string newval = to.GetString(bytes);
              obj.SetExtra(this.extra, newval);
            }
          }
        }
        return 0;
      }
    }
  }
}
