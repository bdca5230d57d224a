/*
 * Writes the store's objects that carry a usable id into a MySQL database, replacing stored rows
 * for the same ids and country. Rows written in the current turn or a later one are kept. Exec
 * gathers the ids through makeosmid and loads them into a temporary table to find those already
 * stored at this turn or later. Then, inside one transaction, it deletes the remaining ids'
 * objects, props and nodes rows and inserts fresh rows. insertExtras writes props rows through a
 * property key table that is loaded on first use.
 */
using System;
using System.Collections.Generic;
using MySql.Data;
using MySql.Data.MySqlClient;

using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Data;

namespace mp.wiz
{
	class mpw_osminsert : mpw_function
	{
		const string COMSTRING = "-osminsert";
		const string COMNAME = "osminsert";

		int turn;
		string connstr;
		byte country_id;
		/// <summary>
		/// Maps object kind to property key name and propkey_id; it stays null until the first
		/// insertExtras call and is then reused for every later object.
		/// </summary>
		Dictionary<sbyte,Dictionary<string,int>> extraids;

		string idextra = "id";
		int maxextrasize = 100;
		/// <summary>
		/// Supplies makeosmid's last decimal digit, with the row chosen by the id's first letter
		/// (n, w, r) and the column by object kind (POI, polyline, polygon).
		/// </summary>
		public readonly int[,] osmid_digits = new int[,] {{1,2,3},{4,5,6},{7,8,9}};

		public mpw_osminsert(bool add) : base(add) {}
		public mpw_osminsert() : base() {}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals(COMSTRING)) return true;
			
			return false;
		}

		public override bool IsLevelDependant()
		{
			return false;
		}

		public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
		{
			base.Create(sw, arg, out parsed, decs);
			
			if (arg == null) throw new Exception("osminsert: requires a connection string");
			
			mpw_osminsert f = new mpw_osminsert();
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			
			f.connstr = arg;
			
			return f;
		}

		/// <summary>
		/// Each option takes an argument and returns 3 when handled, or 0 for an unknown switch.
		/// turn and maxextrasize accept zero, and country must fit in a byte.
		/// </summary>
		public override int Parse(string sw, string arg)
		{
			int added = 0;
			switch (sw) {
				case "-idextra":
					if (arg == null) throw new Exception("osminsert: idextra requires an extra name as parameter");
					idextra = arg;
					added = 3;
					break;
				case "-turn":
					int tmp;
					if (arg == null || !ParseHelper.test_int(arg,out tmp) || tmp < 0) 
						throw new Exception("osminsert: turn requires a positive integer");
					turn = tmp;
					added = 3;
					break;
				case "-maxextrasize":
					int tmp2;
					if (arg == null || !ParseHelper.test_int(arg,out tmp2) || tmp2 < 0) 
						throw new Exception("osminsert: maxextrasize requires a positive integer");
					maxextrasize = tmp2;
					added = 3;
					break;
				case "-country":
					uint tmp3;
					if (arg == null || !ParseHelper.test_uint(arg,out tmp3) || tmp3 > 255) 
						throw new Exception("osminsert: country requires a positive integer");
					country_id = (byte)tmp3;
					added = 3;
					break;
			}
			return added;
		}

		/// <summary>
		/// Returns long.MinValue when the extra is missing, is shorter than three characters,
		/// starts with something other than n, w or r, or has no number from its third character
		/// on; the second character is skipped. Example: a polyline id starting with w with 123
		/// from the third character gives 123*10 + osmid_digits[1,1] = 1235. A kind not listed uses
		/// column 0.
		/// </summary>
		long makeosmid(MpwObject o,ref int l)
		{
			string s = o.GetExtra(idextra);
			if (s == null || s.Length < 3) 
				return long.MinValue;
			l = s.Length;
			int kind = 0, osm = 0;
			long id = 0;
			switch (s[0]) {
				case 'n': osm = 0; break;
				case 'w': osm = 1; break;
				case 'r': osm = 2; break;
				default: return long.MinValue;
			}
			if (!ParseHelper.test_long(s.Substring(2),out id)) return long.MinValue;

			switch(o.kind) {
				case MpwObject.POI_INT: kind = 0; break;
				case MpwObject.POLYLINE_INT: kind = 1; break;
				case MpwObject.POLYGON_INT: kind = 2; break;
			}

			return id * 10 + osmid_digits[osm,kind];
		}

		/// <summary>
		/// Returns the affected row count. Any failure is rethrown with the elapsed whole seconds,
		/// the SQL text and the inner exception text.
		/// </summary>
		int ExecuteNonQuery(MySqlCommand cmd)
		{
            int affected=-1;
            Stopwatch sw = new Stopwatch();
            
            try {
	            sw.Start();
				affected = cmd.ExecuteNonQuery();
	            sw.Stop();
            }
            catch(Exception e) {
	            sw.Stop();
	            throw new Exception("Timeout (" + (sw.ElapsedMilliseconds/1000) + ") : " + "ExecuteNonQuery(" + cmd.CommandText + ")\n" + e.ToString() + "\n" + e.StackTrace);
            }
            return affected;
		}

		string EncodeMySqlString(string value)
		{
			return MySqlHelper.EscapeString(value);
		}

		void insertExtras(long objectid, MpwObject o, MySqlConnection conn)
		{
			// Every propkeys row is read once. kind_id 1, 2 and 3 map to POI, polyline and
			// polygon, and any other value falls back to POI. A key repeated for one kind makes
			// Dictionary.Add throw.
			if (extraids == null) {
				extraids = new Dictionary<sbyte, Dictionary<string, int>>();
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = conn;
				cmd.CommandText = "select propkey_id,kind_id,`key` from propkeys;";
				MySqlDataReader dr = cmd.ExecuteReader();
				while (dr.Read()) {
					int pid = dr.GetInt32(0);
					sbyte kid = MpwObject.POI_INT;
					switch (dr.GetByte(1)) {
						case 1: kid = MpwObject.POI_INT;break;
						case 2: kid = MpwObject.POLYLINE_INT;break;
						case 3: kid = MpwObject.POLYGON_INT;break;
					}
					if (!extraids.ContainsKey(kid)) extraids.Add(kid,new Dictionary<string,int>());
					extraids[kid].Add(dr.GetString(2),pid);
				}
				dr.Close();
			}
			if (!extraids.ContainsKey(o.kind)) {
				return;
			}
			
			int rows = 0;
			StringBuilder qs = new StringBuilder("insert into props(object_id,propkey_id,`value`) values ");
			// Only extras whose key is registered for this kind become rows. Values are cut to
			// maxextrasize characters (100 unless set), escaped and quoted, and sent as one
			// multi-row insert once the trailing comma is removed.
			foreach (KeyValuePair<string,string> p in o) {
				if (!extraids[o.kind].ContainsKey(p.Key)) {
					continue;
				}
				string tmpvalue = p.Value;
				if (tmpvalue.Length > maxextrasize) {
					tmpvalue = tmpvalue.Substring(0,maxextrasize);
				}
				qs.Append('(');qs.Append(objectid);qs.Append(',');qs.Append(extraids[o.kind][p.Key]);qs.Append(",'");
				qs.Append(EncodeMySqlString(tmpvalue));qs.Append("'),");
				rows++;
			}
			if (rows > 0) {
				qs.Remove(qs.Length-1,1);
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = conn;
				cmd.CommandText = qs.ToString();
				ExecuteNonQuery(cmd);
			}
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			mpw_msgs.msg("osminsert: inserting objects into database (turn="+turn.ToString()+")...\n");
			
			if (s.pois.Count + s.polylines.Count + s.polygons.Count == 0) {
				mpw_msgs.msg("nothing to insert\n");
				return 0;
			}

			int all=0;
			HashSet<long> hset = new HashSet<long>();
			int idchars=0;
			// The ids are collected in a set, so objects that share an id are sent to the
			// temporary table only once; idchars sums the id string lengths to presize the buffer.
			foreach (sbyte kind in MpwObject.REAL_KINDS) {
				int n = s.mpw_object_get_kind_number(kind);
				for (int i = 0; i < n; i++) {
					MpwObject o = s.mpw_object_get_object(kind,i);
					int osmidstringlen=0;
					long realosmid = makeosmid(o,ref osmidstringlen);
					if (realosmid != long.MinValue) {
						idchars += osmidstringlen;
						hset.Add(realosmid);
						all++;
					}
				}
			}

			mpw_msgs.msg("  number of objects to deal with: "+all.ToString()+"\n");
			// Create and open connection.
			MySqlConnection conn = new MySqlConnection(connstr);
			conn.Open();

			MySqlCommand cmd = new MySqlCommand();
			cmd.Connection = conn;
			cmd.CommandText = "SET CHARACTER SET utf8";
			ExecuteNonQuery(cmd);
			cmd = new MySqlCommand();
			cmd.Connection = conn;
			cmd.CommandText = "SET NAMES 'utf8'";
			ExecuteNonQuery(cmd);

			//create temporary table
			cmd = new MySqlCommand();
			Stopwatch sw = new Stopwatch();
			sw.Start();
			// The primary key on osmid is why ids come from the deduplicated set, since a repeated
			// id would fail the insert.
			cmd.CommandText = "create temporary table osmids (osmid bigint, CONSTRAINT id PRIMARY KEY (osmid)) engine=myisam";
			cmd.Connection = conn;
			ExecuteNonQuery(cmd);

			//generate insert query
			StringBuilder qs = new StringBuilder(idchars+200);
			int inblock = 0;
			int blocksize = 8192;
			// Ids go in multi-row inserts. A block opens with one id and grows while inblock is
			// below blocksize, and the id that finds it full is appended before sending, so a full
			// block holds 8193 ids. The remainder is sent after the loop.
			foreach (long osmid in hset) {
				if (inblock == 0) {
					qs.Append("insert into osmids values (");qs.Append(osmid);qs.Append(')');
					inblock++;
				}
				else if (inblock < blocksize) {
					qs.Append(",(");qs.Append(osmid);qs.Append(')');
					inblock++;
				}
				else {
					inblock = 0;
					qs.Append(",(");qs.Append(osmid);qs.Append(')');
					//execute!
					cmd = new MySqlCommand();
					cmd.Connection = conn;
					cmd.CommandText = qs.ToString();
					ExecuteNonQuery(cmd);
					qs = new StringBuilder();
				}
			}
			if (inblock > 0) {
				cmd = new MySqlCommand();
				cmd.Connection = conn;
				cmd.CommandText = qs.ToString();
				ExecuteNonQuery(cmd);
			}
			
			cmd = new MySqlCommand();
			cmd.Connection = conn;
			// With turn 5, stored rows from turn 5 or 7 are kept as they are, while a row from
			// turn 3 is replaced.
			cmd.CommandText = "select osmid from objects where turn >= "+turn.ToString()
				+" and country_id="+country_id.ToString()+" and osmid in (select osmid from osmids)";
			MySqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleResult);
			HashSet<long> ignorable = new HashSet<long>();
			while (dr.Read()) {
				long osmid = dr.GetInt64(0);
				ignorable.Add(osmid);
			}
			dr.Close();
			sw.Stop();
			mpw_msgs.msg("  number of ignorable osm entities: "+ignorable.Count+", determined in "+sw.ElapsedMilliseconds.ToString()+" msecs\n");
			
			cmd = new MySqlCommand();
			cmd.CommandText = "drop table osmids";
			cmd.Connection = conn;
			ExecuteNonQuery(cmd);
			
			//and now delete them; the deletes and the inserts that replace them are one transaction
			MySqlTransaction tr = conn.BeginTransaction();
			sw = new Stopwatch();
			sw.Start();
			inblock = 0;
			int deleted=0;
			// todelete collects the objects that are inserted afterwards, whether or not a row for
			// their id existed; the deletes use the same block scheme as above.
			HashSet<MpwObject> todelete = new HashSet<MpwObject>();
			foreach (sbyte kind in MpwObject.REAL_KINDS) {
				int n = s.mpw_object_get_kind_number(kind);
				for (int i = 0; i < n; i++) {
					MpwObject o = s.mpw_object_get_object(kind,i);
					int osmidstringlen=0;
					long realosmid = makeosmid(o,ref osmidstringlen);
					if (realosmid != long.MinValue && !ignorable.Contains(realosmid)) {
						if (inblock == 0) {
							// The left joins let one statement remove an object with its props and
							// nodes rows even when it has none, and the returned count sums rows
							// from all three tables.
							qs = new StringBuilder("delete from objects,props,nodes using objects left join props on objects.object_id=props.object_id left join nodes on objects.object_id = nodes.object_id where country_id="+country_id.ToString()+" and osmid in(");
							qs.Append(realosmid);
							todelete.Add(o);
							inblock++;
						}
						else if (inblock < blocksize) {
							qs.Append(',');qs.Append(realosmid);
							todelete.Add(o);
							inblock++;
						}
						else {
							qs.Append(',');qs.Append(realosmid);todelete.Add(o);
							qs.Append(')');
							cmd = new MySqlCommand();
							cmd.Connection = conn;
							cmd.CommandText = qs.ToString();
							deleted += ExecuteNonQuery(cmd);
							qs = new StringBuilder();
							inblock = 0;
						}
					}
				}
			}
			if (inblock > 0) {
				qs.Append(')');
				cmd = new MySqlCommand();
				cmd.Connection = conn;
				cmd.CommandText = qs.ToString();
				deleted += ExecuteNonQuery(cmd);
			}
			sw.Stop();
			mpw_msgs.msg("  # of objects to be deleted: "+todelete.Count+", deleted rows (including nodes): "+deleted+", done in "+sw.ElapsedMilliseconds+" msecs\n");
			
			//and the objects
			sw = new Stopwatch();
			sw.Start();
			int insertedobj = 0;
			foreach (MpwObject o in todelete) {
				switch(o.kind) {
					case MpwObject.POI_INT:
						// Type is parsed as hex after its first two characters, so "0x2f06" stores
						// 12038; a missing or too short Type leaves mp_type 0.
						int tmp1 = 0;long osmid = makeosmid(o,ref tmp1);
						long type = 0; // MP type set to zero is acceptable
						string typeval = o.GetExtra("Type");
						if (typeval != null && typeval.Length > 2) 
							ParseHelper.test_hex(typeval.Substring(2),out type);
						// Degrees are stored as rounded integer millionths, so 47.1234567 becomes
						// 47123457. For a POI both corners are the same point, so mbr is a
						// zero-length LINESTRING written latitude first.
						int lat = (int)Math.Round(o.bounds.min.y*1000000);
						int lon = (int)Math.Round(o.bounds.min.x*1000000);
						qs = new StringBuilder("insert into objects (kind_id,mp_type,min_pos_lat,min_pos_lon,max_pos_lat,max_pos_lon,mbr,country_id,turn,osmid) values (1,");
						qs.Append(type);qs.Append(',');
						qs.Append(lat);qs.Append(',');
						qs.Append(lon);qs.Append(',');
						qs.Append(lat);qs.Append(',');
						qs.Append(lon);qs.Append(',');
						qs.Append("GeomFromText('LINESTRING(");
						qs.Append(lat);qs.Append(" ");qs.Append(lon);qs.Append(",");qs.Append(lat);qs.Append(" ");qs.Append(lon);qs.Append(")'),");
						qs.Append(country_id);qs.Append(",");qs.Append(turn);qs.Append(',');qs.Append(osmid);qs.Append(')');
						
						cmd = new MySqlCommand();
						cmd.Connection = conn;
						cmd.CommandText = qs.ToString();
						ExecuteNonQuery(cmd);
						// LastInsertedId ties the props and nodes rows to the object row just
						// inserted, so insertExtras has to follow the insert.
						long objectid = cmd.LastInsertedId;
						insertExtras(objectid,o,conn);
						insertedobj++;
						break;
					case MpwObject.POLYLINE_INT:
					case MpwObject.POLYGON_INT:
						tmp1 = 0;osmid = makeosmid(o,ref tmp1);
						type = 0; // MP type set to zero is acceptable
						typeval = o.GetExtra("Type");
						if (typeval != null && typeval.Length > 2) ParseHelper.test_hex(typeval.Substring(2),out type);
						int minlat = (int)Math.Round(o.bounds.min.y*1000000);
						int minlon = (int)Math.Round(o.bounds.min.x*1000000);
						int maxlat = (int)Math.Round(o.bounds.max.y*1000000);
						int maxlon = (int)Math.Round(o.bounds.max.x*1000000);
						// These kind_id values match the polyline and polygon ids that
						// insertExtras maps from propkeys.
						int mpkindnum = (o.kind == MpwObject.POLYLINE_INT) ? 2 : 3;
						qs = new StringBuilder("insert into objects (kind_id,mp_type,min_pos_lat,min_pos_lon,max_pos_lat,max_pos_lon,mbr,country_id,turn,osmid) values (");
						qs.Append(mpkindnum);qs.Append(',');
						qs.Append(type);qs.Append(',');
						qs.Append(minlat);qs.Append(',');
						qs.Append(minlon);qs.Append(',');
						qs.Append(maxlat);qs.Append(',');
						qs.Append(maxlon);qs.Append(',');
						qs.Append("GeomFromText('LINESTRING(");
						qs.Append(minlat);qs.Append(" ");qs.Append(minlon);qs.Append(",");qs.Append(maxlat);qs.Append(" ");qs.Append(maxlon);qs.Append(")'),");
						qs.Append(country_id);qs.Append(",");qs.Append(turn);qs.Append(',');qs.Append(osmid);qs.Append(')');
						
						cmd = new MySqlCommand();
						cmd.Connection = conn;
						cmd.CommandText = qs.ToString();
						ExecuteNonQuery(cmd);
						objectid = cmd.LastInsertedId;
						insertExtras(objectid,o,conn);
						insertedobj++;
						
						int element=0;
						Polynode p = (Polynode)o;
						// element numbers the contours from 0 and order numbers the vertices
						// within each; a contour with no vertices sends no query, as its empty
						// VALUES list would be a syntax error.
						foreach (VertexList l in p.contour) {
							int order=0;
							qs = new StringBuilder("insert into nodes (object_id,element,`order`,pos_lat,pos_lon) values ");
							for (int j=0; j < l.num_vertices; j++) {
								qs.Append('(');qs.Append(objectid);qs.Append(',');qs.Append(element);qs.Append(',');qs.Append(order);qs.Append(',');
								minlat = (int)Math.Round(l.vertex[j].y*1000000);
								minlon = (int)Math.Round(l.vertex[j].x*1000000);
								qs.Append(minlat);qs.Append(',');qs.Append(minlon);qs.Append("),");
								order++;
							}
							if (l.num_vertices > 0) {
								qs.Remove(qs.Length-1,1);
								cmd = new MySqlCommand(qs.ToString(),conn);
								ExecuteNonQuery(cmd);
							}
							element++;
						}
						break;
				}
			}
			sw.Stop();
			mpw_msgs.msg("  number of objects inserted: "+insertedobj.ToString()+" in "+sw.ElapsedMilliseconds+" msecs\n");
			
			tr.Commit();
			conn.Close();
			mpw_msgs.msg("  ... done\n");
			return 0;
		}
	}
}
