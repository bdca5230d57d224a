/*
 * Reads a map file in one of five formats into an mpw_store for the -load command. Create builds a
 * fresh instance for the filename, defaulting to the mp format and the operation target. Parse
 * then sets that instance's format, target and reader options one switch at a time, and Exec
 * passes the store to the reader chosen by the format. For gpx and mp the operation flag decides
 * which store entry points receive the objects; for shp and osm it goes to the reader or is not
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
	class mpw_load : mpw_function
	{
		/// <summary>
		/// Formats selectable with -type; bmp goes to the binary reader mpw_binio in Exec, mp to
		/// the text reader mpw_mpio.
		/// </summary>
		public enum Type
		{
			gpx,
			mp,
			shp,
			osm,
			bmp
		};
		const string COMSTRING = "-load";
		const string COMNAME = "load";

		string file;
		Type type;
		/// <summary>
		/// True by default or with -target operation, false with -target store; for gpx it picks
		/// mpw_store_add over mpw_store_add_other.
		/// </summary>
		bool operation;
		bool shp_all_kinds;
		string osm_typefile;
		bool osm_multiobjects;
		/// <summary>
		/// The osm_ fields and relationtagvalueonce are handed unchanged to the OsmReader
		/// constructor; NoJoin and "Type" apply when no switch changes them.
		/// </summary>
		OsmReader.TagJoinMode osm_tjm=OsmReader.TagJoinMode.NoJoin;
		string osm_typeextraname = "Type";
		List<OsmReader.relationtag> osm_relation_tags = new List<OsmReader.relationtag>();
		bool osm_createid;
		bool relationtagvalueonce;
		/// <summary>
		/// Stored by SetRemarks and passed only to the mp text reader; it stays null if SetRemarks
		/// is never called.
		/// </summary>
		LinkedList<string> remarks;

		public mpw_load(bool add) : base (add)
		{
		}

		public mpw_load() : base()
		{
		}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals(COMSTRING))
				return true;
			return false;
		}

		public override bool IsLevelDependant()
		{
			return false;
		}

		/// <summary>
		/// Returns a new instance instead of changing this one, so each -load carries its own file
		/// and options; a null argument throws before anything is built.
		/// </summary>
		public override mpw_function Create(string sw, string arg, out int parsed, byte decs) 
		{
			base.Create(sw,arg,out parsed,decs);
			if (arg == null) throw new System.Exception ("load: requires a filename argument");
			mpw_load a = new mpw_load();
			a.file=arg;
			a.type=Type.mp;
			a.operation=true;
			parsed=PARSE_ARG_LOAD | PARSE_ARG_CONSUMED | PARSE_OK;
			return a;
		}

		/// <summary>
		/// Returns 3 for a recognized switch that takes an argument, 1 for a bare flag, and 0 for a
		/// switch this command does not know, which leaves every field unchanged.
		/// </summary>
		public override int Parse(string sw, string arg)
		{
			int retval=0;
			switch (sw) {
			case "-type": 
				if (arg == null)
					throw new System.Exception ("load : "+sw+" : requires an input file type");
				if (arg.Equals ("mp"))
					type = Type.mp;
				else if (arg.Equals ("gpx"))
					type = Type.gpx;
				else if (arg.Equals ("shp"))
					type = Type.shp;
				else if (arg.Equals ("osm"))
					type = Type.osm;
				else if (arg.Equals("bmp"))
					type = Type.bmp;
				else
					throw new System.Exception ("load : "+sw+" : requires a valid type name");
				retval = 3;
				break;
			case "-target": 
				if (arg == null)
					throw new System.Exception ("load : "+sw+" : requires 'operation' or 'store'");
				if (arg.Equals ("operation"))
					operation = true;
				else if (arg.Equals ("store"))
					operation = false;
				else
					throw new System.Exception ("load : "+sw+" : requires 'operation' or 'store'");
				retval = 3;
				break;
			case "-shp_all_kinds":
				shp_all_kinds = true;
				retval = 1;
				break;
			case "-osm_typefile":
				if (arg == null)
					throw new System.Exception ("load : "+sw+" : requires a file name");
				osm_typefile = arg;
				retval = 3;
				break;
			case "-osm_typeextraname":
				if (arg == null)
					throw new System.Exception ("load : "+sw+" : requires an extra name");
				osm_typeextraname = arg;
				retval = 3;
				break;
			case "-osm_multiobjects":
				osm_multiobjects = true;
				retval = 1;
				break;
			case "-osm_createid":
				osm_createid = true;
				retval = 1;
				break;
			case "-osm_relationtagjoinmode":
				if (arg == null)
					throw new System.Exception ("load : "+sw+" : requires one of these: join_all, no_join, join_if_relation_has_no_tags, join_if_relation_has_no_tags_keep_first");
				switch (arg) {
				case "join_all":
					osm_tjm = OsmReader.TagJoinMode.JoinAll;
					break;
				case "no_join":
					osm_tjm = OsmReader.TagJoinMode.NoJoin;
					break;
				case "join_if_relation_has_no_tags":
					osm_tjm = OsmReader.TagJoinMode.JoinIfRelationHasNoTags;
					break;
				case "join_if_relation_has_no_tags_keep_first":
					osm_tjm = OsmReader.TagJoinMode.KeepFirstWayTags;
					break;
				}
				retval = 3;
				break;
			// May be repeated: each valid occurrence appends one more rule to osm_relation_tags,
			// and an argument that parse_relationtagdata rejects throws.
			case "-osm_relation":
				string er ="load : "+sw+" : requires a parameter in the form of /relation_type_regex/key_regex";
				OsmReader.relationtag rt= new OsmReader.relationtag();
				if (OsmReader.parse_relationtagdata (arg, ref rt)) {
					osm_relation_tags.Add (rt);
				} else {
					throw new System.Exception (er);
				}
				retval = 3;
				break;
			case "-osm_relationtagvalueonce":
				relationtagvalueonce = true;
				retval = 1;
				break;
			}
			return retval;
		}
		public override void SetRemarks(LinkedList<string> rems)
		{
			remarks=rems;
		}
		/// <summary>
		/// Each branch reports its start and its end through mpw_msgs, and the method returns 0
		/// whatever was read.
		/// </summary>
		public override int Exec(mpw_store s, run_result rr) 
		{
			switch(type)
			{
			case Type.gpx:
				mpw_msgs.msg("load: loading gpx file ("+file+") ... ");				
				// FileMode.Open needs an existing file, otherwise the FileStream constructor
				// throws.
				FileStream fsgpx = new FileStream(file, FileMode.Open, FileAccess.Read);
				LinkedList<Point> points = new LinkedList<Point>();
				LinkedList<Polynode> polylines = new LinkedList<Polynode>();
				// The reader fills both lists, which are then copied into the store: points first,
				// then polylines.
				GpxReader mpgpx = new GpxReader(polylines, points, 0, 0);
				mpgpx.read(fsgpx);
				fsgpx.Close();
				foreach (Point p in points) {
					if (operation)
						s.mpw_store_add(p);
					else
						s.mpw_store_add_other(p);
				}
				foreach (Polynode p in polylines) {
					if (operation)
						s.mpw_store_add(p);
					else
						s.mpw_store_add_other (p);
				}
				mpw_msgs.msg("done\n");								
				break;
			case Type.mp:
				mpw_msgs.msg("load: loading mp file ("+file+") ... ");
				FileStream fsmp = new FileStream(file, FileMode.Open, FileAccess.Read);
				// The reader receives !operation, so it gets true when the target is store.
				mpw_mpio.mpw_read_store(s, fsmp, remarks, decimals, Control.HeaderCanMiss, null, !operation);
				fsmp.Close();
				mpw_msgs.msg("done\n");
				break;
			case Type.bmp:
				mpw_msgs.msg("load: loading binary mp file ("+file+") ... ");
				FileStream fsmp2 = new FileStream(file, FileMode.Open, FileAccess.Read);
				mpw_binio.mpw_binread_store(s, fsmp2);
				fsmp2.Close();
				mpw_msgs.msg("done\n");
				break;
			case Type.shp:
				mpw_msgs.msg("load: loading shp file ("+file+") ... ");
				// ShapeReader opens the file by name itself, so no stream is made here; the count
				// that Read returns is what gets reported.
				ShapeReader shp = new ShapeReader(shp_all_kinds, operation, Control.GetEncoding());
				int num;
				num = shp.Read (file, s);
				mpw_msgs.msg ("done, " + num + " objects has been read in\n");
				break;
			case Type.osm:
				mpw_msgs.msg("load: loading osm file ("+file+") ... ");
				FileStream fsosm = new FileStream(file,  FileMode.Open, FileAccess.Read);
				// Every OSM option set by Parse is passed here, including the relation rules
				// collected by repeated -osm_relation switches.
				OsmReader osmreader=new OsmReader(fsosm, s, osm_typefile, osm_typeextraname, osm_multiobjects, osm_tjm, osm_relation_tags, osm_createid, relationtagvalueonce);
				osmreader.Read ();
				fsosm.Close ();
				mpw_msgs.msg("done\n");
				break;
			}
			return 0;
		}
	}
}
