/*
 * Runs the built mp.wiz.exe under mono in a fresh temporary folder, with stub programs first on
 * PATH. It keeps the output, error text and exit code of the last run for the test's assertions.
 * File, Write and Read work on paths inside that folder, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace mp.wiz.Tests
{
    /// <summary>
    /// Runs the built program under mono as its users do, in a temporary working folder.
    /// </summary>
    public class MpWiz : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel tests out of each other's folders.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mpwiz_" + Guid.NewGuid().ToString("N"));
        public string Out, Err;
        public int Code;

        public MpWiz()
        {
            Directory.CreateDirectory(Dir);
        }

        public string File(string name)
        {
            return Path.Combine(Dir, name);
        }

        public string Write(string name, string text)
        {
            System.IO.File.WriteAllText(File(name), text, Encoding.UTF8);
            return File(name);
        }

        public string Read(string name)
        {
            return System.IO.File.ReadAllText(File(name), Encoding.UTF8);
        }

        /// <summary>
        /// Runs mono mp.wiz.exe with args, the map text on standard input; returns standard output.
        /// </summary>
        public string Run(string input, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mp.wiz.exe");
            StringBuilder a = new StringBuilder("--debug \"" + exe + "\"");
            foreach (string s in args)
            {
                // Each argument is quoted, with backslashes and quotes escaped, so paths with
                // spaces and empty arguments reach the program intact.
                a.Append(" \"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono", a.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // The stubs folder five levels above the build output goes first on PATH, so commands
            // the program starts are found there first.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            psi.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                // Both streams are drained asynchronously before input is written, so a full
                // output pipe cannot stall the child.
                var err = p.StandardError.ReadToEndAsync();
                var outp = p.StandardOutput.ReadToEndAsync();
                if (input != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(input);
                    p.StandardInput.BaseStream.Write(b, 0, b.Length);
                }
                // Closing input, even when none was given, lets the program see end of input.
                p.StandardInput.Close();
                p.WaitForExit();
                Out = outp.Result;
                Err = err.Result;
                Code = p.ExitCode;
            }
            return Out;
        }

        public void Dispose()
        {
            // Deletion errors are ignored, so a file still in use cannot fail a finished test.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
