/*
 * Builds an extra from a template on every point, polyline and polygon and on the header. Create
 * parses 'name=template' into a list of literal and parameter entries, and Exec renders that list
 * for each object and stores the result under the name. Parameter entries, written <Extra> or
 * <Extra=start,length>, are filled from the object's own extras, with '°' and '@' falling back to
 * positions for points and polygons. The -a switch makes an existing value get combined through
 * ConcatExtra with the append text instead of being overwritten. An empty template removes the
 * extra unless -a was given.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace mp
{
  namespace wiz
  {
    class mpw_replace : mpw_function
    {
      const byte S_LITERAL = 0;
      const byte S_PARAMETER = 1;
      const string COMCHAR = "-e";
      const string COMSTRING = "-set_extra";
      const string COMNAME = "set extra";
      
      /// <summary>
      /// One template piece: type is S_LITERAL or S_PARAMETER, and fstring holds the literal text
      /// or the extra name. start and length select a substring of the parameter value, with length
      /// 0 meaning the whole value.
      /// </summary>
      struct mpw_replace_entry {
        public byte type;
        public string fstring;
        public int start;
        public int length;
      }

      struct mpw_replace_array {
        public List<mpw_replace_entry> lines;
        public string paramname;
      }
      
      /// <summary>
      /// Parsed template filled on the prototype while Create runs and then copied into the new
      /// instance. The struct copy shares the List, but the next create_replace_array call
      /// allocates a fresh one, so earlier instances keep theirs.
      /// </summary>
      mpw_replace_array a;
      string append;
      /// <summary>
      /// Format string such as "F5", built from decimals in Exec and used for positions inserted
      /// through '°' and '@'.
      /// </summary>
      string sdecimals;
      
      /// <summary>
      /// COnstructor with possibility to set add status
      /// </summary>
      /// <param name="add">Add (1) or delete (0) mpw_function</param>
      public mpw_replace(bool add) : base(add)
      {
      }
      
      /// <summary>
      /// COnstructor for "very final" class
      /// </summary>
      public mpw_replace()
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
        bool verror = true;
        base.Create(sw, arg, out parsed, decs);
        create_replace_array(arg, out verror);
        if (verror) {
          throw new Exception("set extra: wrong replace string");
        }
        mpw_replace onerep = new mpw_replace();
        onerep.a = a;
        parsed = PARSE_ARG_CONSUMED | PARSE_OK;
        return onerep;
      }

      public override int Parse(string sw, string arg)
      {
        int parsed = PARSE_NOPE;
        if (sw == "-a" || sw == "-append") {
          if (arg == null) {
            throw new Exception("set extra: parameter is mandatory for -a modifier");
          }
          append = arg;
          parsed = PARSE_ARG_CONSUMED | PARSE_OK;
        }
        return parsed;
      }

      void add_to_replace_array(string s, byte typ, int start, int length)
      {
        // Empty pieces are dropped, so a template starting with '<' adds no empty literal and '<>'
        // contributes nothing.
        if (s != null && s.Length > 0) {
          mpw_replace_entry e;
          e.fstring = s;
          e.type = typ;
          e.start = start;
          e.length = length;
          a.lines.Add(e);
        }
      }
      
      void create_replace_array(string s, out bool verror)
      {
        StringBuilder fstring;
        int i;
        byte STATE;
        int j;
        string[] name_value;
        string sr;

        verror = false;

        if (s == null) {
          verror = true;
          return;
        }
        // Only the first '=' splits, so the template may itself contain '=', for example inside
        // <Code=0,2>.
        name_value = s.Split("=".ToCharArray(), 2); // split "name=value"
        if (name_value.Length != 2) {               // make sure that the final array has 2 entries
          verror = true;
          return;
        }
        s = name_value[0];
        sr = name_value[1];
        if (s.Length == 0) {                        // make sure the name is not empty
          verror = true;
          return;
        }
        a.lines = new List<mpw_replace_entry>();
        a.paramname = s;
        fstring = new StringBuilder();
        i = 0;
        j = 0;                                      // iterator
        STATE = S_LITERAL;
        // Scans one position past the end so the last collected text gets flushed. Example:
        // "Label=<Name> (<Code=0,2>)" yields parameter Name, literal " (", parameter Code from 0
        // with length 2, and literal ")".
        while (j <= sr.Length) {            // parse the string
          if (j != sr.Length && sr[j] != '<' && sr[j] != '>') {      // just a character
            fstring.Append(sr[j]);
            i++;
          } else {
            // Doubled brackets are escapes that add one literal bracket. They are checked before
            // the state logic, so they also work inside a parameter name.
            if (j + 1 < sr.Length && sr[j + 1] == '<' && sr[j] == '<') {
              fstring.Append('<');
              i++;
              j += 2;
              continue;
            }
            if (j + 1 < sr.Length && sr[j + 1] == '>' && sr[j] == '>') {
              fstring.Append('>');
              i++;
              j += 2;
              continue;
            }
            if (j == sr.Length) {
              add_to_replace_array(fstring.ToString(), STATE, 0, 0);
              break;
            }
            if (STATE == S_LITERAL) {
              if (sr[j] == '<') {
                add_to_replace_array(fstring.ToString(), S_LITERAL, 0, 0);
                fstring = new StringBuilder();
                STATE = S_PARAMETER;
              } else {
                verror = true;  // badly paired > found
                break;
              }
            } else if (STATE == S_PARAMETER) {
              if (sr[j] == '>') {
                long nfrom = 0;
                long nlen = 0;
                bool bad_range = true;
                string [] parstring = fstring.ToString().Split("=".ToCharArray(), 2);
                if (parstring != null && parstring.Length == 2) {
                  string[] ranges = parstring[1].Split(new Char[] { ',' });
                  // A range needs two comma-separated numbers with start >= 0 and length > 0, so
                  // "<Code=0,0>" and "<Code=-1,2>" are rejected. A name without '=' is taken
                  // whole, with start and length 0.
                  if (ranges.Length == 2 && ParseHelper.test_long(ranges[0], out nfrom) && ParseHelper.test_long(ranges[1], out nlen) && nfrom >= 0 && nlen > 0) {
                    bad_range = false;
                    fstring = new StringBuilder(parstring[0]);
                  }
                  if (bad_range) {
                    verror = true;
                    break;
                  }
                }
                add_to_replace_array(fstring.ToString(), S_PARAMETER, (int)nfrom, (int)nlen);
                fstring = new StringBuilder();
                STATE = S_LITERAL;
              } else {
                verror = true;  // improper char in the string :-(
                break;
              }
            }
          }
          j++;
        }
        if (STATE == S_PARAMETER) {         // unclosed <>
          verror = true;
        }
      }

      void mpw_replace_extra(MpwObject o)
      {
        int i;
        StringBuilder exvalue = new StringBuilder();
        string param;

        for (i = 0; i < a.lines.Count; i++) {
          if (a.lines[i].type == S_LITERAL) {
            exvalue.Append(a.lines[i].fstring);
          } else {
            param = o.GetExtra(a.lines[i].fstring);
            if (param == null) {
              // A missing extra named '°' or '@' is replaced by a position written as "y,x". For
              // points both give the point's position; for polygons '°' uses Centroid and '@' uses
              // Center; other objects get nothing for them.
              if ((a.lines[i].fstring.Equals("°") || a.lines[i].fstring.Equals("@")) && o is Point) {
                param = ((Point)o).position.y.ToString(sdecimals) + "," + ((Point)o).position.x.ToString(sdecimals);
              } else if ((a.lines[i].fstring.Equals("°") || a.lines[i].fstring.Equals("@")) && o is Polynode && o.kind == MpwObject.POLYGON_INT) {
                Vertex v;
                if (a.lines[i].fstring.Equals("°")) {
                  v = ((Polynode)o).Centroid();
                } else {
                  v = ((Polynode)o).Center();
                }
                param = v.y.ToString(sdecimals) + "," + v.x.ToString(sdecimals);
              }
            }
            if (param != null) {
              string substring = param;
              int replen = param.Length;
              // Example: value "ABCDE" with start 1 and length 3 gives "BCD", start 4 and length 3
              // gives "E", and start 7 gives nothing.
              if (a.lines[i].length > 0) {
                if (a.lines[i].start >= replen) {
                  replen = 0;
                } else {
                  substring = substring.Substring(a.lines[i].start);
                  replen = Math.Min(a.lines[i].length, substring.Length);
                }
              }
              if (replen > 0) {
                exvalue.Append(substring.Substring(0, replen));
              }
            }
          }
        }
        // An existing value is overwritten unless -a set append. A template that produced no
        // entries, such as "Label=", removes the extra, or leaves it as it is when append is set.
        if (a.lines.Count > 0) {
          if (o.GetExtra(a.paramname) == null) {
            o.SetExtra(a.paramname, exvalue.ToString());
          } else {
            if (append != null) {
              o.ConcatExtra(a.paramname, exvalue.ToString(), append);
            } else {
              o.SetExtra(a.paramname, exvalue.ToString());
            }
          }
        } else {
          if (append == null) {
            o.RemoveExtra(a.paramname);
          }
        }
      }

      public override int Exec(mpw_store s, run_result rr)
      {
        // Standard fixed-point format: decimals 5 gives "F5", so 12.3 prints as "12.30000".
        sdecimals = "F" + decimals.ToString();
        mpw_msgs.msg("set extra: setting extras... ");
        for (int i = 0; i < s.num_pois; i++) {
          mpw_replace_extra(s.pois[i]);
        }
        for (int i = 0; i < s.num_polylines; i++) {
          mpw_replace_extra(s.polylines[i]);
        }
        for (int i = 0; i < s.num_polygons; i++) {
          mpw_replace_extra(s.polygons[i]);
        }
        if (s.header != null) {
          mpw_replace_extra(s.header);
        }
        mpw_msgs.msg("done\n");
        return 0;
      }
    }
  }
}
