/*
 * Keeps objects whose left and right expressions, both built from the object's extras, satisfy a
 * chosen comparison, and drops the rest. Create takes the operator, and Parse collects the
 * operands and flags. Parse's default branch turns the left and right tokens into ExtraNameParser
 * lists, which Exec evaluates for each object. Dropped objects are moved to the store's other
 * collection, unless -noninclusive is given, in which case they are only removed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace mp.wiz
{
    class mpw_filter_compare : mpw_function
    {
        const string COMCHAR = "-compare";
        const string COMSTR = "-compare";
        const string COMNAME = "compare";

        private const String IGNORECASE = "-ignorecase";
        private const String LEFT="-left";
        private const String RIGHT="-right";
        private const String AS_NUMBER = "-numbers";
        private const String NONINCLUSIVE="-noninclusive";
        private string left;
        private string right;
        private string soperator;
        private bool ignorecase=false;
        private bool asnumber=false;
        private bool noninclusive = false;
        /// <summary>
        /// Accepted operator arguments; R matches the left value against the right value as a
        /// regular expression.
        /// </summary>
        private String[] operators = { "=", "<", ">", "<=", ">=" ,"R"};
        private List<ExtraNameParser.mpw_replace_entry> llist;
        private List<ExtraNameParser.mpw_replace_entry> rlist;
        public mpw_filter_compare(bool add):base(add){
        }
        
        public mpw_filter_compare(){
        }
        public override bool IsItsCommand(String s){
            if( s.Equals(COMSTR) )
                return true;
            return false;
        }
        
        public override bool IsLevelDependant(){
            return false;
        }
        
        /// <summary>
        /// The argument must equal one operator exactly, so an operator with surrounding spaces is
        /// rejected.
        /// </summary>
        public override mpw_function Create(String sw, String arg, out int parsed, byte decs){
            base.Create(sw, arg, out parsed,decs);
            mpw_filter_compare f=new mpw_filter_compare();
            if( arg==null || !operators.Any(s => s.Equals(arg)) ){
                throw new Exception(COMNAME+": requires an operator sign (=, <, >, <=, >=)");
            }
            f.soperator=arg;
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return f;
        }
        
        public override int Parse(String sw, String arg){
            int parsed = PARSE_NOPE;
            switch (sw)
            {
                case IGNORECASE:
                    parsed = PARSE_OK;
                    this.ignorecase = true;
                    break;
                case AS_NUMBER:
                    parsed = PARSE_OK;
                    this.asnumber = true;
                    break;
                case NONINCLUSIVE:
                    parsed = PARSE_OK;
                    this.noninclusive = true;
                    break;
                case LEFT:
                    this.left = arg;
                    if (arg == null)
                        throw new Exception(COMNAME + ": -left: requires a token");
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                case RIGHT:
                    this.right = arg;
                    if (arg == null)
                        throw new Exception(COMNAME + ": -right: requires a token");
                    parsed = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                // Any switch not recognised above triggers validation: both operands must be set
                // by then, and llist and rlist, which Exec reads, are built only here. PARSE_NOPE
                // is still returned for that switch.
                default:
                    if (this.left == null || this.right == null)
                        throw new Exception(COMNAME + ": requires both left and right operand");
                        this.llist = ExtraNameParser.Parse(this.left);
                    if (this.llist == null)
                        throw new Exception(COMNAME + ": left is not valid token");
                    this.rlist = ExtraNameParser.Parse(this.right);
                    if (this.rlist == null)
                        throw new Exception(COMNAME + ": right is not valid token");
           
            break;
            }
            return parsed;
        }
        
        public override int Exec(mpw_store s, run_result rr){
            // Format string passed to Apply for numeric values; for example, decimals 3 gives
            // "F3".
            String d = "F" + mpw_function.decimals.ToString();
            foreach( sbyte kind in MpwObject.REAL_KINDS ){
                // The loop header has no increment: i advances only when the object stays, and the
                // count is re-read on each pass as removals change the kind.
                for( int i=0; i<s.mpw_object_get_kind_number(kind); ){
                    
                    MpwObject o=s.mpw_object_get_object(kind,i);
                    bool isok=false;
                    
                    String lvalue=ExtraNameParser.Apply(o,llist,d);     
                    String rvalue=ExtraNameParser.Apply(o, rlist,d);

                    // Null and empty values are treated alike. Both sides empty counts as a match
                    // and the object stays; one side empty fails without applying the operator.
                    if (String.IsNullOrEmpty(lvalue) || String.IsNullOrEmpty(rvalue))
                    {
                        if (String.IsNullOrEmpty(lvalue) && String.IsNullOrEmpty(rvalue)){ isok = true; }
                        if (!isok) 
                        {
                            if (!noninclusive) 
                            {
                                s.mpw_store_add_other(o);
                            }
                            s.mpw_store_remove(kind,i);
                        }
                        else
                        {
                            i++;
                        }
                        continue;
                    }
          

                    bool exceptionthrown=false;
                    double lnumber=0;
                    double rnumber=0;
                    // With -numbers, both values go through Double.Parse, which uses the current
                    // culture. If either parse fails, isok stays false and the object is dropped.
                    if(asnumber){
                        try{
                            lnumber=Double.Parse(lvalue);
                            rnumber=Double.Parse(rvalue);
                        }catch(Exception ){
                            exceptionthrown=true;
                        }
                    }
                    // Case folding uses ToLower for every operator except R, which gets
                    // RegexOptions.IgnoreCase instead. It runs after the number parse, so numeric
                    // comparisons are unaffected.
                    if( soperator!="R" && ignorecase ){
                        lvalue=lvalue.ToLower();
                        rvalue=rvalue.ToLower();
                    }
                    if(!exceptionthrown){
                        switch(soperator){
                            case "=": 
                                if(!asnumber){
                                    isok=lvalue.Equals(rvalue);
                                }else{
                                    isok=lnumber==rnumber;
                                }
                                break;
                            case "<": 
                                if(!asnumber){
                                    // String.Compare is culture-aware.
                                    isok= String.Compare(lvalue,rvalue)<0;
                                }else{
                                    isok=lnumber<rnumber;
                                }
                                break;
                            case ">": 
                                if(!asnumber){
                                    isok= String.Compare(lvalue,rvalue)>0;
                                }else{
                                    isok=lnumber>rnumber;
                                }
                                break;
                            case "<=": 
                                int z= String.Compare(lvalue,rvalue);
                                if(!asnumber){
                                    if( z<=0 ){
                                        isok=true;
                                    }
                                }else{
                                    isok=lnumber<=rnumber;
                                }
                                break;
                            case ">=": 
                                z= String.Compare(lvalue,rvalue);
                                if(!asnumber){
                                    if( z>=0 ){
                                        isok=true;
                                    }
                                }else{
                                    isok=lnumber>=rnumber;
                                }
                                break;
                            // The right value is the pattern and the left value is the input.
                            // Regex.IsMatch finds the pattern anywhere unless it is anchored, and
                            // any failure is rethrown as an exception that names the pattern.
                            case "R":
                                try{
                                    
                                       RegexOptions reo;
                                       if(ignorecase)
                                           reo=RegexOptions.IgnoreCase;
                                       else
                                           reo=RegexOptions.None;
                                    isok=Regex.IsMatch(lvalue,rvalue,reo);
                                }catch(Exception){
                                    throw new Exception(COMNAME + ": R: the right operand is not a valid regular expression: " + rvalue);
                                }
                                break;
                        }
                    }
                    // A failing object is first added to the other collection (unless
                    // -noninclusive) and then removed from its kind.
                    if(!isok){
                        if (!noninclusive)
                        {
                            s.mpw_store_add_other(o);
                        }
                        s.mpw_store_remove(kind,i);
                    }else{
                        i++;
                    }
                }
            }
            return 0;
        }
        
        private static bool IsValidRegex(string pattern)
        {
           if (string.IsNullOrEmpty(pattern)) return false;
            
           try 
           {
              Regex.Match("", pattern);
           }
           catch (ArgumentException) 
           {
              return false;
           }
           return true;
        }
    }
}
