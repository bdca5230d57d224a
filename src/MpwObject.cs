/*
 * Base of the map objects. It holds a kind flag, a detail level and named string extras, and gives
 * no-geometry defaults that Point and Polynode override. Extra names are interned in two static
 * dictionaries shared by all instances, mapping each name to a ushort id and back, while each
 * object stores only id-to-value pairs. Ids are never released, so enumeration turns an object's
 * ids back into names through the shared table. Kinds are single-bit flags that combine into masks
 * such as KIND_POLYNODE.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
	public class MpwObject : IEnumerable<KeyValuePair<string, string>>
	{
		/// <summary>
		/// Valid levels run from 0 to 9; NOLEVELS is the unset value that init stores and the level
		/// setter rejects.
		/// </summary>
		public const sbyte NOLEVELS = -1;
		public const sbyte MINLEVELS = 0;
		public const sbyte MAXLEVELS = 9;

		/// <summary>
		/// Real kinds are powers of two from 1 to 32, so KIND_POLYNODE equals 6; ERROR, ALL and
		/// NONE lie outside that bit set.
		/// </summary>
		public const sbyte ERROR_INT = -2;
		public const sbyte ALL_INT = -1;
		public const sbyte NONE_INT = 0;
		public const sbyte POI_INT = 1;
		public const sbyte POLYLINE_INT = 2;
		public const sbyte POLYGON_INT = 4;
		public const sbyte RASTER_INT = 8;
		public const sbyte OTHER_INT = 16;
		public const sbyte HEADER_INT = 32;
		public const sbyte KIND_POLYNODE = POLYLINE_INT | POLYGON_INT;
		public const string POI_STR = "POI";
		public const string POLYLINE_STR = "POLYLINE";
		public const string POLYGON_STR = "POLYGON";
		public const string HEADER_STR = "HEADER";

		/// <summary>
		/// Single-letter codes exist only for the three geometric kinds; NONE, HEADER and the rest
		/// have none.
		/// </summary>
		private static Dictionary<sbyte, string> kind2code = new Dictionary<sbyte,string> { { POI_INT, "P" }, { POLYLINE_INT, "L" }, { POLYGON_INT, "G" } };
		private static Dictionary<string, sbyte> code2kind = new Dictionary<string, sbyte> { {  "P", POI_INT }, {"L", POLYLINE_INT }, {"G", POLYGON_INT } };
		/// <summary>
		/// extra_keys maps a name to its id and extra_codes maps the id back; SetExtra grows both
		/// together and nothing removes entries.
		/// </summary>
		private static Dictionary<ushort, string> extra_codes = new Dictionary<ushort, string>();
		private static Dictionary<string, ushort> extra_keys = new Dictionary<string, ushort>();
		public static readonly sbyte[] REAL_KINDS = new sbyte[]{POI_INT, POLYLINE_INT, POLYGON_INT};

		/// <summary>
		/// Walks ALL, NONE, POI, POLYLINE, POLYGON, RASTER, OTHER, HEADER by doubling from POI on;
		/// after HEADER (32) it returns ERROR_INT. Example: 4 gives 8.
		/// </summary>
		public static sbyte NextKind(sbyte k) {
			if( k == ALL_INT ) return NONE_INT;
			else if( k == NONE_INT ) return POI_INT;
			else if( k < HEADER_INT ) return (sbyte)(k*2);
			else return ERROR_INT;
		}

		/// <summary>
		/// Only exact, case-sensitive matches of the three names give a kind; HEADER_STR is not
		/// accepted here.
		/// </summary>
		public static sbyte ParseRealKind(string kname)
		{
			if( kname == null ) return ERROR_INT;
			if( POI_STR.Equals(kname) ) return POI_INT;
			if( POLYLINE_STR.Equals(kname) ) return POLYLINE_INT;
			if( POLYGON_STR.Equals(kname) ) return POLYGON_INT;
			return ERROR_INT;
		}

		private Dictionary<ushort,string> Pextras;

		protected sbyte Pkind;
		protected sbyte Plevel;

		public string code {
			get {
				string ret;
				// TryGetValue leaves ret null for kinds without a code, so NONE and HEADER objects
				// report a null code.
				kind2code.TryGetValue(kind, out ret);
				return ret;
			}
		}

		
		public static sbyte getKind(string code) {
			sbyte ret = NONE_INT;
			// On a miss TryGetValue writes default(sbyte), which is 0, so an unknown code yields
			// NONE_INT.
			code2kind.TryGetValue(code, out ret);
			return ret;
		}

		public static string kindname(int kind)
		{
			switch( kind ){
				case ALL_INT:
					return "all";
				case NONE_INT:
					return "none";
				case POI_INT:
					return "point";
				case POLYLINE_INT:
					return "polyline";
				case POLYGON_INT:
					return "polygon";
				case RASTER_INT:
					return "raster";
				case OTHER_INT:
					return "other";
				case HEADER_INT:
					return "header";
				default:
					return "unknown";
			}
		}

		/** Object kind defines functionality
			NONE_INT is an undefined object yet (parser signal)
			POI_INT is a simple one-vertex object
			POLYLINE_INT is a multi-vertex object which supports fitting
			POLYGON_INT is a multi-vertex, hole supported object which supports fitting and clipping
		*/
		public sbyte kind {
			get {
				return Pkind;
			}
			set {    
				// NONE_INT, RASTER_INT and OTHER_INT are rejected; NONE is stored only by writing
				// Pkind directly, as init does.
				if( value != POI_INT && value != POLYLINE_INT && value != POLYGON_INT && value != HEADER_INT )
					throw new Exception("MpwObject: invalid kind");
				Pkind = value;
			}
		}

		/** A level defines map detail. NOLEVELS means no level. 9 is the most detailed map.*/
		public sbyte level {
			get{
				return Plevel;
			}
			set {
				// Anything outside 0..9, including NOLEVELS, throws; NOLEVELS is stored only by
				// writing Plevel directly.
				if( value < MINLEVELS || value > MAXLEVELS )
					throw new Exception("MpwObject: invalid level");
				Plevel = value;
			}
		}
		
		public virtual Bounds bounds {
			get {
				return new Bounds(true);
			}
		}

		public virtual Bounds CalculateBounds()
		{
			return new Bounds(true);
		}

		private void init()
		{
			Pextras   = new Dictionary<ushort,string>();
			Pkind     = NONE_INT;
			Plevel    = NOLEVELS;
		}

		public MpwObject()
		{
			init();
		}

		public MpwObject(MpwObject sample)
		{
			init();
			// Kind and level are copied through the fields, skipping setter checks, so NONE or
			// NOLEVELS carry over. Extras are copied as raw ids into the fresh, empty dictionary.
			if( null != sample ) {
				Pkind     = sample.Pkind;
				Plevel    = sample.Plevel;
				SetExtra(sample);
			}
		}

		/** Returns if the given key exists in extras */
		public bool IsExtra(string index)
		{
			// A key stored with a null value also reports false.
			string value = GetExtra(index);
			return value != null;
		}

		/** Returns the request extra or null */
		public string GetExtra(string index)
		{
			string ret;
			ushort extra_key;
			if(!extra_keys.TryGetValue(index, out extra_key))
				return null;
			if(Pextras.TryGetValue(extra_key, out ret))
				return ret;
			return null;
		}

		/** Adds value to existing extra with separator, or creates new extra entry,
		 * if it does not exist ( extra remains unchanged if value is empty) */
		public void AddToExtra(string name, string value, string separator = null)
		{
			// get current value
			string current = GetExtra(name);
			// An existing empty value is replaced, not joined. Example: current "a", value "b",
			// separator ";" gives "a;b"; a null separator gives "ab".
			if (!String.IsNullOrEmpty(current))
				value = current + (separator == null ? "" : separator) + value;
			SetExtra(name, value); // add or duplicate
		}

		public void SetExtra(string key, string value)
		{
			ushort ikey;
			if (!extra_keys.TryGetValue(key, out ikey))
			{ // extra key does not exist
				// A new id is the registry size at first use, so the first name gets 0;
				// registration stops at 65535 names.
				if (extra_keys.Count >= ushort.MaxValue) throw new Exception("MpwObject: fatal error: extra key count overflow");
				ikey = (ushort)extra_keys.Count;
				extra_keys.Add(key, ikey);
				extra_codes.Add(ikey, key);
			}
			else if(Pextras.ContainsKey(ikey)) // extra ket exists, extra may exists
				Pextras.Remove(ikey);
			// add extra
			Pextras.Add(ikey, value);
		}

		public void RemoveExtra(string key)
		{
			ushort ikey;
			if (!extra_keys.TryGetValue(key, out ikey))
			{ // extra key does not exist
				return;
			}
			// The id stays registered for all objects; only this object's value is removed.
			Pextras.Remove(ikey);
		}

		public void ClearExtras() {
			if( Pextras != null )
				Pextras.Clear();
		}

		public int ExtraCount
		{
			get
			{
				if (Pextras == null) return 0;
				else return Pextras.Count;
			}
		}

		IEnumerator<KeyValuePair<string,string>> IEnumerable<KeyValuePair<string,string>>.GetEnumerator(){
			// Names come back through the shared table; an id absent there throws during
			// enumeration.
			foreach( KeyValuePair<ushort,string> kvp in Pextras ){
				string retkey;
				if (extra_codes.TryGetValue(kvp.Key, out retkey))
				{
					KeyValuePair<string, string> ret = new KeyValuePair<string, string>(retkey, kvp.Value);
					yield return ret;
				}
				else
				{
					throw new Exception("MpwObject: error: extra code was not found: " + kvp.Key.ToString());
				}
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			foreach (KeyValuePair<ushort, string> kvp in Pextras)
			{
				string retkey;
				if (extra_codes.TryGetValue(kvp.Key, out retkey))
				{
					KeyValuePair<string, string> ret = new KeyValuePair<string, string>(retkey, kvp.Value);
					yield return ret;
				}
				else
				{
					throw new Exception("MpwObject: error: extra code was not found: " + kvp.Key.ToString());
				}
			}
		}

		public void SetExtra(MpwObject other){
			// Add throws if this object already holds one of the other object's ids, so the target
			// must be empty or disjoint, as in the copy constructor.
			foreach( KeyValuePair<ushort, string> extra in other.Pextras ){
				Pextras.Add(extra.Key, extra.Value);
			}
		}

		public void ConcatExtra(string key, string value, string delimiter)
		{
			// Null or empty values are ignored. With delimiter ";", stored "a" plus "x" gives
			// "a;x", but stored "" plus "x" gives "x".
			if (value == null || value.Equals(""))
				return;
			ushort extra_key;
			if(!extra_keys.TryGetValue(key, out extra_key)){
				SetExtra(key, value);
				return;
			}
			string ret = null;
			if(!Pextras.TryGetValue(extra_key, out ret)){
				Pextras.Add(extra_key, value);
				return;
			}
			if (!ret.Equals(""))
				value = delimiter + value;
			Pextras[extra_key] = ret+value;
		}

		public virtual bool IsEmpty()
		{
			// At this level only headers count as non-empty; subclasses decide by their geometry.
			if( kind == HEADER_INT )
				return false;
			return true;
		}

		/// <summary>
		/// Base defaults describe an object without geometry: null split, no contours, MaxValue
		/// distance, zero nodes and vertices, never equal in geometry.
		/// </summary>
		public virtual Dictionary<sbyte, MpwObject> SplitByLevels()
		{
			return null;
		}
		
		/** number of contours */
		public virtual int num_contours {
			get {
				return 0;
			}
		}
		/** returns VertexList if contour */
		public virtual FastRemoveList<VertexList> contour {
			get {
				return null;
			}
		}

		public virtual double Distance(Vertex v, bool ignore_pip)
		{
			return double.MaxValue;
		}

		public virtual int NodeCount()
		{
			return 0;
		}

		public virtual bool CompareGeom(MpwObject other)
		{
			return false;
		}

		public virtual int num_vertices {
			get {
				return 0;
			}
		}
	}
}
