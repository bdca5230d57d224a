/*
 * Writes the objects of an mpw_store as OSM XML to a stream, and can also write a separate tag
 * mapping summary file. WriteStore drives the whole run. It loads a tab-separated table that maps
 * each object kind and type value to OSM tags, then opens the shared StreamWriter that every
 * write_ helper uses. It emits POIs as nodes, merges equal polyline and polygon vertices into
 * shared nodes, and emits ways and multipolygon relations. While writing, mapped tags are recorded
 * in the allow sets, which the summary step reads after the XML is closed, so that step must come
 * last.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace mp.wiz
{
    class OSMWriter
    {
        /// <summary>
        /// Name of the object extra that holds the type value used as the lookup key into dict.
        /// </summary>
        string typename;
        /// <summary>
        /// Created inside WriteStore over os; every write_ helper writes through it, so they only
        /// work during a WriteStore call.
        /// </summary>
        StreamWriter sw;
        Stream os;

        /// <summary>
        /// Path of the tab-separated type mapping table; null skips loading it, which leaves dict
        /// empty so no mapped tags are written.
        /// </summary>
        string mapfile = null;
        /// <summary>
        /// When false, relation members get an empty role attribute instead of inner or outer.
        /// </summary>
        bool writerole;
        /// <summary>
        /// Bit flags combined with OR in multipolygon_tagging, choosing which of inner ways, outer
        /// ways and the relation get the object's tags; for example 6 tags outer ways and the
        /// relation but not inner ways.
        /// </summary>
        public const ushort MultipolgonTagInner = 1;
        public const ushort MultipolgonTagOuter = 2;
        public const ushort MultipolgonTagRelation = 4;
        ushort multipolygon_tagging;
        /// <summary>
        /// Filled from mapfile by WriteStore; with ignorecase the type value part of each key is
        /// stored lower-cased.
        /// </summary>
        Dictionary< mapkey, List< mapvalue > > dict = new Dictionary< mapkey, List< mapvalue > >();
        HashSet< tagmap > poi_typemapallow = new HashSet< tagmap >(); // map used to translate the POIs to OSM tags
        HashSet< tagmap > way_typemapallow = new HashSet< tagmap >(); // map used to translate the polylines and polygons to OSM tags
        /// <summary>
        /// When true, type values from both the table and the objects are lower-cased, so lookups
        /// match without regard to case.
        /// </summary>
        bool ignorecase;
        /// <summary>
        /// With 6, each element gets version and timestamp attributes and a bound element is
        /// written.
        /// </summary>
        int version;
        /// <summary>
        /// Regex for object keys to write; null lets every key through, and an unanchored pattern
        /// matches anywhere in the key.
        /// </summary>
        string allowedkeys;
        /// <summary>
        /// Path of the summary file; null skips writing it.
        /// </summary>
        string tagmapping;
        string excludedfromtagmap = "^name$"; // name is always in the type mapping file
        /// <summary>
        /// Regex of keys whose summary entries get a zoom-appear attribute; null turns that off.
        /// </summary>
        string tagmap_zoomappear = null;
        /// <summary>
        /// Name of the object extra that supplies the zoom-appear value.
        /// </summary>
        string tagmap_zoomvalue = "zoom-appear";
        /// <summary>
        /// When true every element id and reference is negated on output, turning the internal
        /// negative counters into positive ids.
        /// </summary>
        bool positiveids;

/// <summary>
/// Only stores settings; nothing is read or written until WriteStore, and a null tagmapexclude,
/// tagmap_zoomappear or tagmap_zoomvalue keeps the field's default.
/// </summary>
public OSMWriter(Stream s, string tn, string mf, bool wr, ushort multipolygon_tagging, bool ignorec, int version, string allowedkeys, string tagmapping, string tagmapexclude, string tagmap_zoomappear, string tagmap_zoomvalue, bool positive_ids)
        {
            typename = tn;
            os = s;
            mapfile = mf;
            writerole = wr;
            this.multipolygon_tagging = multipolygon_tagging;
            ignorecase = ignorec;
            this.version = version;
            this.allowedkeys = allowedkeys;
            this.tagmapping = tagmapping;
            if( tagmapexclude != null )
                this.excludedfromtagmap = tagmapexclude;
            if( tagmap_zoomappear != null )
                this.tagmap_zoomappear = tagmap_zoomappear;
            if( tagmap_zoomvalue != null )
                this.tagmap_zoomvalue = tagmap_zoomvalue;
            positiveids = positive_ids;
        }

        /// <summary>
        /// Ampersands are replaced first so the ampersands of the entities added afterwards are not
        /// escaped again; for example a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c, and null passes
        /// through as null.
        /// </summary>
        string xml_replace(string s)
        {
            if( s == null )
                return null;
            else
                return s
                    .Replace( "&", "&amp;" )
                    .Replace( "\"", "&quot;" )
                    .Replace( "<", "&lt;" )
                    .Replace( ">", "&gt;" )
                    .Replace( "'", "&apos;" )
                    ;
        }

        /// <summary>
        /// Maps the first column of a table line to a kind constant; the match is exact and
        /// case-sensitive, and null or any other text throws.
        /// </summary>
        sbyte kindparser(string skind)
        {
            if( skind == null )
            {
                throw new Exception( "OsmIO: null kind string" );
            }
            else if( "POI".Equals( skind ) )
            {
                return MpwObject.POI_INT;
            }
            else if( "POLYLINE".Equals( skind ) )
            {
                return MpwObject.POLYLINE_INT;
            }
            else if( "POLYGON".Equals( skind ) )
            {
                return MpwObject.POLYGON_INT;
            }
            else
            {
                throw new Exception( "OsmIO: bad kind string: " + skind );
            }
        }

        /// <summary>
        /// The typevalue must be non-null, since its hash is combined with the kind's hash by XOR.
        /// </summary>
        struct mapkey                       // key used for mapping the Garmin types to OSM tagging
        {
            public sbyte kind; // the object kind
            public string typevalue; // the Garmin type value
            public override int GetHashCode()
            {
                return kind.GetHashCode() ^ typevalue.GetHashCode();
            }
            public bool Equals(mapkey other)
            {
                return kind == other.kind && this.typevalue.Equals( other.typevalue );
            }
        }

        /// <summary>
        /// One OSM key and value pair from a table line; a line may hold several.
        /// </summary>
        struct mapvalue                     // value used for mapping the Garmin types to OSM tagging
        {
            public string key;
            public string value;
        }

        /// <summary>
        /// Key and value pair recorded for the summary; kept in HashSets, so equal pairs collapse
        /// to one entry.
        /// </summary>
        struct tagmap                       // key used for mapping the Garmin types OSM tags
        {
            public string val;
            public string key;
        }

        bool checkdict(MpwObject o)
        { // return true if the object has associated an already known Garmin type to OSM type mapping
            if( o == null )
            {
                return false;
            }
            sbyte kind = o.kind;
            // An object with no type extra has no mapping.
            string typevalue = o.GetExtra( typename );
            if( typevalue == null )
            {
                return false;
            }
            if( ignorecase )
            {
                typevalue = typevalue.ToLower();
            }
            mapkey mk;
            mk.kind = kind;
            mk.typevalue = typevalue;
            List< mapvalue > mv;
            return dict.TryGetValue( mk, out mv );
        }

        /// <summary>
        /// Returns false and leaves mv untouched for a null object or a missing type extra;
        /// otherwise the dictionary lookup decides.
        /// </summary>
        bool getdict(MpwObject o, ref List< mapvalue > mv)
        { // return true and set mv if the object has associated an already known Garmin type to OSM type mapping
            if( o == null )
            {
                return false;
            }
            sbyte kind = o.kind;
            string typevalue = o.GetExtra( typename );
            if( typevalue == null )
            {
                return false;
            }
            if( ignorecase )
            {
                // Lower-casing here matches how keys were stored when the table was loaded with
                // ignorecase.
                typevalue = typevalue.ToLower();
            }
            mapkey mk;
            mk.kind = kind;
            mk.typevalue = typevalue;
            return dict.TryGetValue( mk, out mv );
        }

        // positiveids version
        void write_node(int id, double lat, double lon, bool closed)
        {
            // Internal ids count down from -1, and negating gives positive ids, for example -4
            // becomes 4.
            if( positiveids )
                id = -id;
            // closed makes the element self-closing, used for way vertices that carry no tags;
            // POIs pass false and close later with write_node_end. Coordinates have six decimals.
            sw.WriteLine( "<node id=\"" + id.ToString() + "\"" + (version == 6 ? " version=\"1\" timestamp=\"2000-01-01T00:00:00Z\"" : "" ) + " lat=\"" + lat.ToString( "F6" ) + "\" lon=\"" + lon.ToString( "F6" ) + "\"" + (closed ? "/" : "") + ">" );
        }

        void write_node_end()
        {
            sw.WriteLine( "</node>" );
        }

        void write_tag(string key, string value)
        {
            // Only the value is escaped; the key is written as given.
            value = xml_replace( value );
            sw.WriteLine( "<tag k=\"" + key + "\" v=\"" + value + "\"/>" );
        }

        /// <summary>
        /// Writes the table's tags for the object's kind and type value, and records each pair in
        /// the POI or way allow set so the summary lists it later.
        /// </summary>
        void write_type_param(MpwObject o)
        {
            List< mapvalue > mv = null;
            if( getdict( o, ref mv ) )
            {
                foreach( mapvalue v in mv )
                {
                    write_tag( v.key, v.value );
                    tagmap tmap;
                    tmap.key = v.key;
                    tmap.val = v.value;
                    if( o.kind == MpwObject.POI_INT )
                        poi_typemapallow.Add( tmap ); // mark the type as allowed
                    else
                        way_typemapallow.Add( tmap );
                }
            }
        }

        /// <summary>
        /// Writes the object's own key and value pairs, keeping only keys that pass the allowedkeys
        /// regex.
        /// </summary>
        void write_params(MpwObject o)
        {
            foreach( KeyValuePair< string, string > kv in o )
            {
                if( allowedkeys == null || Regex.IsMatch( kv.Key, allowedkeys ) )
                    write_tag( kv.Key, kv.Value );
            }
        }

        /// <summary>
        /// A POI is one node holding the mapped tags first and then its own tags.
        /// </summary>
        void write_poi(Point p, int id)
        {
            // position.y is passed as latitude and position.x as longitude, the same order the
            // bound box uses.
            write_node( id, p.position.y, p.position.x, false );
            write_type_param( p );
            write_params( p );
            write_node_end();
        }

        void write_end()
        {
            sw.WriteLine( "</osm>" );
        }

        // positiveids version
        void write_way(int id)
        {
            if( positiveids )
                id = -id;
            // Version 6 adds the same fixed version and timestamp attributes as nodes get.
            sw.WriteLine( "<way id=\"" + id.ToString() + "\"" + (version == 6 ? " version=\"1\" timestamp=\"2000-01-01T00:00:00Z\"" : "" ) + ">" );
        }

        void write_way_end()
        {
            sw.WriteLine( "</way>" );
        }

        // positiveids version
        void write_relation(int id)
        {
            if( positiveids )
                id = -id;
            sw.WriteLine( "<relation id=\"" + id.ToString() + "\"" + (version == 6 ? " version=\"1\" timestamp=\"2000-01-01T00:00:00Z\"" : "" ) + ">" );
        }

        void write_relation_end()
        {
            sw.WriteLine( "</relation>" );
        }

        // positiveids version
        void write_member(int refe, bool hole)
        {
            if( positiveids )
                refe = -refe;
            // Role is inner for a hole contour and outer otherwise, or empty when writerole is
            // off; members always refer to ways.
            sw.WriteLine( "<member type=\"way\" ref=\"" + refe.ToString() + "\" role=\"" + (writerole ? (hole ? "inner" : "outer" ) : "" ) + "\" />" );
        }

        // positiveids version
        void write_nd(int refe)
        {
            // References get the same negation as node ids, so they keep matching.
            if( positiveids )
                refe = -refe;
            sw.WriteLine( "<nd ref=\"" + refe.ToString() + "\"/>" );
        }

        /// <summary>
        /// One vertex of a polyline or polygon contour, addressed by object, contour index
        /// (element) and vertex index (nnode); id is the node id it is given.
        /// </summary>
        struct node
        {
            public MpwObject o;
            public int element;
            public int nnode;
            public int id;
            /// <summary>
            /// Set from insertion_id, one negative number per object, so it groups an object's
            /// vertices and later becomes the relation id.
            /// </summary>
            public int objid; // in fact it's contour number or -1
            /// <summary>
            /// Orders vertices by coordinate so equal positions become neighbours and can share one
            /// node id.
            /// </summary>
            public static int CompareCoo(node n1, node n2)
            {
                return VertexComparer.SCompare( n1.o.contour[n1.element].vertex[n1.nnode], n2.o.contour[n2.element].vertex[n2.nnode] );
            }
            /// <summary>
            /// Orders by kind, object, contour and vertex index, which restores each contour's
            /// vertex order and keeps an object's contours together; as objid counts down, later
            /// objects sort first within a kind.
            /// </summary>
            public static int CompareObj(node n1, node n2)
            {
                if( n1.o.kind < n2.o.kind )
                    return -1;
                if( n1.o.kind > n2.o.kind )
                    return +1;
                if( n1.objid < n2.objid )
                    return -1;
                if( n1.objid > n2.objid )
                    return +1;
                if( n1.element < n2.element )
                    return -1;
                if( n1.element > n2.element )
                    return +1;
                if( n1.nnode < n2.nnode )
                    return -1;
                if( n1.nnode > n2.nnode )
                    return +1;
                return 0;
            }
        }

        /// <summary>
        /// A polygon contour's way id and hole flag; the set of these for one polygon becomes the
        /// relation's members.
        /// </summary>
        struct wayid_hole
        {
            public int wayid;
            public bool hole;
        }

        const string fake_6 = " version=\"1\" timestamp=\"2000-01-01T00:00:00Z\"";

        /// <summary>
        /// operation selects the store's main lists and repository the others list; either, both or
        /// neither may be set. Returns the count of polyline and polygon vertices, repeated
        /// positions included, and closes the XML writer before the summary is written.
        /// </summary>
        public int WriteStore(mpw_store store, bool operation, bool repository)
        {
            // load the Garmin type to OSM tag mapping
            if( mapfile != null )
            {
                // Each line is read as UTF-8 and holds kind, type value, then one or more key and
                // value pairs, all separated by tabs.
                StreamReader sr = new StreamReader( new FileStream( mapfile, FileMode.Open, FileAccess.Read ), Encoding.UTF8 );
                string line;
                while( (line = sr.ReadLine()) != null )
                {
                    string[] fields = line.Split( '\t' );
                    // For example a line of six fields gives (6-2)/2 = 2 tag pairs, while three or
                    // five fields throw.
                    if( fields.Length < 4 || fields.Length % 2 != 0 )
                        throw new Exception( "OsmIO: bad osm map line: " + line );
                    mapkey mk;
                    mk.kind = kindparser( fields[0] );
                    mk.typevalue = ignorecase ? fields[1].ToLower() : fields[1];
                    List< mapvalue > mv = new List< mapvalue >();
                    for( int v = 0; v < (fields.Length - 2) / 2; v++ )
                    {
                        mapvalue mval;
                        mval.key = fields[2 + v * 2];
                        mval.value = fields[3 + v * 2];
                        mv.Add( mval );
                    }
                    // A repeated kind and type value makes Add throw; with ignorecase, values that
                    // differ only in case count as repeats.
                    this.dict.Add( mk, mv );
                }
                sr.Close();
            }
            // write points
            int pointctr = -1;
            // UTF8Encoding(false) writes no byte order mark before the declaration.
            sw = new StreamWriter( os, new UTF8Encoding( false ) );
            sw.WriteLine( "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" );
            // The version attribute is built as "0." plus version, for example 0.6.
            sw.WriteLine( "<osm version=\"0." + version + "\" generator=\"" + Version.getSignature() + "\">" );
            // write bound
            if( version == 6 )
            {
                // In version 6 the box covers the kinds actually exported: the three main kinds
                // with operation, and the others collection with repository.
                Bounds bounds = new Bounds( true );
                if( operation )
                {
                    bounds.Extend( store.bounds( MpwObject.POI_INT ) );
                    bounds.Extend( store.bounds( MpwObject.POLYLINE_INT ) );
                    bounds.Extend( store.bounds( MpwObject.POLYGON_INT ) );
                }
                if( repository )
                {
                    bounds.Extend( store.bounds_others() );
                }
                // The box lists minimum latitude, minimum longitude, maximum latitude and maximum
                // longitude, taking y as latitude.
                sw.WriteLine( "<bound box=\"" + bounds.min.y.ToString( "F6" ) + "," + bounds.min.x.ToString( "F6" ) + "," + bounds.max.y.ToString( "F6" ) + "," + bounds.max.x.ToString( "F6" ) + "\" origin=\"http://origin.example\"/>" );
            }
            // write points
            if( operation )
            {
            // POIs take node ids -1, -2 and so on; pointctr keeps counting, so with three POIs the
            // first way vertex id is -4.
            for( int i = 0; i < store.mpw_object_get_kind_number( MpwObject.POI_INT ); i++ )
            {
                Point p = (Point) store.mpw_object_get_object( MpwObject.POI_INT, i );
                write_poi( p, pointctr-- );
            }
            }
            if( repository )
            {
                // POIs in the others list continue the same id sequence.
                foreach( MpwObject o in store.others )
                {
                    if( o.kind == MpwObject.POI_INT )
                    {
                        write_poi( (Point) o, pointctr-- );
                    }
                }
            }
            // write the polylines and polygons
            // compute the total number of points
            int total = 0;
            // k starts at POLYLINE_INT and doubles until it passes POLYGON_INT.
            for( sbyte k = MpwObject.POLYLINE_INT; k <= MpwObject.POLYGON_INT; k *= 2 ) 
            {
                if( operation )
                {
                for( int i = 0; i < store.mpw_object_get_kind_number( k ); i++ ) 
                {
                    MpwObject o = store.mpw_object_get_object( k, i );
                    for( int j = 0; j < o.num_contours; j++ )
                        total += o.contour[j].num_vertices;
                }
                }
            }
            if( repository )
            {
                // Counts vertices of the non-POI objects in the others list; total sizes the node
                // array filled below, so both passes must pick the same objects.
                for( int i = store.others.Count, elem = 0; i-- > 0; elem++ )
                {
                    MpwObject o = store.others[elem];
                    if( o.kind != MpwObject.POI_INT )
                    {
                        for( int j = 0; j < o.num_contours; j++ )
                            total += o.contour[j].num_vertices;
                    }
                }
            }
            // With no polyline or polygon vertices no ways are written; the tag mapping summary
            // below still is.
            if( total != 0 )
            {
            // copy the polyline and polygon's points to an array, store the kind and contour number of the object = the way id without the offset
            node[] ns = new node[total];
            int count = 0;
            // One negative id per object, shared across kinds and the others list, so no two
            // objects share one and none is 0.
            int insertion_id = -1;
            for( sbyte k = MpwObject.POLYLINE_INT; k <= MpwObject.POLYGON_INT; k *= 2 )
            {
                if( operation )
                {
                for( int i = 0; i < store.mpw_object_get_kind_number( k ); i++ )
                {
                    MpwObject o = store.mpw_object_get_object( k, i );
                    for( int j = 0; j < o.num_contours; j++ )
                    {
                        VertexList vl = o.contour[j];
                        for( int p = 0; p < vl.num_vertices; p++ )
                        {
                            ns[count].o = o;
                            ns[count].element = j;
                            ns[count].nnode = p;
                            ns[count].objid = insertion_id;
                            count++;
                        }
                    }
                    // Decremented per object, not per contour, so all contours of an object share
                    // an objid.
                    insertion_id--;
                }
                }
            }
            if( repository )
            {
            for( int i = 0; i < store.num_others; i++ )
            {
                MpwObject o = store.others[i];
                if( o.kind != MpwObject.POI_INT )
                {
                    for( int j = 0; j < o.num_contours; j++ )
                    {
                        VertexList vl = o.contour[j];
                        for( int p = 0; p < vl.num_vertices; p++ )
                        {
                            ns[count].o = o;
                            ns[count].element = j;
                            ns[count].nnode = p;
                            ns[count].objid = insertion_id;
                            count++;
                        }
                    }
                    insertion_id--;
                }
            }
            }
            // sort the coordinates
            Array.Sort( ns, node.CompareCoo );
            // assign coordinate ids
            ns[0].id = pointctr;
            pointctr--;
            // After the coordinate sort, a vertex equal to its predecessor reuses its id,
            // otherwise it takes the next pointctr value; positions A, A, B get -4, -4, -5.
            for( int i = 1; i < total; i++ )
            {
                node n1 = ns[i];
                node n2 = ns[i-1];
                // Exact comparison of x and y, so only vertices at the very same position share a
                // node.
                if( n1.o.contour[n1.element].vertex[n1.nnode].x == n2.o.contour[n2.element].vertex[n2.nnode].x && n1.o.contour[n1.element].vertex[n1.nnode].y == n2.o.contour[n2.element].vertex[n2.nnode].y )
                {
                    ns[i].id = n2.id;
                }
                else
                {
                    ns[i].id = pointctr--;
                }
            }
            // write nodes
            int curid = 0;
            // Each distinct id is written once, since equal ids are adjacent after the sort and
            // curid starts at 0, which no assigned id equals.
            foreach( node n in ns )
            {
                if( curid != n.id )
                {
                    write_node( n.id, n.o.contour[n.element].vertex[n.nnode].y, n.o.contour[n.element].vertex[n.nnode].x, true );
                    curid = n.id;
                }
            }
            // sort the array by object
            Array.Sort( ns, node.CompareObj );
            // write objects
            node curp = ns[0];
            // Way ids have their own counter from -1, apart from node ids.
            int wayctr = -1;
            // Collects the contour ways of the polygon being written; it is cleared after each
            // polygon.
            HashSet< wayid_hole > ways = new HashSet< wayid_hole >();
            // Sentinel fed after the last vertex; as no real objid is 0, it forces the last object
            // to be closed and then stops the loop.
            node dummy = new node();
            dummy.objid = 0;
            // Node id of the current polygon contour's first vertex, written again to close the
            // ring.
            int firstnodeid = 0;
            // The first way is opened before the loop; at i = 0 the first vertex matches curp and
            // is only written as an nd.
            write_way( wayctr );
            if( ns[0].o.kind == MpwObject.POLYGON_INT )
            {
                wayid_hole wh;
                wh.wayid = wayctr;
                wh.hole = ns[0].o.contour[ns[0].element].hole;
                ways.Add( wh );
                firstnodeid = ns[0].id;
            }
            wayctr--;
            // Runs one step past the array so the sentinel can close the final object.
            for( int i = 0; i <= total; i++ )
            {
                node p = (i < total) ? ns[i] : dummy;
                // A new object begins, so the previous one is finished first.
                if( curp.objid != p.objid )
                {
                    // A polyline, or a polygon with one contour, ends as a plain tagged way; a
                    // polygon with several contours ends its last way and gains a multipolygon
                    // relation.
                    if( ways.Count == 1 || curp.o.kind == MpwObject.POLYLINE_INT ) {
                        // firstnodeid holds the node id of the contour's first vertex, so writing it
                        // again closes the ring, as OSM requires for areas.
                        if( curp.o.kind == MpwObject.POLYGON_INT )
                            write_nd( firstnodeid );
                        write_type_param( curp.o );
                        write_params( curp.o );
                        write_way_end();
                    } else {
                        // Closes the last contour's ring; its tags follow the inner and outer
                        // bits, judged by that contour's hole flag.
                        write_nd( firstnodeid );
                        bool hole = curp.o.contour[curp.element].hole;
                        if( hole && ( multipolygon_tagging & MultipolgonTagInner ) != 0
                         || !hole && ( multipolygon_tagging & MultipolgonTagOuter ) != 0 )
                        {
                            write_type_param( curp.o );
                            write_params( curp.o );
                        }
                        write_way_end();
                        // The relation takes the object's objid as its id and lists every
                        // collected contour way with its role.
                        write_relation( curp.objid );
                        foreach( wayid_hole wh in ways )
                        {
                            write_member( wh.wayid, wh.hole );
                        }
                        write_tag( "type", "multipolygon" );
                        // With the relation bit the tags also go on the relation; a value of 4
                        // alone puts them only there.
                        if( (multipolygon_tagging & MultipolgonTagRelation ) != 0 ) {
                            write_type_param( curp.o );
                            write_params( curp.o );
                        }
                        write_relation_end();
                    }
                    if( curp.o.kind == MpwObject.POLYGON_INT )
                        ways.Clear();
                    // The sentinel stops the loop here, before its null object is read.
                    if( p.objid == 0 )
                        break;
                    // Opens the first way of the next object and, for a polygon, starts collecting
                    // its contours.
                    write_way( wayctr );
                    if( p.o.kind == MpwObject.POLYGON_INT )
                    {
                        wayid_hole wh;
                        wh.wayid = wayctr;
                        wh.hole = p.o.contour[p.element].hole;
                        ways.Add( wh );
                        firstnodeid = p.id;
                    }
                    wayctr--;
                }
                else if( curp.element != p.element )
                {
                    // Same object, new contour: each polyline contour becomes its own fully tagged
                    // way, while a polygon contour closes its ring and takes tags only per the
                    // inner and outer bits.
                    if( curp.o.kind == MpwObject.POLYLINE_INT ) {
                        write_type_param( curp.o );
                        write_params( curp.o );
                    }
                    if( curp.o.kind == MpwObject.POLYGON_INT )
                    {
                        write_nd( firstnodeid );
                        bool hole = curp.o.contour[curp.element].hole;
                        if( hole && ( multipolygon_tagging & MultipolgonTagInner ) != 0
                         || !hole && ( multipolygon_tagging & MultipolgonTagOuter ) != 0 )
                        {
                            write_type_param( curp.o );
                            write_params( curp.o );
                        }
                    }
                    write_way_end();
                    write_way( wayctr );
                    if( p.o.kind == MpwObject.POLYGON_INT )
                    {
                        wayid_hole wh;
                        wh.wayid = wayctr;
                        wh.hole = p.o.contour[p.element].hole;
                        ways.Add( wh );
                        firstnodeid = p.id;
                    }
                    wayctr--;
                }
                // Every vertex, the first of each contour included, is written by its shared node
                // id.
                write_nd( p.id );
                curp = p;
            }
            }
            write_end();
            // Closing the writer also closes the stream it wraps.
            sw.Close();
            // -- write the tagmapping
            if( tagmapping != null )
            {
                // Pairs seen on POIs and on lines and polygons, plus the first zoom-appear value
                // found for each pair.
                HashSet< tagmap > tocheck_poi = new HashSet< tagmap >();
                HashSet< tagmap > tocheck_poly = new HashSet< tagmap >();
                Dictionary< tagmap, string > zoomappear_poi = new Dictionary< tagmap,string>();
                Dictionary< tagmap, string > zoomappear_poly = new Dictionary< tagmap,string>();
                if( repository )
                {
                    foreach( MpwObject o in store.others ) // also the "POLYLINIA" and "POLYGONY" (the unknown types)
                    {
                        // Only the three main kinds are summarised; other kinds in the others list
                        // are skipped.
                        if( o.kind == MpwObject.POI_INT || o.kind == MpwObject.POLYLINE_INT || o.kind == MpwObject.POLYGON_INT )
                        {
                        foreach( KeyValuePair< string, string > kv in o )
                        {
                            // Keys matching excludedfromtagmap, by default exactly name, never
                            // reach the summary from object tags.
                            if( Regex.IsMatch( kv.Key, excludedfromtagmap ) )
                                continue;
                            tagmap tmap;
                            tmap.key = kv.Key;
                            tmap.val = kv.Value;
                            if( allowedkeys == null || Regex.IsMatch( kv.Key, allowedkeys ) )
                            {
                                if( o.kind == MpwObject.POI_INT )
                                    tocheck_poi.Add( tmap );
                                else
                                    tocheck_poly.Add( tmap );
                                string zooma = null; // the "zoom-appear" value of this type
                                if( tagmap_zoomappear != null && Regex.IsMatch( tmap.key, tagmap_zoomappear ) )
                                { // it's a zoom-appear key
                                    // The zoom value comes from the object's extra named by
                                    // tagmap_zoomvalue, not from the tag, and objects lacking it
                                    // add no zoom entry.
                                    if( (zooma = o.GetExtra( tagmap_zoomvalue )) != null )
                                    { // and the object contained the zoom-appear value
                                        Dictionary< tagmap, string > dict = ( o.kind == MpwObject.POI_INT ) ? zoomappear_poi : zoomappear_poly;
                                        // The first value wins; a later object with the same pair
                                        // and another zoom value does not replace it.
                                        if( !dict.ContainsKey( tmap ) ) // ... a POI can contain polyline/polygon types and vice-versa
                                            dict.Add( tmap, zooma );
                                    }
                                }
                            }
                        }
                        }
                    }
                }
                // Same collection for the main lists, over the kinds in REAL_KINDS.
                if( operation )
                {
                    foreach( sbyte kind in MpwObject.REAL_KINDS )
                    {
                        for( int i = 0; i < store.mpw_object_get_kind_number( kind ); i++ )
                        {
                            MpwObject o = store.mpw_object_get_object( kind, i );
                            foreach( KeyValuePair< string, string > kv in o )
                            {
                                if( Regex.IsMatch( kv.Key, excludedfromtagmap ) )
                                    continue;
                                tagmap tmap;
                                tmap.key = kv.Key;
                                tmap.val = kv.Value;
                                if( allowedkeys == null || Regex.IsMatch( kv.Key, allowedkeys ) )
                                {
                                    if( o.kind == MpwObject.POI_INT )
                                        tocheck_poi.Add( tmap );
                                    else
                                        tocheck_poly.Add( tmap );
                                    string zooma = null;
                                    if( tagmap_zoomappear != null && Regex.IsMatch( tmap.key, tagmap_zoomappear ) )
                                    {
                                        if( (zooma = o.GetExtra( tagmap_zoomvalue )) != null )
                                        {
                                            Dictionary< tagmap, string > dict = ( o.kind == MpwObject.POI_INT ) ? zoomappear_poi : zoomappear_poly;
                                            if( !dict.ContainsKey( tmap ) ) // ... a POI can contain polyline/polygon types and vice-versa
                                                dict.Add( tmap, zooma );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Table pairs are added without the allowedkeys or excludedfromtagmap checks, and
                // only exist because the XML pass filled the allow sets.
                foreach( tagmap tmap in poi_typemapallow )
                {
                    tocheck_poi.Add( tmap ); // ... the POIs that are known and have the mapping allowed
                }
                foreach( tagmap tmap in way_typemapallow )
                {
                    tocheck_poly.Add( tmap ); // ... the lines/polys that are known and have the mapping allowed
                }
                
                // No file is created when both sets are empty.
                if( tocheck_poi.Count > 0 || tocheck_poly.Count > 0 )
                {
                // Overwrites any existing file and writes UTF-8.
                StreamWriter tw = new StreamWriter( tagmapping, false, Encoding.UTF8 );
                if( tocheck_poi.Count > 0 )
                {
                    tw.WriteLine( "<pois>" );
                    foreach( tagmap tmap in tocheck_poi )
                    {
                        // Each line carries the key, the escaped value and any recorded
                        // zoom-appear value; line order follows HashSet enumeration, not input
                        // order.
                        tw.WriteLine( "<osm-tag key=\"" + tmap.key + "\" value=\"" + xml_replace( tmap.val ) + (zoomappear_poi.ContainsKey( tmap ) ? ( "\" zoom-appear=\"" + xml_replace( zoomappear_poi[tmap] ) ?? "" ) : "" ) + "\"/>" );
                    }
                    tw.WriteLine( "</pois>" );
                }
                if( tocheck_poly.Count > 0 )
                {
                    tw.WriteLine( "<ways>" );
                    foreach( tagmap tmap in tocheck_poly )
                    {
                        // Same line format as the POI section, using the way sets.
                        tw.WriteLine( "<osm-tag key=\"" + tmap.key + "\" value=\"" + xml_replace( tmap.val ) + (zoomappear_poly.ContainsKey( tmap ) ? ( "\" zoom-appear=\"" + xml_replace( zoomappear_poly[tmap] ) ?? "" ) : "" ) + "\"/>" );
                    }
                    tw.WriteLine( "</ways>" );
                }
                tw.Close();
                }
            }
            // --
            return total;
        }
    }
}
