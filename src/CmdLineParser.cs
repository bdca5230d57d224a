using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace mp.wiz 
{
    public class CmdLineParser
    {
        /// <summary>
        /// Removes all Lines starting with a # and returns a single string.
        /// </summary>
        static string removeComments(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Both "\r\n" and a bare "\n" end a line, whatever the platform's newline.
            var ls = s.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var x in ls)
            {
                if (!x.StartsWith("#"))
                {
                    sb.Append(x);
                    sb.Append(' ');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits a string into parts, like a commandline, where parts seperated by whitespace are split and quotes are preserved.
        /// </summary>
        public static string[] parse(string s)
        {
            LinkedList<string> list = new LinkedList<string>();
            int n = 0;
            bool quote = false;
            s = removeComments(s);
            StringBuilder arg = new StringBuilder();
            for (; n < s.Length; ++n)
            {
                if (!quote && char.IsWhiteSpace(s[n]))
                {
                    if (arg.Length > 0)
                    {
                        list.AddLast(arg.ToString());
                    }
                    arg = new StringBuilder();
                }
                else  if(s[n] == '"')
                {
                    // Inside quotes, a doubled quote gives one literal quote character.
                    if (quote && n+1 < s.Length && s[n+1] == '"')
                    {
                        // added escaped quote
                        arg.Append('"');
                        ++n;
                    }
                    else
                    {
                        // A closing quote always ends the argument, so "" gives an empty argument,
                        // which unquoted whitespace never does.
                        if (quote)
                        {
                            list.AddLast(arg.ToString());
                            arg = new StringBuilder();
                        }
                        quote = !quote;
                    }
                }
                else
                {
                    arg.Append(s[n]);
                }
            }
            if (arg.Length > 0)
            {
                list.AddLast(arg.ToString());
            }
            string[] ret = new string[list.Count];
            n = 0;
            foreach (string x in list)
            {
                ret[n++] = x;
            }
            return ret;
        }
    }
}
