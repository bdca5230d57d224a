/*
 * Narrows the objects held in an mpw_store by kind, by regex tests on extra values, by polygon
 * area or polyline length, or by level, and can also move objects back from the store set. Create
 * builds a fresh instance for one switch and records in t which filter it is. Parse then adds the
 * modifiers that follow the switch, such as -i, -t or -T, and Exec applies the filter. Objects
 * that fail are removed from the pois, polylines and polygons lists; with -i they are first added
 * to s.others, from which a later -U can bring them back. -t inverts the kind, extra and area
 * tests, and turns -U into a swap of the two sets.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace mp.wiz
{
    class mpw_filter_object : mpw_function
	{
		/// <summary>
		/// Default separator between the key=regex pairs of an extra filter. An argument that
		/// starts with this character names its own separator in its next character.
		/// </summary>
		private const char 
            FILTER_DEFAULT_DELIMITER = '@';

        /// <summary>
        /// The minus forms are commands and the plus forms are onload commands. Switches with no
        /// command form (-ignorecase, -T, -i, -t, -l, -R, -D, -kill_store_set) are accepted only by
        /// Parse, as modifiers of the filter before them.
        /// </summary>
        private const string 
            KF_COMCHAR = "-k", 
            KF_COMSTR = "-kind_filter", 
            KF_COMCHARONLOAD = "+k", 
            KF_COMSTRONLOAD = "+kind_filter",
            
            EF_COMCHAR = "-f", 
            EF_COMSTR = "-filter", 
            EF_COMCHARONLOAD = "+f", 
            EF_COMSTRONLOAD = "+filter",
            EF_IGNORECASE = "-ignorecase",
            
            MIAF_COMCHAR = "-q", 
            MIAF_COMSTR = "-min_area_filter", 
            MIAF_COMCHARONLOAD = "+q", 
            MIAF_COMSTRONLOAD = "+min_area_filter",
            
            MAAF_COMCHAR = "-Q", 
            MAAF_COMSTR = "-max_area_filter", 
            MAAF_COMCHARONLOAD = "+Q", 
            MAAF_COMSTRONLOAD = "+max_area_filter",

            AF_TCHAR = "-T", 
            AF_TSTR  = "-areafilter_type",
            
            INCLUSIVE_CHAR = "-i", 
            INCLUSIVE_STR = "-inclusive",
            NEGATE_CHAR = "-t",
            NEGATE_STR = "-negate",

            LF_COMCHAR = "-V", 
            LF_COMSTR = "-level_filter", 
            LF_COMCHARONLOAD = "+V", 
            LF_COMSTRONLOAD = "+level_filter",

            UF_COMCHAR = "-U",
            UF_COMSTR = "-unfilter",

            AF_LINES = "-l",
            AF_LINESSTR = "-lines",

            AF_NODE_NUMBER_RATIO_CHAR = "-R",
            AF_NODE_NUMBER_RATIO_STR = "-node_ratio",

            AF_DROP_ELEMENTS = "-D",
            AF_DROP_ELEMENTS_STR = "-drop_elements",

            KSS_STR = "-kill_store_set";

        /// <summary>
        /// Selects which test Exec runs; Create sets it once from the switch.
        /// </summary>
        private enum filter_t
        { kind, extra, minarea, maxarea, level, unfilter };

        /// <summary>
        /// Left at its default value when Create gets a switch it does not know.
        /// </summary>
        private filter_t t;

        /// <summary>
        /// Used as a bit mask and matched against each object's kind with a bitwise AND, so one
        /// filter can accept several kinds at once.
        /// </summary>
        private sbyte kind; // kind = 1: POI, kind = 2: polyline, kind = 4: polygon, kind = 32: header

        private char delimiter;
        /// <summary>
        /// Ordered key and regex pairs of an extra filter; an object must satisfy every pair.
        /// </summary>
        private List<KeyValuePair<String, String>> keysvalues;

        /// <summary>
        /// inclusive keeps removed objects in the store set so they can be restored. negate inverts
        /// the test, or for -U swaps the sets.
        /// </summary>
        private bool inclusive, negate;

        /// <summary>
        /// Bounds in km² (or km with -l); -1 means not given. Each filter object sets at most one
        /// of them, because Create starts every instance with both at -1.
        /// </summary>
        private double min_area, max_area;

        /// <summary>
        /// Order must follow areafilter_strings, because parse_areafilter_type casts the matching
        /// index to this enum. none marks an unknown name.
        /// </summary>
        private enum areafilter_type
        { first, sum, biggest, smallest, subtract_holes, ignore_holes, none };

        private static String[]
            areafilter_strings =
            {	
				        "first",
				        "sum",
				        "biggest",
				        "smallest",
				        "subtract_holes",
                "ignore_holes"
			      };

        private const String AF_T_ERROR = "-T after -q or -Q requires one of these values: first, sum, biggest, smallest, subtract_holes, ignore_holes";
        
        private areafilter_type area_type; // kind of area computation for polygons
        
        /// <summary>
        /// Lies strictly between 0 and 1 when set by -R; otherwise DetectHoles receives 0.
        /// </summary>
        private double node_ratio; // for computation of holes 
        
        /// <summary>
        /// q_lines (-l) makes an area filter measure polyline length instead of polygon area.
        /// remove_elements (-D) drops single contours instead of whole objects.
        /// </summary>
        private bool q_lines, remove_elements;

        private String cmd_str; // command to be written to procindex

        private HashSet<sbyte> levels; // level-filter numbers

        /// <summary>
        /// Set by -kill_store_set after -U. The set that -U would restore from, or with -t the
        /// operation set, is discarded instead.
        /// </summary>
        private bool kill_store;

        /// <summary>
        /// ignorecase applies only to the value regexes. extraname_is_regex turns the keys into
        /// regexes over the object's extra names.
        /// </summary>
        private bool ignorecase, extraname_is_regex;

        /// <summary>
        /// Recognizes only the six minus-form commands; the modifiers are handled by Parse.
        /// </summary>
        public override bool IsItsCommand(string s)
		{
			return
				KF_COMCHAR.Equals(s) ||
				EF_COMCHAR.Equals(s) ||
				MIAF_COMCHAR.Equals(s) ||
				MAAF_COMCHAR.Equals(s) ||
				LF_COMCHAR.Equals(s) ||
				UF_COMCHAR.Equals(s) ||

				KF_COMSTR.Equals(s) ||
				EF_COMSTR.Equals(s) ||
				MIAF_COMSTR.Equals(s) ||
				MAAF_COMSTR.Equals(s) ||
				LF_COMSTR.Equals(s) ||
				UF_COMSTR.Equals(s);
		}

		/// <summary>
		/// These are the plus forms of every filter except -U, which has none. Create treats them
		/// the same as the minus forms.
		/// </summary>
		public override bool IsItsOnloadCommand(string s)
		{
			return
				KF_COMCHARONLOAD.Equals(s) ||
				EF_COMCHARONLOAD.Equals(s) ||
				MIAF_COMCHARONLOAD.Equals(s) ||
				MAAF_COMCHARONLOAD.Equals(s) ||
				LF_COMCHARONLOAD.Equals(s) ||
				KF_COMSTRONLOAD.Equals(s) ||
				EF_COMSTRONLOAD.Equals(s) ||
				MIAF_COMSTRONLOAD.Equals(s) ||
				MAAF_COMSTRONLOAD.Equals(s) ||
				LF_COMSTRONLOAD.Equals(s);
		}

		/// <summary>
		/// Adds this instance to the shared function list through the base constructor. The working
		/// instances come from Create, which uses the parameterless constructor.
		/// </summary>
		public mpw_filter_object(bool add)
			: base(add)
		{
		}

		public mpw_filter_object()
		{
		}

		public override mpw_function Create(String sw, String arg, out int parsed, byte decs)
		{
			// Each switch gets a new object, so modifiers parsed later belong only to that filter.
			// If sw matches no case, parsed stays PARSE_NOPE, but the default-initialised object
			// is still returned.
			mpw_filter_object mff = new mpw_filter_object();

			parsed = PARSE_NOPE;
			
			mff.kind = 7;
			
			mff.max_area = mff.min_area = -1;
			
			mff.keysvalues = new List<KeyValuePair<String, String>>();
			
			mff.inclusive = false;
			mff.delimiter = FILTER_DEFAULT_DELIMITER;
			mff.negate = false;

			mff.area_type = areafilter_type.first;
			mff.q_lines = false;
			mff.node_ratio = 0;

			mff.remove_elements = false;

			mff.cmd_str = null;
			
			mff.levels = null;

			switch(sw)
			{
			case KF_COMCHAR:			
			case KF_COMSTR:
			case KF_COMCHARONLOAD:
			case KF_COMSTRONLOAD:
				if(arg == null)
					throw new Exception("kind filter requires a kind regex");

			    // arg is the regex and the kind names are its input, so a partial pattern selects
			    // every kind name it occurs in. For example, POLY sets both the polyline and
			    // polygon bits, and .* sets all four.
			    mff.kind = MpwObject.NONE_INT;

			    if(Regex.IsMatch("POI", arg))
			        mff.kind |= MpwObject.POI_INT;
			    if(Regex.IsMatch("POLYLINE", arg))
			        mff.kind |= MpwObject.POLYLINE_INT;
			    if(Regex.IsMatch("POLYGON", arg))
			        mff.kind |= MpwObject.POLYGON_INT;
                
			    if(Regex.IsMatch("HEADER", arg))
			        mff.kind |= MpwObject.HEADER_INT;

				mff.t = filter_t.kind;

				mff.cmd_str = arg;
			
                parsed = PARSE_ARG_CONSUMED | PARSE_OK;

				break;
			
			case EF_COMCHAR:
			case EF_COMSTR:
			case EF_COMCHARONLOAD:
			case EF_COMSTRONLOAD:
			    if(arg == null)
					throw new Exception("extra filter requires an extra filter expression");

				// An argument like @;name=a;type=b switches the separator to ';' and leaves
				// name=a;type=b to be split. A one-character argument keeps the default separator.
				if(arg.Length > 1 && arg[0] == FILTER_DEFAULT_DELIMITER)
				{
					mff.delimiter = arg[1];
					arg = arg.Substring(2);
				}
				
				String[] exfs = arg.Split(mff.delimiter);

			    for(int i = 0; i < exfs.Length; i++)
			    {
			        // Splitting into at most two parts lets the regex contain '=': a=b=c gives key
			        // a and value b=c. A part without '=', or with an empty key or value, is
			        // rejected.
			        String[] s = exfs[i].Split(new char[] { '=' }, 2);

				    if(s.Length != 2 || s[0].Length == 0 || s[1].Length == 0)
						throw new Exception("bad filter format, use key=regexvalue syntax (" + mff + ")");

					if(mff.keysvalues == null)
						mff.keysvalues = new List<KeyValuePair<string, string>>();

				    mff.keysvalues.Add(new KeyValuePair<String, String>(s[0], s[1]));
				}

				mff.t = filter_t.extra;

				mff.cmd_str = arg;
			
                parsed = PARSE_ARG_CONSUMED | PARSE_OK;

				break;

			case MIAF_COMCHAR:
			case MIAF_COMSTR:
			case MIAF_COMCHARONLOAD:
			case MIAF_COMSTRONLOAD:
 			    // The number is stored as given; mpw_filter_match scales the measured length or
 			    // area to the same unit before comparing.
 			    if(arg == null || !ParseHelper.test_double(arg, out mff.min_area))
					throw new Exception("area filter requires a float argument (in kilometers or square kilometers)");

				mff.t = filter_t.minarea;

				parsed = PARSE_ARG_CONSUMED | PARSE_OK;
				
				mff.cmd_str = arg;

				break;
			
			case MAAF_COMCHAR:
			case MAAF_COMSTR:
			case MAAF_COMCHARONLOAD:
			case MAAF_COMSTRONLOAD:

				if(arg == null || !ParseHelper.test_double(arg, out mff.max_area))
					throw new Exception("area filter requires a float argument (in kilometers or square kilometers)");

				mff.t = filter_t.maxarea;

 				parsed = PARSE_ARG_CONSUMED | PARSE_OK;
				
 				mff.cmd_str = arg;
				
				break;
			
			case UF_COMCHAR:
			case UF_COMSTR:

				mff.t = filter_t.unfilter;

				// Unfilter takes no value of its own, unlike the other switches, which also report
				// PARSE_ARG_CONSUMED.
				parsed = PARSE_OK;
				
				mff.cmd_str = arg;

				break;

			case LF_COMCHAR:
			case LF_COMSTR:
			case LF_COMCHARONLOAD:
			case LF_COMSTRONLOAD:
				if(arg == null)
					throw new Exception("level filter requires an argument");

				// Each part must be a whole number from 0 to 9; for example, 1,3 gives {1, 3}.
				// Repeated numbers collapse in the set.
				String[] lsplitted_s = arg.Split(',');

				for(int i = 0; i < lsplitted_s.Length; i++)
				{
					long tmp;

					if(!ParseHelper.test_long(lsplitted_s[i], out tmp) || (tmp < 0) || (tmp > 9))
						throw new Exception("level filter requires level-number(s) (separated by commas)");

					if(mff.levels == null)
						mff.levels = new HashSet<sbyte>();

					mff.levels.Add((sbyte)tmp);
				}

				mff.t = filter_t.level;

 				parsed = PARSE_ARG_CONSUMED | PARSE_OK;
				
 				mff.cmd_str = arg;

 				break;
			}

			return mff;
		}

		/// <summary>
		/// Looks up a -T value without regard to case. The index of the matching name is cast to
		/// the enum, so biggest, at index 2, gives areafilter_type.biggest.
		/// </summary>
		private areafilter_type parse_areafilter_type(String arg)
		{
			int i;
			for(i = 0; i < areafilter_strings.Length; i++)
				if(areafilter_strings[i].Equals(arg, StringComparison.CurrentCultureIgnoreCase))
					return (areafilter_type)i;
			return areafilter_type.none;
		}

		/// <summary>
		/// Handles the switches that follow a filter command and returns PARSE_NOPE for any it does
		/// not know, leaving those to the caller. -i and -t apply to every filter type; the others
		/// apply only to the type that uses them.
		/// </summary>
		public override int Parse(String sw, String arg)
		{
			int result = PARSE_NOPE;

			switch(sw)
			{
			case INCLUSIVE_CHAR:
			case INCLUSIVE_STR:
				inclusive = true;
				result = PARSE_OK;
				break;
			case NEGATE_CHAR:
			case NEGATE_STR:
				negate = true;
				result = PARSE_OK;
				break;
			default:
				if(t == filter_t.minarea || t == filter_t.maxarea)
				{
				    switch (sw)
				    {
				        case AF_TCHAR:
				        case AF_TSTR:
				            // area_type is assigned inside the test, so an unknown name leaves it
				            // at none when the exception is thrown.
				            if (arg == null || (area_type = parse_areafilter_type(arg)) == areafilter_type.none)
				                throw new Exception(AF_T_ERROR);
				            result = PARSE_ARG_CONSUMED | PARSE_OK;
				            break;

				        case AF_LINES:
				        case AF_LINESSTR:
				            q_lines = true;
				            result = PARSE_OK;
				            break;

				        case AF_NODE_NUMBER_RATIO_CHAR:
				        case AF_NODE_NUMBER_RATIO_STR:
				            double tmp;

				            if (arg == null || !ParseHelper.test_double(arg, out tmp))
				                throw new Exception("-R after -q requires a float value");

				            // 0.5 is accepted; 0 and 1 are not.
				            if (tmp <= 0 || tmp >= 1)
				                throw new Exception("-R after -q requires a number between 0 and 1 (not inclusive)");

				            node_ratio = tmp;
				            result = PARSE_ARG_CONSUMED | PARSE_OK;
				            break;

				        case AF_DROP_ELEMENTS:
				        case AF_DROP_ELEMENTS_STR:
				            remove_elements = true;
				            result = PARSE_OK;
				            break;
				    }
				}
				else if(t == filter_t.unfilter)
				{
					if(sw == KSS_STR)
					{
						kill_store = true;
						result = PARSE_OK;
					}
				}
				else if (t == filter_t.extra)
				{
					if (sw.Equals(EF_IGNORECASE))
					{
						ignorecase = true;
						result = PARSE_OK;
					}
					else if (sw.Equals("-extraname_is_regex"))
					{
						extraname_is_regex = true;
						result = PARSE_OK;
					}
				}

				break;
			}

			return result;
		}

		/// <summary>
		/// Area of a polygon under the rule chosen by -T; other kinds give 0. The first, none,
		/// biggest and smallest rules read contour[0], so the polygon needs at least one contour.
		/// </summary>
		private double get_area(MpwObject o)
		{
			double result = 0;

			if(o.kind != MpwObject.POLYGON_INT)
				return 0;

			switch(area_type)
			{
			case areafilter_type.first:
			case areafilter_type.none:
			{
				result = o.contour[0].AreaSqm();
				break;
			}
			case areafilter_type.sum:
			{
				result = 0;

				for(int i = 0; i < o.num_contours; i++)
					result += o.contour[i].AreaSqm();

				break;
			}
			case areafilter_type.biggest:
			{
				result = o.contour[0].AreaSqm();

				for(int i = 1; i < o.num_contours; i++)
					result = Math.Max(result, o.contour[i].AreaSqm());

				break;
			}
			case areafilter_type.smallest:
			{
				result = o.contour[0].AreaSqm();

				for(int i = 1; i < o.num_contours; i++)
					result = Math.Min(result, o.contour[i].AreaSqm());

				break;
			}
			case areafilter_type.subtract_holes:
			{
				// Holes are detected with node_ratio first and then subtracted. An outer ring of
				// 10 with a hole of 3 gives 7, while ignore_holes gives 10.
				result = 0;

				((Polynode)o).DetectHoles(node_ratio);

				for(int i = 0; i < o.num_contours; i++)
					result += (o.contour[i].hole ? -1 : 1) * o.contour[i].AreaSqm();

				break;
			}
			case areafilter_type.ignore_holes:
			{
				result = 0;

				((Polynode)o).DetectHoles(node_ratio);

				for(int i = 0; i < o.num_contours; i++)
					if(!o.contour[i].hole)
						result += o.contour[i].AreaSqm();
						
				break;
			}
			}

			return result;
		}

		/// <summary>
		/// Length counterpart of get_area, for polylines. The hole rules have no meaning here and
		/// fall back to the first contour.
		/// </summary>
		private double get_length(MpwObject o)
		{
			double result = 0;

			if(o.kind != MpwObject.POLYLINE_INT)
				return 0;

			switch(area_type)
			{
			case areafilter_type.first:
			case areafilter_type.subtract_holes:
			case areafilter_type.ignore_holes:
			case areafilter_type.none:
			{
				result = o.contour[0].Length();
				break;
			}
			case areafilter_type.sum:
			{
				result = 0;

				for(int i = 0; i < o.num_contours; i++)
					result += o.contour[i].Length();

				break;
			}
			case areafilter_type.biggest:
			{
				result = o.contour[0].Length();

				for(int i = 1; i < o.num_contours; i++)
					result = Math.Max(result, o.contour[i].Length());

				break;
			}
			case areafilter_type.smallest:
			{
				result = o.contour[0].Length();

				for(int i = 1; i < o.num_contours; i++)
					result = Math.Min(result, o.contour[i].Length());

				break;
			}
			}

			return result;
		}
		
		private bool mpw_filter_header_match()
		{
			return (kind & MpwObject.HEADER_INT) != 0;
		}

        /// <summary>
        /// Each branch returns result XOR negate, except that the area filters pass any object they
        /// do not measure, whatever -t says.
        /// </summary>
        private bool mpw_filter_match(MpwObject o) // true if 'o' pass the filter
        {
            bool result = true;

            switch(t)
            {
            case filter_t.kind:
            	// An object passes when its kind shares a bit with the mask that Create built.
            	result = (kind & o.kind) != 0;
            	return (result && negate == false) || (result == false && negate);
            case filter_t.minarea:
            case filter_t.maxarea:
            {
            	double value, upper_bound;
            
            	// With -l only polylines are measured, and without it only polygons. POIs, headers
            	// and the other line kind take the final else branch.
            	if(o.kind == MpwObject.POLYLINE_INT && q_lines)
            	{
            		value = get_length(o) / 1000;
            		
            		// A max_area of -1 means no upper bound. With -q 2, a polygon of 1.5 km² fails
            		// because 2 > 1.5, while one of 3 km² passes. A min_area of -1 lets any
            		// non-negative value pass the lower check.
            		upper_bound = max_area == -1 ? Double.MaxValue : max_area;
            		if(min_area > value || upper_bound < value)
            			result = false;
			        return (result == true && negate == false) || (result == false && negate == true);
            	}
            	else if(o.kind == MpwObject.POLYGON_INT && q_lines == false)
            	{
            		value = get_area(o) / 1000000;
            
            		upper_bound = max_area == -1 ? Double.MaxValue : max_area;
            		if(min_area > value || upper_bound < value)
            			result = false;
			        return (result == true && negate == false) || (result == false && negate == true);
				}
				else
					return true;
            }
			case filter_t.extra:
			    // These options apply only to the value regexes; key regexes are always matched
			    // case-sensitively.
			    RegexOptions r = ignorecase ? RegexOptions.IgnoreCase : 0;

			    // Every pair must hold, and the first failing pair ends the loop. A missing extra
			    // counts as a failure.
			    foreach (KeyValuePair<String, String> kv in keysvalues)
			    {
			        if (!extraname_is_regex)
			        {
			            string v = o.GetExtra(kv.Key);
			            if (v == null || !Regex.IsMatch(v, kv.Value, r))
			            {
			                result = false;
			                break;
			            }
			        }
			        else
			        {
			            bool found_key = false;
			            // Walks the object's extras. Any name matching the key regex whose value
			            // also matches satisfies the pair.
			            foreach (KeyValuePair<String, String> kvt in o)
			            {
			                if (Regex.IsMatch(kvt.Key, kv.Key))
			                {
			                    string v = o.GetExtra(kvt.Key);
			                    if (v != null && Regex.IsMatch(v, kv.Value, r))
			                    {
			                        found_key = true;
			                        break;
			                    }
			                }
			            }

			            if (!found_key)
			            {
			                result = false;
			                break;
			            }
			        }
			    }

				return (result && negate == false) || (result == false && negate);
			// The level and unfilter types end up here if passed in; Exec handles them without
			// calling this method.
			default:
                throw new Exception("error: filter: unknown filter type");
			}
		}
		
        /// <summary>
        /// Used by -D. Instead of dropping whole objects, it removes single contours that fall
        /// outside the bound and deletes objects left with none. The loop runs only without -l, and
        /// the method returns true only when contours were removed and -l is set.
        /// </summary>
        private bool mpw_filter_remove_elements(mpw_store s)
		{
			MpwObject nextnode = null;
			// Counts removed contours, not area.
			int rem_area = 0;
	
			mpw_msgs.msg("- removing elements ... ");
		
			FastRemoveList<Polynode> toremove_list = q_lines ? s.polylines : s.polygons;


			if (q_lines == false)
			{
                for (int i = 0; i < toremove_list.Count; )
                {
                    nextnode = null;

                    for (int j = 0; j < toremove_list[i].num_contours; )
                    {
                        double value;

                        if (q_lines)
                            value = toremove_list[i].contour[j].Length() / 1000;
                        else
                            value = toremove_list[i].contour[j].AreaSqm() / 1000000;

                        // With -Q, contours above max_area are removed; otherwise contours below
                        // min_area are. With -q 1, contours of 5 and 0.2 km² keep the first and
                        // drop the second.
                        bool remove = max_area != -1 ? (value > max_area) : (value < min_area);
                        if (remove == true)
                        {
                            // With -i, the dropped contours are gathered into one new Polynode
                            // cloned from the source object, which is added to the store set.
                            if (inclusive == true)
                            {
                                if (nextnode == null)
                                    nextnode = new Polynode(toremove_list[i], Polynode.clone_deepness.only_inherited);

                                nextnode.contour.Add(toremove_list[i].contour[j]);
                            }

                            // j stays in place because the next contour shifts into slot j.
                            toremove_list[i].contour.RemoveAt(j);

                            rem_area++;
                        }
                        else
                            j++;

                    }

                    if (nextnode != null)
                        s.mpw_store_add_other(nextnode);

                    if (toremove_list[i].num_contours > 0)
                        i++; // advance to next node only if actual node had some contours to check
                    else
                        s.mpw_store_remove(q_lines ? MpwObject.POLYLINE_INT : MpwObject.POLYGON_INT, i);
                }
            }

			mpw_msgs.msg(" done, # of removed elements: " + rem_area + "\n");

			return rem_area > 0 && q_lines;
		}

		/// <summary>
		/// Runs the filter on the store, then reports through rr whether routing and external info
		/// are no longer valid.
		/// </summary>
		public override int Exec(mpw_store s, run_result rr)
		{
			// With -D, an area filter edits contours only and skips the object-level pass below.
			if((t == filter_t.maxarea || t == filter_t.minarea) && remove_elements)
			{
                if (mpw_filter_remove_elements(s))
                    rr.externalinfo_destroyed = rr.routing_destroyed = true;

				return base.Exec(s, rr);
			}

			bool polyline_changes = false;

			switch(t)
			{
			case filter_t.unfilter:

				// -t -U swaps the two sets: the stored objects and header become current, and the
				// current objects and header become stored.
				if(negate)
				{
					if(kill_store == false)
					{
						mpw_msgs.msg("unfilter: swapping operation and store set ... ");

						FastRemoveList<MpwObject> tmplist = s.others.GetRange(0, s.num_others); // can't use s.others.Count, because another unfilter may appear after this one

                        s.others.Clear();

                        foreach (Point i in s.pois) s.others.Add(i);
                        foreach (Polynode i in s.polylines) s.others.Add(i);
                        foreach (Polynode i in s.polygons) s.others.Add(i);

						s.pois.Clear();
						s.polylines.Clear();
						s.polygons.Clear();

                        foreach (MpwObject o in tmplist)
						{
							s.mpw_store_add(o);
						}
							
						// The header swap brings a filtered header back and keeps the current one
						// in store.
						MpwObject tmp = s.header;
						s.header = s.header_filtered;
						s.header_filtered = tmp;
					}
					else
					{
						// A negated kill discards the current objects and header and leaves the
						// store set as it is.
						mpw_msgs.msg("unfilter: killing objects in operation set ... ");

						s.pois.Clear();
						s.polylines.Clear();
						s.polygons.Clear();
						s.header = null;
					}
				}
				else
				{
					if(kill_store == false)
					{
						mpw_msgs.msg("unfiltering ... ");

						// Returns every stored object to the operation set. A filtered header is
						// restored only when no header is current, so it never overwrites one.
						foreach (MpwObject o in s.others)
						{
							s.mpw_store_add(o);
						}

						if(s.header_filtered != null && s.header == null)
						{
							s.header = s.header_filtered;
							s.header_filtered = null;
						}
							
				        s.others.Clear();
					}
					else
					{
						// A plain kill discards the stored objects and the stored header.
						mpw_msgs.msg("unfilter: killing objects in store set ... ");
						
						s.others.Clear();
						s.header_filtered = null;
					}
				}

				mpw_msgs.msg("done\n");
			
				break;
			
			case filter_t.kind:
			case filter_t.extra:
			case filter_t.minarea:
			case filter_t.maxarea:
			
				mpw_msgs.msg("filtering ");
				mpw_msgs.msg(negate ? "NOT " : "");
				mpw_msgs.msg(" (" + cmd_str + ")");
				mpw_msgs.msg(inclusive ? " inclusive" : "");
				mpw_msgs.msg("... ");

				// The header is tested first; if it fails, it replaces any earlier filtered
				// header.
				if (s.header != null && mpw_filter_match(s.header) == false)
				{
					s.header_filtered = s.header;
					s.header = null;
				}

				foreach (sbyte real_kind in MpwObject.REAL_KINDS)
				{
					// i advances only when the object is kept, because removing index i moves the
					// next object into that slot.
					for (int i = 0; i < s.mpw_object_get_kind_number(real_kind); )
					{
						MpwObject o = s.mpw_object_get_object(real_kind, i);

						if (mpw_filter_match(o) == false)
						{
							// With -i, a failing object is saved to the store set for a later -U;
							// without it, the object is discarded.
							if (inclusive == true)
							{
								s.mpw_store_add_other(o);
							}

							s.mpw_store_remove(real_kind, i);

							if (real_kind == MpwObject.POLYLINE_INT)
								polyline_changes = true;
						}
						else
							i++;
					}
				}
			
				mpw_msgs.msg("done\n");

				break;
			
			case filter_t.level:
				foreach (sbyte real_kind in MpwObject.REAL_KINDS)
				{
					for (int i = 0; i < s.mpw_object_get_kind_number(real_kind); )
					{
						MpwObject o = s.mpw_object_get_object(real_kind, i);

						// The level filter ignores -t and leaves the header untouched.
						if (levels.Contains(o.level) == false)
						{
							if (inclusive == true)
							{
								s.mpw_store_add_other(o);
							}

							s.mpw_store_remove(real_kind, i);

							if (real_kind == MpwObject.POLYLINE_INT)
								polyline_changes = true;
						}
						else
							i++;
					}
				}

				break;
			}

			// Removing polylines invalidates routing and external info, except when the kind
			// filter removed them.
			if(polyline_changes == true && t != filter_t.kind)
				rr.routing_destroyed = rr.externalinfo_destroyed = true;

			return base.Exec(s, rr);
		}
	}
}
