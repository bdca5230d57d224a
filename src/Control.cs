/*
 * Parses the command line into global settings and an ordered list of operations, then runs them:
 * it loads the input into one store, applies each operation in turn, and writes the store out as
 * text or binary. Arguments are consumed left to right. Once an operation is created it stays
 * current in in_ot and receives the following switches until one is not recognized, which sends
 * control back to global option and command lookup. Operations found as onload commands are
 * collected separately and handed to the reader, which applies them while loading objects. Header,
 * encoding and GC settings are static and are exposed to other code through the public accessors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace mp.wiz
{
	class Control
	{
		/// <summary>
		/// Set by the instance constructor to the most recently created Control.
		/// </summary>
		public static Control itself;

		bool binary;
		byte decimals = 6;

		int verbose;

		bool suppress_logfile;
		static bool suppressheader=false;
		static bool headercanmiss = false;
		static bool forceheader = false;

		public static bool HeaderCanMiss
		{
			get { return Control.headercanmiss; }
		}

		static long gc_memlimit = 16384;
		static uint gc_oplimit = 1;
		static public long memlimit { set { gc_memlimit = value; } }
		/// <summary>
		/// Setting the operation limit also restarts the countdown that Exec uses between garbage
		/// collections.
		/// </summary>
		static public uint oplimit { set { gc_oplimit = c_oplimit = value; } }
		static uint c_oplimit = gc_oplimit;

		public static bool force_header { get { return forceheader; } }
		public static bool suppress_header { get { return Control.suppressheader; } }


		static string Pencoding = "windows-1250";
		static System.Text.Encoding eencoding = System.Text.Encoding.GetEncoding(Pencoding);

		/// <summary>
		/// Static field initializers have already run, so this re-applies the default name through
		/// the encoding setter, which validates it.
		/// </summary>
		static Control()
		{
			encoding = Pencoding;
		}

		public byte getDecimals()
		{
			return decimals;
		}
		public static System.Text.Encoding GetEncoding()
		{
			return eencoding;
		}
		public static string encoding
		{
			get { return Pencoding; }
			// Null becomes an empty name. "utf-8" or "utf8" in any case gives a UTF-8 encoding
			// with no byte order mark that throws on invalid bytes. Any lookup failure is rethrown
			// as an error naming the value, and the stored name changes only after a successful
			// lookup.
			set
			{
				if (value == null)
				{
					value = "";
				}
				try
				{
					if ((value.ToLower().Equals("utf-8")) || (value.ToLower().Equals("utf8")))
					{
						eencoding = new System.Text.UTF8Encoding(false, true);
					}
					else
					{
						eencoding = System.Text.Encoding.GetEncoding(value);
					}
				}
				catch (Exception)
				{
					throw new Exception("Control: error: `" + value + "` is not a valid codepage name");
				}
				Pencoding = value;
			}
		}

		int parsed;

		mpw_function in_ot;

		System.IO.Stream input;   //null egy megadás nélkül!
		System.IO.Stream output;

		bool nooutput;
		bool noinput;
		bool hasload = false;

		/// <summary>
		/// This field initializer runs before the constructor body below.
		/// </summary>
		List<mpw_function> funcs=mpw_function.getFunctions();

		/// <summary>
		/// Each function type is instantiated once with true; the instances are not kept in this
		/// class.
		/// </summary>
		public Control()
		{
			itself = this;

			new mpw_cut_object(true);
			new mpw_generalize_object(true);
			new mpw_filter_object(true);
			new mpw_join_object(true);
			new mpw_rectangle_filter(true);
			new mpw_generate_rnode(true);
			new mpw_split_object(true);
			new mpw_convertto_polygon(true);
			new mpw_convertto_polyline(true);
			new mpw_set_level(true);
			new mpw_merge(true);
			new mpw_wipe_extra(true);
			new mpw_duplicate(true);
			new mpw_str_concat(true);
			new mpw_mark_intersecting(true);
			new mpw_mark_multiple_nodes(true);
			new mpw_mark_unconnected(true);
			new mpw_mark_orphans(true);
			new mpw_boundary_mark(true);
			new mpw_name_polygons(true);
			new mpw_replace(true);
			new mpw_outputter(true);
			new mpw_filter_extra(true);
			new mpw_str_replace(true);
			new mpw_mark_pl_with_poi(true);
			new mpw_randomize(true);
			new mpw_unsplit(true);
			new mpw_closenode(true);
			new mpw_virtual_cut(true);
			new SetOptions(true);
			new mpw_charcoding(true);
			new mpw_slice(true);
			new mpw_add_bound_extra(true);
			new mpw_set_by_coinciding(true);
			new mpw_load(true);

			new mpw_unite_polygon(true);
			new mpw_setbit(true);
			new mpw_round(true);

			new mpw_reencode(true);
			new mpw_transform(true);
			new mpw_sort(true);
			new mpw_gridindexer(true);
			new mpw_statistics(true);
			new mpw_regex_replace(true);
			new mpw_calculate(true);
			new mpw_filter_compare(true);
			new mpw_distinct(true);
			new mpw_findclose(true);
			new mpw_detect_holes_dumb(true);
			new mpw_create_header(true);
			new mpw_osminsert(true);

			new mpw_generate_rnode_slice(true);
			new mpw_set_winding(true);
			new mpw_split_self_touch(true);
			new mpw_reverse_polynodes(true);
			new mpw_create_id(true);
			new mpw_split2files(true);
		}

		List<mpw_function> operations = new List<mpw_function>();
		List<mpw_function> operations_onload = new List<mpw_function>();

		/// <summary>
		/// Runs the operations on a temporary store holding only o, with messages silenced and the
		/// previous verbosity restored afterward, then moves whatever remains into s.
		/// </summary>
		public static bool Onload(MpwObject o, List<mpw_function> ops, mpw_store s)
		{
			int msl = mpw_msgs.get_verbose();

			mpw_msgs.set_verbose(0);

			mpw_store onload_s = new mpw_store();
			run_result onload_r = new run_result();

			onload_s.mpw_store_add(o);

			foreach (mpw_function op in ops)
			{
				op.Exec(onload_s, onload_r);
			}

			bool kept = onload_s.num_others + onload_s.num_pois + onload_s.num_polylines + onload_s.num_polygons > 0;
			s.mpw_store_join_store(onload_s);

			onload_s = null;

			mpw_msgs.set_verbose(msl);

			// True when the operations kept something of this object.
			return kept;
		}

		/// <summary>
		/// Paths of command files currently being expanded. A path is removed once its contents are
		/// parsed, so the same file can be included again later but not from inside itself.
		/// </summary>
		HashSet<string> commandfiles = new HashSet<string>();

		/// <summary>
		/// level is 0 for the real command line and grows by one for each nested command file.
		/// Nested calls only parse and return 0; only level 0 reads, runs and writes.
		/// </summary>
		public int Exec(string[] args, int level)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string next = (i == args.Length - 1) ? null : args[i + 1];


				// With no current operation, an argument is tried in turn as an include, a global
				// option, an onload command and a regular command; an argument matching none of
				// these throws.
				if (in_ot == null)
				{
					// ha az input fájlból kérjük...
					if ((args[i] == "-#") || (args[i] == "-include_file"))
					{
						if (next != null)
						{
							if (!File.Exists(next))
							{
								throw new Exception("command file \"" + next + "\" does not exist");
							}

							if (commandfiles.Contains(next))
							{
								throw new Exception("recurring file include: '" + next);
							}

							commandfiles.Add(next);

							FileStream fs = new FileStream(next, FileMode.Open, FileAccess.Read);
							StreamReader sr = new StreamReader(fs);
							String file = sr.ReadToEnd();
							sr.Close();
							fs.Close();

							String[] subparams = CmdLineParser.parse(file);

							// The included arguments are parsed into the same fields, so options
							// and operations from the file join the current lists in place.
							Exec(subparams, level+1);

							commandfiles.Remove(next);

							i++;
							continue;
						}
					}

					int result = parseglobaloptions(args[i], next);
					if ((result & mpw_function.PARSE_OK) == mpw_function.PARSE_OK)
					{
						//volt - megvolt már
						if ((result & mpw_function.PARSE_ARG_CONSUMED) == mpw_function.PARSE_ARG_CONSUMED)
						{
							//következő is boygozva ezzel
							i++;
						}
						continue;
					}

					int j = 0;
					for (; j<funcs.Count && !funcs[j].IsItsOnloadCommand(args[i]); j++)
						;

					if (j < funcs.Count)
					{
						// ezt rögtön feltételként fogjuk beolvasni!!
						in_ot = funcs[j];
						// Create returns the instance that is kept and later executed, and reports
						// through parsed whether it consumed next.
						in_ot = in_ot.Create(args[i], next, out parsed, decimals);
						operations_onload.Add(in_ot);
					}
					else
					{
						for (j = 0; j < funcs.Count && !funcs[j].IsItsCommand(args[i]); j++)
							;

						if (j >= funcs.Count)
						{
							throw new Exception("error parsing command line: unknown operation option: " + args[i]);
						}

						in_ot = funcs[j];
						in_ot = in_ot.Create(args[i], next, out parsed, decimals);
						operations.Add(in_ot);
					}

					if ((parsed & mpw_function.PARSE_ARG_CONSUMED) == mpw_function.PARSE_ARG_CONSUMED)
					{
						i++;
					}
					// A load operation means input may come from elsewhere, so standard input is
					// not read unless an input file was given.
					if ((parsed & mpw_function.PARSE_ARG_LOAD) == mpw_function.PARSE_ARG_LOAD)
					{
						hasload = true;
					}
				}
				else
				{
					// Switches after an operation go to that operation. On a switch it does not
					// accept, i is stepped back so the same argument is retried at top level, and
					// the operation gets one Parse call with a name no switch uses and a null
					// argument before it is dropped.
					parsed = in_ot.Parse(args[i], next);
					if ((parsed & mpw_function.PARSE_OK) != mpw_function.PARSE_OK)
					{
						i--;
						in_ot.Parse("neverexistedswitch", null);
						in_ot = null;
					}
					else if ((parsed & mpw_function.PARSE_ARG_CONSUMED) == mpw_function.PARSE_ARG_CONSUMED)
					{
						i++;
					}
				}
			}
			// The last operation on the top-level line gets the same closing Parse call.
			if ((in_ot != null) && (level == 0))
			{
				in_ot.Parse("neverexistedswitch", null);
			}

			if (level != 0)
			{
				return 0;
			}

			mpw_msgs.set_verbose(verbose);

			mpw_msgs.msg_args(args);
			mpw_msgs.crlf();

			mpw_store s = new mpw_store();
			LinkedList<string> remarks = new LinkedList<string>();

			// Input is read when it is not suppressed and either a file was given or no load
			// operation exists; with no file, standard input is used.
			if (!noinput && ((input != null) || !hasload))
			{
				mpw_msgs.msg("starting to load input... ");

				Stream pinput = (input == null) ? Console.OpenStandardInput() : input;
				mpw_mpio.mpw_read_result rr = mpw_mpio.mpw_read_store(s, pinput, remarks, decimals, headercanmiss, operations_onload, false);
				if (input != null)
				{
					input.Close();
				}

				// Loaded objects are counted as created objects minus the header and the filtered
				// ones.
				mpw_msgs.msg("input has been read, loaded: " + (rr.created - rr.washeader - rr.filtered) + ", filtered: " + rr.filtered + ", empty: " + rr.emptys + "\n");
				mpw_msgs.msg_time();
				mpw_msgs.msg(s.ToString());
			}
			else
			{
				mpw_msgs.msg("no regular input\n");
			}

			for (int i = 0; i < operations.Count; i++)
			{
				mpw_function op = operations[i];
				run_result rr = new run_result();

				op.SetRemarks(remarks);

				// For a level-dependent operation, the store is split per level, the operation
				// runs on each part with the results combined by |, and the parts are joined back
				// into s.
				if (op.IsLevelDependant() && s.mpw_store_has_more_levels())
				{
					Dictionary<sbyte, mpw_store> ls = new Dictionary<sbyte, mpw_store>();

					s.mpw_store_split_by_levels(ls);

					foreach (KeyValuePair<sbyte, mpw_store> kvp in ls)
					{
						run_result prr = new run_result();
						op.Exec(kvp.Value, prr);
						rr |= prr;
					}

					foreach (KeyValuePair<sbyte, mpw_store> kvp in ls)
					{
						s.mpw_store_join_store(kvp.Value);
						kvp.Value.mpw_store_free_containers();
					}
				}
				else
				{
					op.Exec(s, rr);
				}

				// When an operation reports that routing, external endings or dontdrops info is no
				// longer valid, that info is stripped from the store so later steps and the writer
				// do not use it.
				if (rr.routing_destroyed && s.routing_exists)
				{
					s.mpw_store_remove_rnodes();
					mpw_msgs.msg("    routing info has been destroyed");
				}
				if (rr.externalinfo_destroyed && s.externalinfo_exists)
				{
					s.mpw_store_remove_externals();
					mpw_msgs.msg("    external endings info has been destroyed");
				}
				if (rr.dontdropskey_destroyed && s.dontdropskey_exists)
				{
					s.mpw_store_remove_dontdrops();
					mpw_msgs.msg("    dontdrops info has been destroyed");
				}

				mpw_msgs.msg(s.ToString());
				mpw_msgs.msg_time();

				// The countdown starts at the operation limit, which is 1 by default. A collection
				// happens between operations, never after the last one, when the countdown reaches
				// 0 or used memory exceeds gc_memlimit megabytes. With the default 16384, the
				// threshold is 16384*1024*1024 bytes, computed in long.
				c_oplimit--;

				long usedmemory = GC.GetTotalMemory(false);

				if (i < operations.Count - 1)
				{
					if ((c_oplimit == 0) || (usedmemory > gc_memlimit * 1024 * 1024))
					{
						mpw_msgs.msg("garbage collect: collecting garbage because of " + ((c_oplimit == 0) ? "reaching operation limit (" + gc_oplimit + ")" : "passing memory limit (" + gc_memlimit + "MB)\r\n"), mpw_msgs.MSG_LEVEL_DEBUG);
						mpw_msgs.msg("  used memory before GC: " + usedmemory + "\r\n", mpw_msgs.MSG_LEVEL_DEBUG);

						GC.Collect();
						GC.WaitForPendingFinalizers();

						mpw_msgs.msg("  used memory after GC: " + GC.GetTotalMemory(false) + "\r\n", mpw_msgs.MSG_LEVEL_DEBUG);
						mpw_msgs.msg_time(mpw_msgs.MSG_LEVEL_DEBUG);

						// Only reaching the operation limit restarts the countdown; a
						// memory-triggered collection leaves it running.
						if (c_oplimit == 0)
						{
							c_oplimit = gc_oplimit;
						}
					}
				}
			}

			int rval = 0;

			if (!nooutput)
			{
				Stream poutput = (output == null) ? Console.OpenStandardOutput() : output;

				mpw_msgs.msg("writing output... ");

				if (!binary)
				{
					rval = mpw_mpio.mpw_write_store(s, poutput, true, true, decimals, forceheader, suppressheader, remarks);
				}
				else
				{
					rval = mpw_binio.mpw_binwrite_store(s, poutput, true, true);
				}

				if (output != null)
				{
					output.Close();
				}

				mpw_msgs.msg(rval + " object(s) has been written out\n");
				mpw_msgs.msg_time();
			}
			else
			{
				mpw_msgs.msg("output is suppressed\n");
			}

			// The count reported as objects written, or 0 when output is suppressed; Program turns
			// a result of 0 or less into exit code 2.
			return rval;
		}

		/// <summary>
		/// Returns 0 for a switch that is not global; otherwise PARSE_OK, plus PARSE_ARG_CONSUMED
		/// when arg was used.
		/// </summary>
		private int parseglobaloptions(String s, String arg)
		{
			bool known = true;
			int rval = 0;

			switch (s)
			{
				case "-gc_memlimit":
					{
						long l;
						if (!ParseHelper.test_long(arg, out l) || (l < 1))
						{
							throw new Exception("gc_memlimit: give a long int argument greater than 0 (in MB)");
						}

						memlimit = l;
						rval = mpw_function.PARSE_ARG_CONSUMED;
						break;
					}
				case "-gc_oplimit":
					{
						uint l;
						if (!ParseHelper.test_uint(arg, out l) || (l == 0))
						{
							throw new Exception("gc_oplimit: give a positive int argument");
						}

						oplimit = l;
						rval = mpw_function.PARSE_ARG_CONSUMED;
						break;
					}
				case "-v":
				case "-verbose":
					// Repeatable; each occurrence raises verbosity by one.
					verbose++;
					break;

				case "-h":
				case "-header_can_miss":
					headercanmiss = true;
					break;
				case "-H":
				case "-header_suppress":
					suppressheader = true;
					break;
				case "-.":
				case "-header_force":
					forceheader = true;
					break;

				case "-5":
				case "-decimals_five":
					// Without this switch, coordinates keep the default of 6 decimals.
					decimals = 5;
					break;

				case "--":
				case "-input":
					if (input!=null)
					{
						throw new Exception("input: more than one input file specified");
					}
					// The file is opened here, so a missing file fails during parsing.
					input = new FileStream(arg, FileMode.Open, FileAccess.Read);
					rval = mpw_function.PARSE_ARG_CONSUMED;
					break;
				case "-input_charset":
					encoding = arg;
					rval = mpw_function.PARSE_ARG_CONSUMED;
					break;
				case "-$":
				case "-output":
				case "-@":
				case "-append":
					{
						// The append forms open the file in Append mode; the other forms create or
						// overwrite it.
						bool append = ((s.Equals("-@")) || (s.Equals("-append")));

						if (output!=null)
						{
							throw new Exception("output: more than one output file specified");
						}
						if (nooutput)
						{
							throw new Exception("output: nooutput is already specified");
						}

						output = new FileStream(arg, (append ? System.IO.FileMode.Append : System.IO.FileMode.Create));
						rval = mpw_function.PARSE_ARG_CONSUMED;
						break;
					}
				case "-nooutput":
					{
						if (output!=null)
						{
							throw new Exception("nooutput: an output file is already specified");
						}
						nooutput = true;
						break;
					}
				case "-noinput":
					{
						if (input!=null)
						{
							throw new Exception("noinput: an input file is already specified");
						}
						noinput = true;
						break;
					}
				case "-binary":
					binary = true;
					break;

				default:
					known = false;
					break;
			}

			if (known == false)
			{
				return 0;
			}
			return mpw_function.PARSE_OK | rval;
		}
	}
}
