/*
 * Sets one level on every point, polyline and polygon in the store. Create reads and range-checks
 * the level, and Exec assigns it and marks the three run_result flags as destroyed.
 */
using System;
using System.IO;
using MySql;
using MySql.Data;
using MySql.Data.MySqlClient;

namespace mp.wiz
{
    public class mpw_set_level:mpw_function
    {
        public mpw_set_level(bool add):base(add)
        {            
        }
        
        public mpw_set_level()
        {
        }

        private const string COMCHAR="-E";  
        private const string COMNAME="set level";
        private const string COMSTRING="-set_level"; 
    
        /// <summary>
        /// Filled by Create from the checked argument by a cast to sbyte.
        /// </summary>
        sbyte level;
    
        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMCHAR))
                return true;
            if (s.Equals(COMSTRING))
                return true;
            return false;
        }
        
        public override bool IsLevelDependant() 
        {
            return false;
        }
        
        public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
        {
            base.Create(sw,arg,out parsed,decs);
            mpw_set_level mslev=new mpw_set_level();
            long level;
            // Rejects a missing or non-integer argument, and any value outside MINLEVELS to
            // MAXLEVELS, with both bounds allowed.
            if (arg==null || !ParseHelper.test_long(arg,out level) || level<MpwObject.MINLEVELS || level>MpwObject.MAXLEVELS)
                throw new Exception("set level: required an integer between 0 and "+MpwObject.MAXLEVELS.ToString()+" (inclusive)");
            mslev.level=(sbyte)level;
            parsed=PARSE_ARG_CONSUMED | PARSE_OK;
            return mslev;
        }
 
        /// <summary>
        /// Accepts no extra switches and returns PARSE_NOPE for every one.
        /// </summary>
        public override int Parse(string sw,string arg)
        {
            return PARSE_NOPE;
        }

        public override int Exec(mpw_store s,run_result rr)
        {
            mpw_msgs.msg("set level: setting levels... ");

            for (int i=0;i<s.num_pois;i++)
                s.pois[i].level=level;
            for (int i=0;i<s.num_polylines;i++)
                s.polylines[i].level=level;
            for (int i=0;i<s.num_polygons;i++)
                s.polygons[i].level=level;

            mpw_msgs.msg("done\n");

            // Sets routing_destroyed, externalinfo_destroyed and dontdropskey_destroyed together,
            // as the slice command also does after rebuilding the store.
            rr.dontdropskey_destroyed=rr.externalinfo_destroyed=rr.routing_destroyed=true;

            return 0;
        }
    }    
}
