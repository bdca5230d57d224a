/*
 * Calls SetWindingByHole on every polygon in the store, which per the progress message sets each
 * contour's winding from its hole flag. The command takes no argument and no extra switches.
 */
using System;
using System.IO;
using MySql;
using MySql.Data;
using MySql.Data.MySqlClient;


namespace mp.wiz
{
    class mpw_set_winding:mpw_function
    {
        public mpw_set_winding(bool add):base(add)
        {            
        }
        
        public mpw_set_winding()
        {
        }

        private const string COMCHAR="";  
        private const string COMNAME="set winding by hole";
        private const string COMSTRING="-set_winding"; 
        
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
            mpw_set_winding msw=new mpw_set_winding();
            // Returns only PARSE_OK, without PARSE_ARG_CONSUMED, so the argument after the switch
            // is not taken by this command.
            parsed=PARSE_OK;
            return msw;
        }
 
        public override int Parse(string sw,string arg)
        {
            return PARSE_NOPE;
        }

        public override int Exec(mpw_store s,run_result rr)
        {
            mpw_msgs.msg("set winding by hole: setting winding (clockwiseness) by hole flag as SHP requires it... ");
            
            sbyte kind=MpwObject.POLYGON_INT;
            int num=s.mpw_object_get_kind_number(kind);
            
            for (int i=0;i<num;i++)
            {
                // Objects are fetched by kind index, and the cast expects every object of the
                // polygon kind to be a Polynode.
                Polynode p=(Polynode)s.mpw_object_get_object(kind,i);
                p.SetWindingByHole();
            }
            mpw_msgs.msg("done\n");
            return 0;
        }
    }    
}
