namespace mp.wiz
{
  using System;
  using System.IO;
  using System.Collections.Generic;
  using System.Text;

  //----------------------------------------------------------------------------
  //  change character coding
  //  -change_character_coding   (-K)
  //----------------------------------------------------------------------------

  internal class mpw_charcoding : mpw_function
  {
    // Commands

    private const string COMCHAR = "-K";
    /// <summary>
    /// Long form of the switch; the short form is matched too.
    /// </summary>
    private const string COMSTRING = "-change_character_coding";
    private const string COMNAME = "change character coding";

    // Extraname

    private string extr_name = "Label";

    // Func to exec

    private string func;

    // Char separators

    private char[] seps = new char[] { ' ' };

    /// <summary>
    /// Only one of these is set at a time by Parse; both false converts every character.
    /// </summary>
    private bool everyfirst;
    private bool veryfirst;

    // constructor

    public mpw_charcoding() : base() { }
    /// <summary>
    /// Forwards the add flag to the base constructor.
    /// </summary>
    public mpw_charcoding(Boolean add) : base(add) { }

    //--------------------------------------------------------------------------
    // Is it charcoding command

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
      // Text conversion does not depend on map level.
      return false;
    }

    //--------------------------------------------------------------------------
    // Create function from argument
    // Throws: exception if args were invalid
    // decs = number of decimals in the file (0 -> unknown resolution)

    public override mpw_function Create(string sw, string arg, out int parsed, Byte decs)
    {
      // Create returns a new instance; switches given later go to that instance through Parse.
      base.Create(sw, arg, out parsed, decs);

      // create new instance
      mpw_charcoding func = new mpw_charcoding();

      // check if cirillic code
      if ((arg != null) && (arg.Length == 2) && (cirillic.ContainsKey(arg)))
      {
        // save cirillic code
        func.func = arg;
      }
      // else
      else
      {
        // check modes
        if ((arg == null) || (!(arg.Equals("l") || arg.Equals("u") || arg.Equals("g") || arg.Equals("a"))))
        {
          // error
          throw new Exception(COMNAME + ": requires an operation letter (u,l,g or a) or a cirillic two char country code (ru,ua,rs,bg,mk)");
        }

        // save char change operation
        func.func = arg;
      }

      // arg was used
      parsed = PARSE_OK | PARSE_ARG_CONSUMED;

      // return new function
      return func;
    }

    //--------------------------------------------------------------------------
    // parse for switches

    public override int Parse(String sw, String arg)
    {
      // extraname
      int parsed = PARSE_NOPE;

      // long version
      switch (sw)
      {
        // extra name for creating new area names (and for src) 
        case ("-N"):
        // Sets which extra is read and rewritten; defaults to "Label".
        case ("-name_of_extra"):
          // an argument needed
          if (arg == null) { throw new Exception(COMNAME + ": " + sw + ": requires an extra name"); }

          // save name
          extr_name = arg;
          // The switch and its argument were consumed, matching Create.
          parsed = PARSE_OK | PARSE_ARG_CONSUMED;
          break;

        // convert only first character
        case ("-!"):
        // Converts only the first char and then copies the remaining chars unchanged.
        case ("-0th_character"):
          this.veryfirst = true;
          this.everyfirst = false;
          parsed = PARSE_OK;
          break;

        // convert every first character in a word
        case ("-1"):
        // Converts the first char after each separator; all other chars are copied.
        case ("-1st_character_of_every_word"):
          this.veryfirst = false;
          this.everyfirst = true;
          parsed = PARSE_OK;
          break;

        // word separators
        case ("-word_separators"):
          // an argument needed
          if (arg == null)
          {
            // An empty string is accepted and leaves no separators, so with the first-of-word
            // option only... nothing gets converted.
            throw new Exception(COMNAME + ": " + sw + ": requires a character string");
          }

          // create new separators array
          this.seps = new char[arg.Length];
          // Copies each char in order; duplicates are harmless for the IndexOf lookup.
          int i = 0;
          foreach (char c in arg)
          {
            this.seps[i++] = c;
          }
          parsed = PARSE_OK | PARSE_ARG_CONSUMED;
          break;
      }

      // done
      return parsed;
    }

    //--------------------------------------------------------------------------
    // Exec

    public override int Exec(mpw_store s, run_result rr)
    {
      // status
      mpw_msgs.msg(COMNAME + ": converting characters... ");

      // for all object kinds
      for (sbyte kind = MpwObject.POI_INT; kind <= MpwObject.POLYGON_INT; kind *= 2)
      {
        // how many objects there are
        int no = s.mpw_object_get_kind_number(kind);

        // for all objects
        for (int i = 0; i < no; i++)
        {
          // get object
          MpwObject o = s.mpw_object_get_object(kind, i);

          // convert
          this.code(o);
        }
      }
      // Kinds 1, 2 and 4 are visited by doubling; objects without the extra are skipped inside
      // code.
      mpw_msgs.msg("done\n");

      // done
      return (0);
    }

    //--------------------------------------------------------------------------
    //  Convert all characters in the extranames in the object according to the set function

    private void code(MpwObject o)
    {
      // new string
      StringBuilder newstring = new StringBuilder();

      // get extra
      string old = o.GetExtra(this.extr_name);

      // nothing if no extra
      if (old == null) { return; }

      // for all chars
      char prev_c = ' ';
      // With the first-of-word option, only chars following a separator are converted; prev_c
      // starts as a space, so the first char counts as a word start only when space is in the
      // separators (the default). With the first-only option the loop stops after one converted
      // char.
      foreach (char c in old)
      {
        // not the first one of the word
        if ((this.everyfirst) && (Array.IndexOf<char>(this.seps, prev_c) == -1))
        {
          // add without change
          newstring.Append(c);

          // save current character
          prev_c = c;
        }
        else
        {
          // Single-character case changes go through string ToLower/ToUpper, so the result follows
          // the current culture; a character whose mapping is longer than one char is appended
          // whole.
          switch (this.func)
          {
            // to lowercase
            case ("l"):
              newstring.Append(c.ToString().ToLower());
              break;

            // to uppercase
            case ("u"):
              newstring.Append(c.ToString().ToUpper());
              break;

            // to garmin charset
            case ("g"):
              // get same garmin letter
              char new_g = c;
              // Table entries pair a source char at [0] with its replacement at [1]; the first
              // match wins and unmatched chars pass through, so duplicate source entries after the
              // first are never reached.
              foreach (string same_garmin in garmin_a)
              {
                if (c == same_garmin[0])
                {
                  new_g = same_garmin[1];
                  break;
                }
              }
              newstring.Append(new_g);
              break;

            // remove accents
            case ("a"):
              // get accentless char if possible
              char new_a = c;
              // Same lookup as the navigator table but over a larger set; chars not listed,
              // including other accented letters, are kept unchanged.
              foreach (string same_accentless in accentless_a)
              {
                if (c == same_accentless[0])
                {
                  new_a = same_accentless[1];
                  break;
                }
              }
              newstring.Append(new_a);
              break;

            // from cirillic to special characters
            default:
              // for this cirillic...
              string[] csa = cirillic[this.func];

              // iterate
              string cs = null;
              // Cyrillic entries map one char to zero or more chars via Substring(1); entries of
              // length one such as the soft and hard signs yield an empty string, so those letters
              // are dropped from the label.
              foreach (string csa2 in csa)
              {
                // matching character
                if (c == csa2[0])
                {
                  // get translation
                  cs = csa2.Substring(1);
                  break;
                }
              }

              // any matches
              if (cs == null)
              {
                // no match: plain character or already converted ones
                newstring.Append(c);
              }
              // else a match found
              else
              {
                // add match
                newstring.Append(cs);
              }
              // A char found in no entry is appended as it stands, so running the same code twice
              // leaves already transliterated text alone.
              break;
          }

          // save current character
          prev_c = c;

          // save only first character
          if (this.veryfirst) { break; }
        }
      }

      // if first
      if ((this.veryfirst) && (old.Length > 1))
      {
        // add rest too
        newstring.Append(old.Substring(1));
      }

      // save to object
      o.SetExtra(this.extr_name, newstring.ToString());
    }

    //--------------------------------------------------------------------------
    // Character coding data

    private static string[] ru_a = new string[]
    {
      "АA","БB","ВV","ГG","ДD","ЕE","ЁË","ЖŽ","ЗZ","ИI","ЙJ","КK","ЛL","МM","НN","ОO",
      "ПP","РR","СS","ТT","УU","ФF","ХX","ЦC","ЧČ","ШŠ","ЩŠč","Ъ","ЫY","Ь","ЭÈ","ЮJu","ЯJa","аa",
      "бb","вv","гg","дd","еe","ёë","жž","зz","иi","йj","кk","лl","мm","нn","оo","пp",
      "рr","сs","тt","уu","фf","хx","цc","чč","шš","щšč","ъ","ыy","ь","эè","юju","яja"
    };

    /// <summary>
    /// Ukrainian table: Г maps to H and Ґ to G.
    /// </summary>
    private static string[] ua_a = new string[]
    {
      "АA","БB","ВV","ГH","ҐG","ДD","ЕE","ЖŽ","ЗZ","ИY","ІI","ЇJi","ЙJ","КK","ЛL","МM",
      "НN","ОO","ПP","РR","СS","ТT","УU","ФF","ХX","ЦC","ЧČ","ШŠ","ЩŠč","Ь","ЮJu","ЯJa","аa",
      "бb","вv","гh","ґg","дd","еe","жž","зz","иy","іi","їji","йj","кk","лl","мm","нn",
      "оo","пp","рr","сs","тt","уu","фf","хx","цc","чč","шš","щšč","ь","юju","яja"
    };

    private static string[] rs_a = new string[]
    {
      "АA","БB","ВV","ГG","ДD","ЂĐ","ЕE","ЖŽ","ЗZ","ИI","ЈJ","КK","ЛL","ЉLj","МM","НN",
      "ЊNj","ОO","ПP","РR","СS","ТT","ЋĆ","УU","ФF","ХH","ЦC","ЧČ","ЏDž","ШŠ","аa","бb","вv",
      "гg","дd","ђđ","еe","жž","зz","иi","јj","кk","лl","љlj","мm","нn","њnj","оo","пp",
      "рr","сs","тt","ћć","уu","фf","хh","цc","чč","џdž","шš"
    };

    private static string[] bg_a = new string[]
    {
      "АA","БB","ВV","ГG","ДD","ЕE","ЖŽ","ЗZ","ИI","ЙJ","КK","ЛL","МM","НN","ОO","ПP",
      "РR","СS","ТT","УU","ФF","ХH","ЦC","ЧČ","ШŠ","ЩŠt","ЪĂ","Ь","ЮJu","ЯJa","аa",
      "бb","вv","гg","дd","еe","жž","зz","иi","йj","кk","лl","мm","нn","оo","пp",
      "рr","сs","тt","уu","фf","хh","цc","чč","шš","щšt","ъă","ь","юju","яja"
    };

    private static string[] mk_a = new string[]
    {
      "АA","БB","ВV","ГG","ДD","ЃǴ","ЕE","ЖŽ","ЗZ","ЅDz","ИI","ЈJ","КK","ЛL","ЉLj","МM",
      "НN","ЊNj","ОO","ПP","РR","СS","ТT","ЌḰ","УU","ФF","ХH","ЦC","ЧČ","ЏDž","ШŠ","аa",
      "бb","вv","гg","дd","ѓǵ","еe","жž","зz","ѕdz","иi","јj","кk","лl","љlj","мm",
      "нn","њnj","оo","пp","рr","сs","тt","ќḱ","уu","фf","хh","цc","чč","џdž","шš"
    };

    private static string[] accentless_a = new string[]
    {
      "ȚT","ȘS","ŠS","ŚS","ȚT","ŤT","ŽZ","ŹZ","šs","śs","țt","ťt","žz","źz","ŁL","ĄA",
      "ŞS","ŻZ","łl","µu","ąa","şs","ĽL","ľl","żz","ŔR","ÁA","ÂA","ĂA","ÄA","ĹL","ĆC","ÇC","ČC","ÉE","ĘE","ËE",
      "ĚE","ÍI","ÎI","ĎD","ĐD","ŃN","ŇN","ÓO","ÔO","ŐO","ÖO","ŘR",
      "ŮU","ÚU","ŰU","ÜU","ÝY","ŢT","ŕr","áa","âa","ăa","äa","ĺl","ćc","çc","čc","ée","ęe","ëe","ěe",
      "íi","îi","ďd","đd","ńn","ňn","óo","ôo","őo","öo","řr",
      "ůu","úu","űu","üu","ýy","ţt"
    };

    private static string[] garmin_a = new string[]
    {
      "ȚT","ȘS","ŠS","ŚS","ȚT","ŤT","ŽZ","ŹZ","šs","śs","țt","ťt","žz","źz","ŁL",
      "ŞS","ŻZ","łl","şs","ĽL","ľl","żz","ŔR","ĹL","ĆC","ČC","ĘE","ĚE",
      "ĎD","ŇN","ŘR","ŮU","ŢT","ŕr","ĺl","ćc","čc","ęe","ěe",
      "ďd","ňn","řr","ůu","ţt"
    };

    /// <summary>
    /// Keys are the two-letter codes accepted by Create; filled once by the static constructor.
    /// </summary>
    private static Dictionary<string, string[]> cirillic = new Dictionary<string, string[]>();
    
    /// <summary>
    /// Runs before first use, so Create can check codes with ContainsKey.
    /// </summary>
    static mpw_charcoding()
    {
      cirillic.Add("ru", ru_a);
      cirillic.Add("ua", ua_a);
      cirillic.Add("rs", rs_a);
      cirillic.Add("bg", bg_a);
      cirillic.Add("mk", mk_a);
    }

    //----------------------------------------------------------------------------
  }
  //----------------------------------------------------------------------------
}
