/*
 * Writes the store's objects into separate files, one per distinct value of a given extra. Exec
 * first sorts objects of all kinds into a new store per value. It then derives a file name from
 * each value and writes that store out.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
	class mpw_split2files:mpw_function
	{
		private string extraname=null;
		const String COMSTRING="-split2files";
		const String COMNAME="split to files by extra value";
		private string postfix=".mp";
		private string prefix="";
		
		public mpw_split2files(){ }
		public mpw_split2files(bool add):base(add){}
		public override bool IsItsCommand(String s){
			if( s.Equals(COMSTRING) )
				return true;
			return false;
		}
		
		public override bool IsLevelDependant(){
			return false;
		}
		
		public override mpw_function Create(String sw, String arg, out int parsed, byte decs){
			base.Create(sw, arg, out parsed, decs);
			mpw_split2files s=new mpw_split2files();
			if( arg==null || arg.Length==0 ){
				throw new Exception(COMNAME+": requires an extra name argument");
			}
			s.extraname=arg;
			parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			return s;
		}
		
		public override int Parse(String sw, String arg){
			int parsed=PARSE_NOPE;
			switch( sw ){
			case "-postfix":
				if( String.IsNullOrWhiteSpace(arg) ){
					throw new Exception(COMNAME+": -postfix : requires an argument");
				}else{
					this.postfix=arg;
				}
				parsed=PARSE_ARG_CONSUMED | PARSE_OK;
				break;
			case "-prefix":
				if( String.IsNullOrWhiteSpace(arg) ){
					throw new Exception(COMNAME+": -prefix : requires an argument");
				}else{
					this.prefix=arg;
				}
				parsed=PARSE_ARG_CONSUMED | PARSE_OK;
				break;
			default:
				break;
			}
			return parsed;
		}
		
		public override int Exec(mpw_store s, run_result rr){
			Dictionary<String,int> keys=new Dictionary<String, int>();
			Dictionary<String,mpw_store> data=new Dictionary<String, mpw_store>();
			mpw_msgs.msg(COMNAME+": outputting to files...");
			foreach( sbyte kind in MpwObject.REAL_KINDS ){
				int n=s.mpw_object_get_kind_number(kind);
				if(n==0){
					continue;
				}
				for( int i=0; i<n; i++ ){
					MpwObject mo=s.mpw_object_get_object(kind,i);
					String v=mo.GetExtra(extraname);
					// Objects lacking the extra share a file with objects whose value is empty.
					if( v==null ){
						v=String.Empty;
					}
					mpw_store part=null;
					if( !data.TryGetValue(v,out part) ){
						part=new mpw_store();
						data.Add(v,part);
					}
					part.mpw_store_add(mo);
				}
			}
			foreach( KeyValuePair<String,mpw_store> kvp in data ){
				String n=kvp.Key;
				// Characters invalid in file names become '_', so different values can map to the
				// same name; keys counts the repeats and appends the count. Example: values a/b
				// and a_b both give a_b, so the files are a_b and a_b1.
				foreach( char c in Path.GetInvalidFileNameChars() ){
					n=n.Replace(c,'_');
				}
				int no;
				if( !keys.TryGetValue(n,out no) ){
					no=0;
					keys.Add(n,no);
				}else{
					no++;
					keys[n]=no;
					n+=no.ToString();
				}
				// Only the value part is sanitised; prefix and postfix are used as given, and
				// FileMode.Create overwrites any existing file of the same name.
				n=prefix+n+postfix;
				using( FileStream fs=new FileStream(n,FileMode.Create)){
					mpw_mpio.mpw_write_store(kvp.Value,fs,true ,
					                         false ,mpw_function.decimals,
					                         mp.wiz.Control.force_header,
					                         mp.wiz.Control.suppress_header,
					                         null);
				}
			}
			return 0;
		}

	}
}
