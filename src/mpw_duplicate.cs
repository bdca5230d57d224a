/*
 * Appends a copy of every point, polyline and polygon in the store, optionally tags each copy with
 * one extra, and flags the routing as destroyed.
 */
using System;

namespace mp.wiz{
	class mpw_duplicate:mpw_function
	{
		private const String COMCHAR="-d";
		private const String COMSTRING="-duplicate";
		private const String COMNAME="duplicate object";
		private String addextrakey;
		private String addextravalue;
		
		public mpw_duplicate(bool add):base(add){
		}
		
		public mpw_duplicate(){
		}
			
		public override bool IsItsCommand(String s){
			if( s.Equals(COMCHAR) )
				return true;
			if( s.Equals(COMSTRING) )
				return true;
			return false;
		}
	
		public override bool IsLevelDependant(){
			return false;
		}
	
		/// <summary>
		/// The argument must be Key=Value with exactly one '=', or must start with '-'. A '-' form
		/// without '=', such as a single '-', adds no extra. Example: "Layer=2" sets key Layer and
		/// value 2; "a=b=c" is rejected.
		/// </summary>
		public override mpw_function Create(String sw, String arg, out int parsed,byte decs){
			base.Create(sw, arg, out parsed,decs);
			String[] args=null;
			if( arg!=null ){
				args=arg.Split('=');
			}
			if( args==null || ( (arg.Length==0 || arg[0]!='-') && args.Length!=2 ) ){
				throw new Exception(COMNAME+": requires a Key=Value argument\n    (give a single - sign if you dont want to add anything)");
			}
			mpw_duplicate da=new mpw_duplicate();
			if(args.Length==2){
				da.addextrakey=args[0];
				da.addextravalue=args[1];
			}
			parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			return da;
		}	
			
		public override int Parse(String sw, String arg){
			return PARSE_NOPE;
		}
		public override int Exec(mpw_store s, run_result rr){
			mpw_msgs.msg("duplicate object: duplicating objects... ");
			// Each count is read before its loop, so copies appended during the loop are not
			// duplicated again.
			int size=s.num_pois;
			MpwObject o;
			for( int i=0; i<size; i++ ){
				o=new Point(s.pois[i]);
				s.mpw_store_add(o);
				if( addextrakey!=null ){
					o.SetExtra(addextrakey,addextravalue);
				}
			}
			size=s.num_polylines;
			for( int i=0; i<size; i++ ){
				o=new Polynode(s.polylines[i],Polynode.clone_deepness.everything);
				s.mpw_store_add(o);
				if( addextrakey!=null ){
					o.SetExtra(addextrakey,addextravalue);
				}
			}	
			size=s.num_polygons;
			for( int i=0; i<size; i++ ){	
				o=new Polynode(s.polygons[i],Polynode.clone_deepness.everything);
				s.mpw_store_add(o);
				if( addextrakey!=null ){
					o.SetExtra(addextrakey,addextravalue);
				}
			}
			mpw_msgs.msg("done\n");
			rr.routing_destroyed = true;
			return 0;
		}
	}
}
