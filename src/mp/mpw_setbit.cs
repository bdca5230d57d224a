/*
 * Sets, clears or toggles one bit of a numeric extra on every object. Create parses 'Extra,N=B'
 * with N from 0 to 63 and B 0 or 1, and Parse takes the -mode, -initvalue and -die_on_error
 * options. Exec reads each value as a ulong, changes bit N and writes the decimal result back.
 * Objects lacking the extra start from initvalue, and values that do not parse are skipped or,
 * with -die_on_error yes, abort the run.
 */
using System;
using System.IO;

namespace mp
{
  namespace wiz
  {
    public class mpw_setbit : mpw_function
    {
      private byte bitno;
      private byte bit = 0;
      private string extra = null;
      /// <summary>
      /// Defaults: mode set, no abort on unparsable values, and initial value 0 for objects that
      /// lack the extra.
      /// </summary>
      Mode mode = Mode.set;
      bool dieonerror = false;
      ulong initvalue = 0;
      private enum Mode { set, and, or, xor };
      const string COMSTRING = "-setbit";
      const string COMNAME = "set bit";
      
      /// <summary>
      /// Constructor with possibility to set add status
      /// </summary>
      /// <param name="add">Add (1) or delete (0) mpw_function</param>
      public mpw_setbit(bool add) : base(add)
      {
      }
      
      /// <summary>
      /// Constructor for "very final" class
      /// </summary>
      public mpw_setbit()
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
        base.Create (sw, arg, out parsed, decs);
        mpw_setbit msa = new mpw_setbit();
        string[] split = null;
        string[] rbit = null;

        if (arg != null) {
          split = arg.Split(new Char[] { ',' });
        }
        if ((split == null) || (split.Length != 2)) {
          throw new Exception("set bit: bad argument: "+ (arg == null ? "" : arg));
        }
        msa.extra = split[0];
        
        // Example: "Flags,3=1" gives extra Flags, bit 3 and value 1. The number is checked before
        // the '=' count, so "Flags,3" passes the number check and fails on the right-hand check.
        rbit = split[1].Split(new Char[] { '=' });
        long number;                    // check the bit number
        if (!ParseHelper.test_long(rbit[0], out number))
        {
          throw new Exception("set bit: there must be a number on the left side of the = sign");
        }
        if (number < 0 || number > 63)
        {
          throw new Exception("set bit: there must be a number between 0 and 63 (inclusive) on the left side of the = sign");
        }
        if (rbit.Length != 2 || rbit[1].Length != 1 || (rbit[1][0] != '0' && rbit[1][0] != '1'))
        {
          throw new Exception("set bit: there must be 0 or 1 on the right side of the = sign");
        }
        msa.bitno = (byte)number;
        msa.bit = rbit[1][0] == '0' ? (byte)0 : (byte)1;
        parsed = PARSE_ARG_CONSUMED | PARSE_OK;
        return msa;
      }
      
      public override int Parse(string sw, string arg)
      {
        int parsed = PARSE_NOPE;
        switch(sw) {
          case "-die_on_error":
            // Only the exact words "yes" and "no" are accepted; anything else, including a missing
            // argument, throws.
            if (arg == null || (!arg.Equals("yes") && !arg.Equals("no"))) {
              throw new Exception("set bit: argument of die_on_error must be either \"yes\" or \"no\"");
            } else {
              dieonerror = arg.Equals("yes") ? true : false;
              parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            } 
            break;
          case "-initvalue":
            ulong z;
            if (arg == null || !ParseHelper.test_ulong(arg, out z)) {
              throw new Exception("set bit: initvalue must have a 'ulong' value");
            } else {
              initvalue = z;
              parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            }
            break;
          case "-mode":
            if (arg == null) {
              throw new Exception("set bit: mode must have an argument");
            }
            switch(arg) {
              case "set": mode = Mode.set; break;
              case "and": mode = Mode.and; break;
              case "or" : mode = Mode.or; break;
              case "xor": mode = Mode.xor; break;
              default   : 
                throw new Exception("set bit: mode must have one of these arguments: set, and, or, xor");
            }
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            break;
          default:
            break;
        }
        return parsed;
      }
      
      public override void Free()
      {

      }
      
      public override int Exec(mpw_store s, run_result rr)
      {
        mpw_msgs.msg("set bit: setting bit... ");
        foreach(sbyte kind in MpwObject.REAL_KINDS)
        {
          int nc = s.mpw_object_get_kind_number(kind);
          for (int i = 0; i < nc; i++)
          {
            MpwObject o = s.mpw_object_get_object(kind, i);
            // A missing extra is seeded from initvalue, so it is written back even when the mode
            // leaves the bits unchanged.
            string z = o.GetExtra(extra);
            if (z == null) {
              z = initvalue.ToString();
            }
            ulong ev;
            // Values test_ulong rejects leave the object unchanged, unless dieonerror turns the
            // failure into an exception.
            if (!ParseHelper.test_ulong(z, out ev)) {
              if (dieonerror) {
                throw new Exception("set bit: Exec: an object has invalid initial value: "+extra+"="+z);
              }
              continue;
            }
            ulong mask;
            // In set mode bit N is forced to B. Mode or acts only for B=1, and only for B=0, and
            // xor only for B=1; each leaves the value unchanged otherwise. Example with ev 5
            // (binary 101): set bit 1 to 1 gives 7, set bit 0 to 0 gives 4, and xor on bit 2 with
            // 1 gives 1.
            switch(mode) {
              case Mode.set:
                // The cast to ulong before shifting matters: an int 1 would have its shift count
                // taken modulo 32, so bit 40 would land on bit 8.
                mask = ((ulong)1) << bitno;
                if (bit == 0) {
                  // XOR with all ones inverts the mask, leaving every bit set except bit N, so the
                  // AND clears just that bit.
                  mask ^= ulong.MaxValue;
                  ev = ev & mask;
                } else {
                  ev = ev | mask;
                }
                break;
              case Mode.or:
                if (bit == 1) {
                  mask = ((ulong)1) << bitno;
                  ev = ev | mask;
                }
                break;
              case Mode.and:
                if (bit == 0) {
                  mask = ((ulong)1) << bitno;
                  mask ^= ulong.MaxValue;
                  ev = ev & mask;
                }
                break;
              case Mode.xor:
                if (bit == 1) {
                  mask = ((ulong)1) << bitno;
                  ev = ev ^ mask;
                }
                break;
              default:
                break;
            }
            o.SetExtra(extra, ev.ToString());
          }
        }
        mpw_msgs.msg("set bit done\n");
        return 0;
      }
    }
  }
}
