/*
 * Copies chosen extras onto polylines and polygons whose filter extra matches a regular
 * expression, taking them from other objects that share an exact vertex position with them. Create
 * reads the ExtraName=RegexValue argument, and Parse sets the comparison type, the minimum or
 * maximum choice, the extra list and the neighbor option. Exec does the work in passes over a
 * sorted array of every vertex. Each matching object gets its extras from the coinciding
 * non-matching object whose first listed extra is smallest, or largest, under the chosen
 * comparison. With the neighbor option, matching objects that touch each other are grouped and
 * share one chosen set of extras, and the deleted flag serves as a temporary mark that Exec clears
 * before returning.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using MySql;
using MySql.Data;
using MySql.Data.MySqlClient;


namespace mp.wiz
{
    class mpw_set_by_coinciding:mpw_function
    {
        /// <summary>
        /// Because COMCHAR is empty, IsItsCommand also accepts an empty string.
        /// </summary>
        public static readonly string COMCHAR="";  
        public static readonly string COMNAME="set by coinciding";
        public static readonly string COMSTRING="-set_by_coinciding"; 
    
        /// <summary>
        /// Sets how values of the first listed extra are parsed and ordered; as_hex and as_dec both
        /// end up compared as 32-bit integers.
        /// </summary>
        enum comparetype {as_string,as_hex,as_dec,as_float};

        /// <summary>
        /// Name of the extra whose value is tested against regexvalue to pick destination objects.
        /// </summary>
        string   filterby;
        string   regexvalue;
        /// <summary>
        /// Extras copied from the chosen source. Its first entry is also the extra whose value is
        /// compared, and Create seeds it with the filter extra, so by default the compared extra
        /// and the filter extra are the same.
        /// </summary>
        List<string> extras=new List<string>();
        /// <summary>
        /// Defaults to as_string, the first enum member, when no comparison switch is given.
        /// </summary>
        comparetype ctype;
        /// <summary>
        /// True picks the source with the smallest value and false the largest; the later of
        /// -minimum and -maximum wins.
        /// </summary>
        bool setminimum=true;
        bool setneighbors=false;

        public mpw_set_by_coinciding(bool add):base(add)
        {            
        }
        
        public mpw_set_by_coinciding()
        {
        }
        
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
        
        /// <summary>
        /// Returns a new configured instance instead of changing this one. The argument is split at
        /// the first '=' only, so the pattern may itself contain '=': "Label=a=b" gives filter
        /// extra "Label" and pattern "a=b". A missing argument or an empty side throws.
        /// </summary>
        public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
        {
            base.Create(sw,arg,out parsed,decs);

            if (arg==null)
                throw new Exception(COMNAME+": requires an argument");
            string[] args=arg.Split(new char[] {'='},2);
            if (args.Length!=2 || args[0].Length==0 || args[1].Length==0)
                throw new Exception(COMNAME+": requires a prameter in this form: ExtraName=RegexValue");
            mpw_set_by_coinciding f=new mpw_set_by_coinciding();
            f.filterby=args[0];
            f.regexvalue=args[1];
            f.extras.Add(args[0]);
            parsed=PARSE_ARG_CONSUMED | PARSE_OK;
            return f;
        }
 
        /// <summary>
        /// Returns 1 for a recognised flag, 3 when the switch also uses its argument, and 0 for a
        /// switch it does not know; -extras without an argument returns PARSE_ARG_ERROR.
        /// </summary>
        public override int Parse(string sw,string arg)
        {
            int d=0;
            
            switch(sw)
            {
            case "-as_string":
                ctype=comparetype.as_string;
                d=1;
                break;
            case "-as_hex":
                ctype=comparetype.as_hex;
                d=1;
                break;
            case "-as_dec":
                ctype=comparetype.as_dec;
                d=1;
                break;
            case "-as_float":
                ctype=comparetype.as_float;
                d=1;
                break;
            case "-minimum":
                setminimum=true;
                d=1;
                break;
            case "-maximum":
                setminimum=false;
                d=1;
                break;
            case "-extras":
                if (arg==null)
                    return PARSE_ARG_ERROR;
                // The new list replaces the current one entirely, including the filter extra that
                // Create put first, so its first entry becomes the compared extra. Entries are
                // kept as given, with no trimming.
                string[] strs=arg.Split(new char[] {','});
                extras.Clear();;
                foreach (string s in strs)
                    extras.Add(s);
                d=3;
                break;
            case "-set_by_neighboring_too":
                setneighbors=true;
                d=1;
                break;
            }
            return d;
        }

        /// <summary>
        /// One vertex position tagged with the object it came from, so that sorting by position
        /// brings all vertices at the same point next to each other.
        /// </summary>
        struct node
        {
            public double x;
            public double y;
            public Polynode owner;
        
            /// <summary>
            /// Orders by x, then by y. Equality is exact, so vertices that differ only by rounding
            /// land in separate groups.
            /// </summary>
            public static int compare_by_position(node p1,node p2)
            {
                if (p1.x==p2.x)
                    if (p1.y==p2.y)
                        return (0);
                    else
                        if (p1.y>p2.y)
                            return (1);
                        else
                            return (-1); //p1.Y<p2.Y
                else
                    if (p1.x>p2.x)
                        return (1);
                    else
                        return (-1); //p1.x<p2.x
            }
            
            /// <summary>
            /// Same ordering as compare_by_position, written as an instance method; Exec sorts with
            /// the static one.
            /// </summary>
            public int Compare(node p1,node p2) 
            {
                if (p1.x==p2.x)
                    if (p1.y==p2.y)
                        return (0);
                    else
                        if (p1.y>p2.y)
                            return (1);
                        else
                            return (-1); //p1.Y<p2.Y
                else
                    if (p1.x>p2.x)
                        return (1);
                    else
                        return (-1); //p1.x<p2.x
                
            }
        }
    
        /// <summary>
        /// Holds one parsed extra value. Only the field matching ctype is filled: i for as_dec and
        /// as_hex, d for as_float, and s for as_string.
        /// </summary>
        struct ovalue
        {
            public string s;
            public int    i;
            public double d;
            public comparetype ctype;

            public ovalue(comparetype ct)
            {
                ctype=ct;
                i=0;
                d=0.0;
                s=null;
            }
        
            /// <summary>
            /// Parses v according to ctype and returns false when it cannot; as_string always
            /// succeeds. A "0x" or "0X" prefix is stripped before hex parsing, so "0x1F" and "1F"
            /// both give 31.
            /// </summary>
            public bool Store(string v)
            {
                switch (ctype)
                {
                case comparetype.as_string:
                    s=v;
                    break;
                case comparetype.as_dec:
                    if (!Int32.TryParse(v,out i))
                        return false;
                    break;
                case comparetype.as_hex:
                    if (v.StartsWith("0x") || v.StartsWith("0X"))
                        v=v.Substring(2);
                    if (!Int32.TryParse(v,NumberStyles.HexNumber,CultureInfo.InvariantCulture.NumberFormat,out i))
                        return false;
                    break;
                case comparetype.as_float:
                    if (!Double.TryParse(v,NumberStyles.Any,CultureInfo.InvariantCulture.NumberFormat,out d))
                        return false;
                    break;
                }
                return true;
            }
        
            public void Store(ovalue v)
            {
                i=v.i;
                d=v.d;
                s=v.s;
                ctype=v.ctype;
            }
            /// <summary>
            /// Starting point for a minimum search: no parsed integer or float compares greater
            /// than these. String mode has no such sentinel; s stays null, so StoreMin and StoreMax
            /// take the first value instead.
            /// </summary>
            public void InitMax()
            {
                i=Int32.MaxValue;
                d=Double.MaxValue;
            }
            public void InitMin()
            {
                i=Int32.MinValue;
                d=Double.MinValue;  
            }
            /// <summary>
            /// Keeps v when it is smaller than the current value, and returns the comparison of the
            /// current value against v. A return of 1 means v became the new minimum; a tie returns
            /// 0 and keeps the current value. Example for as_dec, starting from InitMax: storing 5
            /// returns 1 and keeps 5, then 3 returns 1 and keeps 3, then 7 returns -1 and keeps 3.
            /// </summary>
            public int StoreMin(ovalue v)
            {
                if (ctype==comparetype.as_string && s==null)
                {
                    Store(v);
                    return 0;
                }
                int a=Compare(this,v);
                if (a==1)
                    Store(v);
                return a;
            }
            /// <summary>
            /// Mirror of StoreMin: keeps v when it is larger, so a return of -1 means v became the
            /// new maximum.
            /// </summary>
            public int StoreMax(ovalue v)
            {
                if (ctype==comparetype.as_string && s==null)
                {
                    Store(v);
                    return 0;
                }
                int a=Compare(this,v);
                if (a==-1)
                    Store(v);
                return a;
            }
            /// <summary>
            /// Dispatches on this value's ctype, not on the arguments'. Numeric types yield -1, 0
            /// or 1; string mode uses String.CompareTo, which compares by the current culture.
            /// </summary>
            public int Compare(ovalue v1,ovalue v2)
            {
                switch (ctype)
                {
                case comparetype.as_string:
                    return v1.s.CompareTo(v2.s);
                case comparetype.as_dec:
                case comparetype.as_hex:
                    if (v1.i==v2.i)
                        return 0;
                    else
                        if (v1.i>v2.i)
                            return 1;
                        else
                            return -1;
                case comparetype.as_float:
                    if (v1.d==v2.d)
                        return 0;
                    else
                        if (v1.d>v2.d)
                            return 1;
                        else
                            return -1;
                }
                // Reached only when ctype holds a value outside the four enum members.
                throw new Exception("PROGRAM ERROR: ovalue.Compare: control reaches end of method");
            }
        }
        
        /// <summary>
        /// Works in stages. It collects and sorts every vertex, groups equal positions into source
        /// and destination sets, and copies extras from the best source to each destination. With
        /// the neighbor option it then spreads extras across touching destinations.
        /// </summary>
        public override int Exec(mpw_store s,run_result rr)
        {
            mpw_msgs.msg(COMNAME+": setting extras by coinciding polylines and polygons... ");
            
            int    p=0;
            int    m=0;
            node[] n=null;
            
            // compute overal # of nodes
            sbyte i;
            // The kind index doubles each step, so it visits polylines and then polygons only.
            // This relies on POLYGON_INT being twice POLYLINE_INT.
            for (i=MpwObject.POLYLINE_INT;i<=MpwObject.POLYGON_INT;i*=2)
                foreach (Polynode f in (i==MpwObject.POLYLINE_INT?s.polylines:s.polygons))
                    for (int c=0;c<f.num_contours;c++)
                    {
                        VertexList n1=f.contour[c];
                        // Counts vertices over every contour, so the array can be sized exactly
                        // before it is filled.
                        p+=n1.num_vertices;
                    }
            n=new node[p];

            // store list of all control points of all objects ... could be done above, but lets be readable
            p=0;
            // Second walk over the same objects in the same order, this time storing each vertex.
            for (i=MpwObject.POLYLINE_INT;i<=MpwObject.POLYGON_INT;i*=2)
                foreach (Polynode f in (i==MpwObject.POLYLINE_INT?s.polylines:s.polygons))
                    for (int c=0;c<f.num_contours;c++)
                    {
                        VertexList n1=f.contour[c];
                        for (int d=0;d<n1.num_vertices;d++)
                        {
                            n[p].x=n1.vertex[d].x;
                            n[p].y=n1.vertex[d].y;
                            // The fill order mirrors the counting loop, so p ends exactly at the
                            // array length.
                            n[p++].owner=f;
                        }
                    }

            // sort the array
            Array.Sort(n,node.compare_by_position);
        
            // iterate and compute set of pairs of each filtered object's neighbors and objects that can be used to set some extras to them
            Dictionary<Polynode,HashSet<Polynode>> hs=new Dictionary<Polynode,HashSet<Polynode>>();
            List<HashSet<Polynode>> neighbors=new List<HashSet<Polynode>>(); //we have to colect neighbors set after we are finished, because the filter may hit objects in any order of vertices
            // extras[0] is the compared extra, whether it came from Create or from -extras.
            string defextra=extras[0];
            p=0;
            // Each run of equal positions with at least two vertices is a point where objects
            // meet.
            while (p<n.Length)
            {
                // search for the last point with equal coordinates
                m=p+1;
                // Moves m past the run of vertices equal to n[p]; after the decrement, m is the
                // last index of the run. Example: positions A,A,A,B with p at 0 stop m at 3 and
                // leave it at 2, so the run is 0 to 2. At p 3, m stops at 4 and returns to 3, a
                // single vertex, which is skipped.
                while (m<n.Length && n[p].x==n[m].x && n[p].y==n[m].y)
                    m++;
                m--;
                // can we do something with the current node set (p-m) ?
                if (m>p && n[p].x==n[m].x && n[p].y==n[m].y)
                {
                    // yes, create a set of possible source and destination objects for the node set (supposing there are more different wpts with the coordinates)
                    HashSet<Polynode> sources=new HashSet<Polynode>();
                    HashSet<Polynode> dests=new HashSet<Polynode>();
                    // iterate the set of unsorted objects and select possible source and destination objects for extras copy
                    for (int j=p;j<=m;j++)
                    {
                        // An object whose filter extra matches is only ever a destination in this
                        // run, never a source. An object can appear several times in a run, for
                        // instance when a contour repeats a point; the sets keep it once.
                        bool store_as_destination=false;
                        string v=n[j].owner.GetExtra(filterby);
                        if (v!=null)
                            store_as_destination=Regex.IsMatch(v,regexvalue);
                        if (store_as_destination)
                        {
                            dests.Add(n[j].owner);
                        }
                        else
                        {
                            string vdefault=n[j].owner.GetExtra(defextra);
                            if (vdefault!=null)
                            {
                                ovalue ov=new ovalue(ctype);
                                // Only objects whose compared extra parses under ctype become
                                // sources, so the later comparisons never meet an unparsable
                                // source value.
                                if (ov.Store(vdefault))
                                    sources.Add(n[j].owner);
                            }
                        }
                    }
                    // store neighbors for twin object coloring
                    if (setneighbors && dests.Count>1)
                    {
                        // The set is stored by reference, and the merging step later grows it in
                        // place.
                        neighbors.Add(dests);
                    }
                    // store the possible source and destination objects into the dictionary
                    if (sources.Count!=0 && dests.Count!=0)
                    {
                        // A destination touching sources at several positions collects all of
                        // them, so the choice below runs over every source it meets.
                        foreach (Polynode f in dests)
                        {
                            HashSet<Polynode> hd;
                            // A new destination gets a copy of this run's sources, so later unions
                            // leave the run's own set unchanged.
                            if (!hs.TryGetValue(f,out hd))
                                hs.Add(f,new HashSet<Polynode>(sources));
                            else
                                hd.UnionWith(sources);
                        }
                    }
                }
                // Skips the whole run, so each position is handled once.
                p=m+1;
            }
        
            // destroy the points array, we should not need it anymore, the garbage collector can free it
            n=null;
            // m is reused as the counter reported at the end, and it is increased once for each
            // extra value written.
            m=0;
            
            // now we have to pick up the min or max object with conditions for all possible destination objects
            foreach (KeyValuePair<Polynode, HashSet<Polynode>> f in hs)
            {
                // omin starts from the opposite extreme, so the first source always replaces it.
                ovalue omin=new ovalue(ctype);
                Polynode minc=null;
                if (setminimum)
                    omin.InitMax();
                else
                    omin.InitMin();
                // find min for the given destination node
                foreach (Polynode c in f.Value)
                {
                    string v=c.GetExtra(defextra);
                    int    cmp=0;
                
                    ovalue ov=new ovalue(ctype);
                    // The result is not checked, because every source parsed when it was
                    // collected.
                    ov.Store(v);
                    if (setminimum)
                        cmp=omin.StoreMin(ov);
                    else
                        cmp=omin.StoreMax(ov);
                    // The first source is taken unconditionally. A later one replaces it only on a
                    // strict improvement (cmp 1 for minimum, -1 for maximum), so on ties the
                    // earliest in set order stays.
                    if (minc==null)
                        minc=c;
                    else
                        if ((setminimum && cmp==1) || (!setminimum && cmp==-1))
                            minc=c;
                }
            
                // copy min's extras to destination node
                if (minc!=null)
                    foreach (string e in extras)
                    {
                        string v=minc.GetExtra(e);
                        // Extras that the chosen source lacks are left unchanged on the
                        // destination.
                        if (v!=null)
                        {
                            f.Key.SetExtra(e,v);
                            // Here deleted only marks destinations that received extras, for the
                            // neighbor passes; Exec resets it to false for every polyline and
                            // polygon before returning.
                            if (setneighbors)
                                f.Key.deleted=true; // we need to mark objects with neighbors
                            m++;
                        }
                    }
            }
        
            // have all "neigbour" objects in the neigbors list, fix the extras for them
            if (setneighbors && neighbors?.Count>0)
            {
                foreach (HashSet<Polynode> si in neighbors)
                {
                    if (si.Count>1)
                    {
                        ovalue omin=new ovalue(ctype);
                        Polynode minc=null;
                        if (setminimum)
                            omin.InitMax();
                        else
                            omin.InitMin();
                        // find min for the given neighbor set
                        List<Polynode> nei_list=new List<Polynode>();
                        foreach (Polynode c in si)
                        {
                            // Only members that received extras from a source take part, and only
                            // they are overwritten below, so the group ends up with the extras of
                            // its best member.
                            if (c.deleted)
                            {
                                nei_list.Add(c);
                                string v=c.GetExtra(defextra);
                                int    cmp=0;
                    
                                ovalue ov=new ovalue(ctype);
                                ov.Store(v);
                                if (setminimum)
                                    cmp=omin.StoreMin(ov);
                                else
                                    cmp=omin.StoreMax(ov);
                                if (minc==null)
                                    minc=c;
                                else
                                    if ((setminimum && cmp==1) || (!setminimum && cmp==-1))
                                        minc=c;
                            }
                        }
                        // copy min's extras to all nodes
                        if (minc!=null)
                            foreach (Polynode c in nei_list)
                            {
                                if (c.deleted)
                                    foreach (string e in extras)
                                    {
                                        string v=minc.GetExtra(e);
                                        if (v!=null)
                                            c.SetExtra(e,v);
                                    }
                            }
                    }
                }
            }
            
            // set_by_neighboring_too implementation, all neighbors that have at least one node with corresponding twin object's extra, set that extra to all neighbors, need to be done by recurency (use standard unions)
            if (setneighbors)
            {
                // unify all nodes sets by repeated unionisation, merged sets are cleared to null
                for (int j=0;j<neighbors.Count-1;j++)
                {
                    // Merges every pair of sets that share an object until no two remaining sets
                    // overlap; absorbed sets become null.
                    HashSet<Polynode> n1=neighbors[j];
                    if (n1==null)
                        continue;
                    for (int k=j+1;k<neighbors.Count;k++)
                    {
                        HashSet<Polynode> n2=neighbors[k];
                        if (n2==null)
                            continue;
                        if (n1.Overlaps(n2))
                        {
                            n1.UnionWith(n2);
                            neighbors[k]=null;
                            // Restarts the inner scan at j+1, because the grown set may now
                            // overlap sets already passed. Example: with {A,B}, {C,D} and {B,C},
                            // the first scan skips {C,D} and merges {B,C}; the restart then merges
                            // {C,D}, giving {A,B,C,D}.
                            k=j;
                        }
                    }
                }
                // now repeat the operation that was done for neighbors only for the new unions
                foreach (HashSet<Polynode> si in neighbors)
                {
                    if (si!=null && si.Count>=2)
                    {
                        ovalue omin=new ovalue(ctype);
                        if (setminimum)
                            omin.InitMax();
                        else
                            omin.InitMin();
                        Polynode minc=null;
                        // Stays false when no marked member has the compared extra, and the group
                        // is then left as it is.
                        bool anyfound=false;
                        // find min for the given neighbor set
                        foreach (Polynode c in si)
                        {
                            // Unlike the first neighbor pass, this pass skips a member without the
                            // compared extra instead of comparing it.
                            if (c.deleted)
                            {
                                string v=c.GetExtra(defextra);
                                int    cmp=0;
                    
                                if (v!=null)
                                {
                                    ovalue ov=new ovalue(ctype);
                                    ov.Store(v);
                                    if (setminimum)
                                        cmp=omin.StoreMin(ov);
                                    else
                                        cmp=omin.StoreMax(ov);
                                    anyfound=true;
                                    if (minc==null)
                                        minc=c;
                                    else
                                        if ((setminimum && cmp==1) || (!setminimum && cmp==-1))
                                            minc=c;
                                }
                            }
                        }
                        // copy min's extras to all nodes
                        if (anyfound)
                            foreach (Polynode c in si)
                            {
                                // The chosen member's extras go to every member of the merged
                                // group, including members that had no coinciding source, and each
                                // write is counted.
                                foreach (string e in extras)
                                {
                                    string v=minc.GetExtra(e);
                                    if (v!=null)
                                    {
                                        c.SetExtra(e,v);
                                        m++;
                                    }
                                }
                            }
                    }
                }
                // recompute deleted fields to false for all 
                for (i=MpwObject.POLYLINE_INT;i<=MpwObject.POLYGON_INT;i*=2)
                    foreach (Polynode f in (i==MpwObject.POLYLINE_INT?s.polylines:s.polygons))
                        f.deleted=false;
            }
            
            // cleanup
            hs=null;
            // Reports m, the number of extra values written during the direct copy and the
            // merged-group pass.
            mpw_msgs.msg(" done, # of objects modified: "+m.ToString()+"\n");
            return 0;
        }
    }

}
