/*
 * Strips extras from every object by key name. Each key is tested against a regular expression; by
 * default keys that do not match are removed, while the negate switches remove the matching keys
 * instead. The same function answers both the -F and +F switch forms.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace mp.wiz
{
	class mpw_filter_extra:mpw_function
	{
		private String extrafilter;
		private bool negate=false;
		private const String COMCHAR="-F";
		private const String COMSTRING="-filter_extras";
		private const String COMCHARONLOAD="+F";
		private const String COMSTRINGONLOAD="+filter_extras";
		private const String COMNAME="filter extras by name";
		
		public mpw_filter_extra(bool add):base(add){
		}
		
		public mpw_filter_extra(){
		}
			
		public override bool IsItsCommand(String s){
			if( s.Equals(COMCHAR) )
				return true;
			if( s.Equals(COMSTRING) )
				return true;
			return false;
		}
	
		public override bool IsItsOnloadCommand(String s){
			if( s.Equals(COMCHARONLOAD) )
				return true;
			if( s.Equals(COMSTRINGONLOAD) )
				return true;
			return false;
		}
		public override bool IsLevelDependant(){
			return false;
		}
	
		public override mpw_function Create(String sw, String arg, out int parsed, byte decs){
			base.Create(sw, arg, out parsed,decs);
			mpw_filter_extra f=new mpw_filter_extra();
			if( arg==null ){
				throw new Exception(COMNAME+": requires a regex argument");
			}
			f.extrafilter=arg;
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			return f;
		}	
			
		public override int Parse(String sw, String arg){
			int parsed=PARSE_NOPE;
			// -T, -traverse_extra_filter, -t and -negate all switch the rule to removing the
			// matching keys.
			if(sw=="-T" || sw=="-traverse_extra_filter" || sw=="-t" || sw=="-negate"){
				this.negate=true;
				parsed = PARSE_OK;
			}
			return parsed;
		}
		public override int Exec(mpw_store s, run_result rr){
			mpw_msgs.msg(COMNAME+": removing parameters... ");
			foreach( sbyte kind in MpwObject.REAL_KINDS ){
				for( int i=0; i<s.mpw_object_get_kind_number(kind); i++ ){
					MpwObject o=s.mpw_object_get_object(kind,i);
					List<String> keys=new List<String>(10);
					// Regex.IsMatch is not anchored, so filter Label keeps both Label and Label2.
					// Keys are collected first and removed after the enumeration ends, so the
					// extras are not altered while being enumerated.
					foreach( KeyValuePair<String,String> kvp in o ){
						bool regmatch=Regex.IsMatch(kvp.Key,extrafilter);
						if( (!regmatch && !negate ) || ( regmatch && negate ) ){
							keys.Add(kvp.Key);
						}
					}
					foreach( String key in keys ){
						o.RemoveExtra(key);
					}
				}
			}
			mpw_msgs.msg("done\n");
			return 0;
		}
	}
}
