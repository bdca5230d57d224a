/*
 * Collects run options from the switches that follow -set_options and, when the step runs, copies
 * each one that was given into the shared Control settings. Create only makes an empty instance.
 * Parse then fills its fields from the later switches before Exec applies them, so options take
 * effect at this step's place in the chain.
 */
using System;

namespace mp.wiz
{
	/// <summary>
	/// Changes run options from its place in the chain: the garbage collection limits and the
	/// charset of later reading and of the output.
	/// </summary>
	public class SetOptions : mpw_function
	{
		const string COMCHAR = "-set_options";
		const string COMSTRING = "-set_options";
		const string COMNAME = "set options";

		/// <summary>
		/// Zero or null means the option was not given; Exec copies only nonzero or non-null
		/// values, so Control keeps its earlier setting otherwise.
		/// </summary>
		long memlimit = 0;
		uint oplimit = 0;
		string charset = null;

		public SetOptions(bool add) : base(add) {}
		public SetOptions() : base() {}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals(COMCHAR)) return true;
			if (s.Equals(COMSTRING)) return true;

			return false;
		}

		public override bool IsLevelDependant()
		{
			return false;
		}

		public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
		{
			base.Create(sw,arg,out parsed,decs);

			SetOptions f = new SetOptions();
			parsed = PARSE_OK;

			return f;
		}

		public override int Parse(string sw, string arg)
		{
			switch (sw) {
				case "-gc_memlimit":
					// A value that is not a long or is below 1 throws, so a stored memlimit is at
					// least 1 whenever it was given.
					if (!ParseHelper.test_long(arg, out memlimit) || memlimit < 1)
						throw new Exception(COMNAME + ": gc_memlimit: give a long int argument greater than 0 (in MB)");
					return PARSE_OK | PARSE_ARG_CONSUMED;
				case "-gc_oplimit":
					if (!ParseHelper.test_uint(arg, out oplimit) || oplimit == 0)
						throw new Exception(COMNAME + ": gc_oplimit: give a positive int argument");
					return PARSE_OK | PARSE_ARG_CONSUMED;
				case "-input_charset":
					if (arg == null)
						throw new Exception(COMNAME + ": input_charset: give a codepage name");
					charset = arg;
					return PARSE_OK | PARSE_ARG_CONSUMED;
			}
			// Unknown switches are left unconsumed for other steps to take.
			return PARSE_NOPE;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg(COMNAME + ": setting options... ");
			if (memlimit > 0) Control.memlimit = memlimit;
			if (oplimit > 0) Control.oplimit = oplimit;
			if (charset != null) Control.encoding = charset;
			mpw_msgs.msg("done\n");

			return 0;
		}
	}
}
