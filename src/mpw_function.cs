/*
 * Base class of the command objects. Instances built with the bool constructor go into a shared
 * static list, which getFunctions exposes for matching switches through IsItsCommand and
 * IsItsOnloadCommand. Create then returns a fresh configured instance, Parse feeds it the switches
 * that follow, and Exec runs it on an mpw_store. The PARSE_ values are bit flags combined with OR;
 * for example, PARSE_ARG_CONSUMED | PARSE_OK is 3.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
    public class mpw_function
    {
        private static List<mpw_function> functions = new List<mpw_function>();

        public const int 
            PARSE_NOPE = 0,
            PARSE_OK = 1,
            PARSE_ARG_CONSUMED = 2,
            PARSE_ARG_ERROR = 4,
            PARSE_ARG_LOAD = 8;

        /// <summary>
        /// Shared by all instances; only calls that reach the base Create update it.
        /// </summary>
        protected static byte decimals;

        public static List<mpw_function> getFunctions()
        {
            return functions;
        }

        public mpw_function()
        {
        }

        protected mpw_function(bool addtolist)
        {
            functions.Add(this);
        }

        public virtual bool IsItsCommand(String s)
        {
            throw new Exception("IsItsCommand must be overridden! (" + this.GetType().Name + ")");
        }

        public virtual bool IsItsOnloadCommand(String s) { return false; }
        public virtual bool IsLevelDependant() { return false; }

        /// <summary>
        /// Throws only for a plain mpw_function. Subclasses that call it, such as mpw_findclose,
        /// just store decs and get PARSE_NOPE and null back.
        /// </summary>
        public virtual mpw_function Create(String sw, String arg, out int parsed, byte decs)
        {
            if (this.GetType().Name.Equals("mpw_function"))
                throw new Exception("mpw_function: must override Create()");

            decimals = decs;
            parsed = PARSE_NOPE;
            return null;
        }

        public virtual int Parse(String sw, String arg) { return PARSE_NOPE; }

        public virtual void Free()
        {
        }

        public virtual int Exec(mpw_store s, run_result rr) { return 0; }

        public virtual void SetRemarks(LinkedList<String> rems)
        {
        }

        public virtual MpwObject ExecOnLoad(MpwObject o)
        {
            throw new Exception("mpw_function: program error: ExecOnLoad must be overwritten!");
        }
    }
}
