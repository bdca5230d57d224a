/*
 * Runs Control on the arguments under the en-US culture, so numbers format with a dot. An
 * exception is printed to standard error and written to a randomly named log file with the
 * signature and arguments, giving exit code 1; a result of 0 or less gives 2, and anything else
 * gives 0.
 */
using System;
using System.IO;

namespace mp.wiz
{
	class Program
	{
		public static System.Random orand=new System.Random((int)DateTime.Now.Ticks);

		static int Main(string[] args)
		{
			 System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

			int rval = 0;
			Control c = new Control();

			try
			{
				rval = c.Exec(args, 0);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("ERROR:\n"+e.Message + "\n\n" + e.StackTrace);

				StreamWriter sw = new StreamWriter("mp.wiz.exe."+orand.Next()+ ".errlog");

				sw.WriteLine(DateTime.Now.ToString());
				sw.WriteLine(Version.getSignature());

				foreach (String s in args)
				{
					sw.Write(s + " ");
				}
				sw.WriteLine();
				sw.WriteLine("=============");
				sw.WriteLine(e.ToString());
				sw.WriteLine(e.StackTrace);
				sw.Close();

				return 1;
			}

			if (rval <= 0)
			{
				return 2;
			}

			return 0;
		}

	}

}
