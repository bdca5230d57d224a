/*
 * Builds a one-line description of the program for logs: name, version, assembly path, build day,
 * bitness, build kind, runtime version and host name.
 */
using System;
using System.IO;
using System.Reflection;

namespace mp.wiz
{
	public abstract class Version
	{
		/// <summary>
		/// Reads the first 2048 bytes of the calling assembly's file and follows the PE format. The
		/// 32-bit value at offset 60 locates the PE header, and the value 8 bytes past it is the
		/// linker timestamp in seconds since the Unix epoch, converted here to local time.
		/// </summary>
		private static DateTime RetrieveLinkerTimestamp()
		{
			string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
			const int cPeHeaderOffset = 60;
			const int cLinkerTimestampOffset = 8;
			byte[] b = new byte[2048];
			System.IO.Stream s = null;

			try
			{
				s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				s.Read(b, 0, 2048);
			}
			finally
			{
				if (s != null)
				{
					s.Close();
				}
			}

			int i = System.BitConverter.ToInt32(b, cPeHeaderOffset);
			int secondsSince1970 = System.BitConverter.ToInt32(b, i + cLinkerTimestampOffset);
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
			dt = dt.AddSeconds(secondsSince1970);
			// Adds the whole local offset, half hours included.
			dt = dt.Add(TimeZone.CurrentTimeZone.GetUtcOffset(dt));
			return dt;
		}

		public static string getSignature()
		{
			string host;

			try
			{
				// Falls back to "UNKNOWN" when the host name cannot be read.
				host = System.Environment.MachineName;
			}
			catch (Exception)
			{
				host = "UNKNOWN";
			}

			return _PROGNAME + " " + _PROGVER + " ("+Assembly.GetExecutingAssembly().Location+" " + RetrieveLinkerTimestamp().ToString("yyyy.MM.dd")+") " + _PROGBIT + " bit "+ _PROGDEBUG+" version on runtime " + System.Environment.Version+" at "+ host;
		}

		public const string _PROGDEBUG = "release";
		public const string _PROGBIT="64";
		public const string _PROGVER="0.2.42";
		public const string _PROGNAME="mp.wiz";
	}
}
