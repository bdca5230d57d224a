/*
 * Static logging to standard error, gated by one verbosity level that is 2 by default. msg prints
 * at any level above 0, or at or above a given level, and msg_time prints the time elapsed since
 * the last printed timing.
 */
using System;

namespace mp.wiz
{
	class mpw_msgs
	{
		private static int verbose = 2;
		private static DateTime lasttime = DateTime.Now;

		public const int MSG_LEVEL_NORMAL = 1;
		public const int MSG_LEVEL_DEBUG = 2;

		public static void usage(int c)
		{
			Console.WriteLine("mpwiz: check documentation for syntax");
			// Always throws after printing the hint; the argument is not used.
			throw new Exception();
		}

		public static void warning(String s)
		{
			Console.Error.WriteLine(s);
		}

		public static void msg(String s)
		{
			if (verbose > 0)
			{
				Console.Error.Write(s);
			}
		}
		public static void msg(String s, int level)
		{
			if (verbose >= level)
			{
				Console.Error.Write(s);
			}
		}

		public static void msg_time(int level)
		{
			if (verbose >= level)
				msg_time();
		}

		public static void msg_time()
		{
			DateTime time = DateTime.Now;
			// Below verbosity 2 nothing prints and lasttime stays unchanged, so the next printed
			// span covers every step since.
			if (verbose > 1)
			{
				TimeSpan d=time - lasttime;
				Console.Error.WriteLine("      (" + d.Hours + ":" + d.Minutes + ":" + d.Seconds + "." + d.Milliseconds + ")");
				lasttime = time;
			}
		}
		public static void set_verbose(int level)
		{
			mpw_msgs.verbose = level;
		}
		public static int get_verbose()
		{
			return mpw_msgs.verbose;
		}
		public static void crlf()
		{
			mpw_msgs.msg("\n");
		}

		public static void msg_args(String[] args)
		{
			if (mpw_msgs.verbose > 0)
			{
				mpw_msgs.msg(Version.getSignature());
				mpw_msgs.crlf();

				if (mpw_msgs.verbose>1)
				{
					foreach (String s in args) 
					{ 
						mpw_msgs.msg(s+" "); 
					} 
					mpw_msgs.crlf();
				}
			}
		}
	}
}
