/*
 * Appends named extras from one kind of map object onto objects of another kind that contain it or
 * lie inside it. Create reads four comma-separated values: the Type of the name givers, the Type
 * of the objects to be named, '='-separated extra names and a delimiter. In the default mode,
 * "0x0400,0xd,Label,|" appends the Label of POIs of Type 0x0400 onto polygons of Type 0xd. Exec
 * pairs each receiver with every giver that passes a bounding-box filter, runs a point-in-polygon
 * test and concatenates the values.
 */
using System;

namespace mp.wiz
{
	class mpw_name_polygons : mpw_function
	{
		const string COMCHAR = "-M";
		const string COMSTRING = "-name_object";
		const string COMNAME = "name object";

		const string L_ERROR = ": -l requires a mode argument: 'all' or 'any'";
		/// <summary>
		/// Marker extra set on an object once -x has cleared its old value, so later matches in the
		/// same run append instead of clearing again; Exec strips it from all receiving objects at
		/// the end.
		/// </summary>
		const string TOUCHED_FLAG = "TouchedByMpwiz!!!918273645";

		string namebytype,tobenamedtype,delimiter;
		string[] extraname;
		/// <summary>
		/// Naming modes: polygons by POIs, polylines by polygons with all or any vertex inside,
		/// and POIs by polygons.
		/// </summary>
		const int G_MODE=0,L_ALL=1,L_ANY=2,P_MODE=3;

		bool only_nameless,resetextra;
		int by_mode;
		bool use_regex;

		public mpw_name_polygons(bool add) : base(add) {}
		public mpw_name_polygons() : base() {}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals(COMCHAR)) return true;
			if (s.Equals(COMSTRING)) return true;

			return false;
		}

		public override bool IsLevelDependant()
		{
			return true;
		}

		public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
		{
			base.Create(sw,arg,out parsed,decs);
			
			mpw_name_polygons f = new mpw_name_polygons();

			string[] parts = (arg == null) ? null : arg.Split(',');

			if (parts == null || parts.Length != 4) 
				throw new Exception("name object: requires a parameter with four values separated by commas, eg. -M \"0x0400,0xd,Label,|\"");
			
			f.namebytype = parts[0];
			f.tobenamedtype = parts[1];
			f.extraname = parts[2].Split('=');
			f.delimiter = parts[3];

			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			
			return f;
		}

		/// <summary>
		/// Returns 3 for a switch that takes an argument, 1 for one without, and 0 for any other
		/// switch. Without -l or -p, by_mode stays 0, which is G_MODE.
		/// </summary>
		public override int Parse(string sw, string arg)
		{
			int added = 0;
			switch (sw) {
				case "-Y":
				case "-nameless_only":
					only_nameless = true;
					added = 1;
					break;
				case "-x":
				case "-reset_name_first":
					resetextra = true;
					added = 1;
					break;
				case "-l":
				case "-name_line_by_polygons":
					if (arg == null) throw new Exception(L_ERROR);
					if ("all".Equals(arg)) by_mode = L_ALL;
					else if ("any".Equals(arg)) by_mode = L_ANY;
					else throw new Exception(L_ERROR);
					added = 3;
					break;
				case "-p":
				case "-name_pois_by_polygons":
					by_mode = P_MODE;
					added = 1;
					break;
				case "-R":
				case "-use_regex":
					use_regex = true;
					added = 1;
					break;
			}
			return added;
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			int count = 0,i,j;
			string type;

			double[] x=null,y=null;
			bool removed;

			// kinds
			sbyte smallkind=0,bigkind=0;

			// sizes
			int smallsize=0,bigsize=0;
			string smallname = "-",bigname="-";

			// by what mode?
			switch (by_mode) {
				case L_ALL:
					smallkind = MpwObject.POLYLINE_INT; bigkind = MpwObject.POLYGON_INT;
					smallsize = s.num_polylines; bigsize = s.num_polygons;
					smallname = "polylines"; bigname = "polygons";
					break;
				case L_ANY:
					smallkind = MpwObject.POLYLINE_INT; bigkind = MpwObject.POLYGON_INT;
					smallsize = s.num_polylines; bigsize = s.num_polygons;
					smallname = "polylines"; bigname = "polygons";
					break;
				case G_MODE:
					smallkind = MpwObject.POLYGON_INT; bigkind = MpwObject.POI_INT;
					smallsize = s.num_polygons; bigsize = s.num_pois;
					smallname = "polygons"; bigname = "pois";
					break;
				case P_MODE:
					smallkind = MpwObject.POI_INT; bigkind = MpwObject.POLYGON_INT;
					smallsize = s.num_pois; bigsize = s.num_polygons;
					smallname = "pois"; bigname = "polygons";
					break;
			}
			
			mpw_msgs.msg("name object: naming "+smallname+" by "+bigname+"... ");
			// firstly walk through small objects and check them if they match the arg. type
			for (i = 0; i < smallsize; i++) {
				MpwObject mpwi = s.mpw_object_get_object(smallkind,i);
				if ((type = mpwi.GetExtra("Type")) != null) {
					// With -R the given types are regular expressions that may match anywhere in
					// the Type value; otherwise the Type must be equal. Objects lacking a Type
					// extra are skipped.
					if (use_regex ? 
						!System.Text.RegularExpressions.Regex.IsMatch(type, tobenamedtype) 
						: 
						!tobenamedtype.Equals(type)) continue;

					// test 'em with the bigger objects
					if (by_mode == G_MODE) mpw_pip.gpc_polygon2array(s.polygons[i],ref x,ref y,true);
					for (j = 0; j < bigsize; j++) {

						MpwObject mpw = s.mpw_object_get_object(bigkind,j);
						// A polygon must contain a POI's box outright, while in the other modes
						// only pairs whose boxes don't overlap at all are skipped before the exact
						// test.
						if (by_mode == G_MODE) {
							if (!mpwi.bounds.Contains(mpw.bounds)) continue;
						}
						else {
							if (mpwi.bounds.Disjunct(mpw.bounds)) continue;
						}

						if ((type = mpw.GetExtra("Type")) != null) {
							if (use_regex ? 
								!System.Text.RegularExpressions.Regex.IsMatch(type, namebytype) 
								: 
								!type.Equals(namebytype)) continue;
							bool isin;
							if (by_mode != G_MODE) mpw_pip.gpc_polygon2array(s.polygons[j],ref x,ref y,true);
							if (by_mode == G_MODE)
								isin = (1 == mpw_pip.is_in_polygon_x(s.pois[j].position,x,y));
							else if (by_mode == P_MODE) {
								isin = (1 == mpw_pip.is_in_polygon_x(s.pois[i].position,x,y));	
							}
							else {
								// L_ALL stops at the first vertex outside and L_ANY at the first
								// vertex inside; a stop leaves VCi or Ci short of its count, which
								// clears all_vertices_in. Example: a single contour of three
								// vertices whose second is outside stops at VCi 1 under L_ALL, so
								// isin is false; under L_ANY an inside second vertex ends both
								// loops with isin true.
								bool all_vertices_in = true, any_vertex_in=false;
								Polynode pol = s.polylines[i];
								int Ci;
								for (Ci = 0; pol.num_contours > Ci; Ci++) {
									int VCi;
									VertexList l = pol.contour[Ci];
									for (VCi = 0; l.num_vertices > VCi; VCi++) {
										any_vertex_in = (1 == mpw_pip.is_in_polygon_x(l.vertex[VCi],x,y));
										if ((by_mode == L_ALL && !any_vertex_in) || (by_mode == L_ANY && any_vertex_in)) {
											break;
										}
									}
									if (by_mode == L_ANY && any_vertex_in) break;
									if (l.num_vertices != VCi) {
										all_vertices_in = false; break;
									}
								}
								if (pol.num_contours != Ci) all_vertices_in = false;
								
								isin = false;
								if (by_mode == L_ALL && all_vertices_in) isin = true;
								if (by_mode == L_ANY && any_vertex_in) isin = true;
							}

							// subject to be named...
							if (isin) {
								bool touched = false;
								
								for (int k = 0; k < extraname.Length; k++) {
									string name = extraname[k];

									if ((type = mpw.GetExtra(name)) != null) {
										
										// removed flag
										removed = true;

										// if 'only nameless' is set, this is the moment to check it
										if (only_nameless) {
											string tmpname = mpwi.GetExtra(name);
											if (tmpname != null) 
												removed = (tmpname.Length == 0);
											else 
												removed = true;
										}

										// With -x the receiver's existing extra is cleared only on
										// its first match in this run; later givers then append to
										// the new value using the delimiter.
										if (resetextra && removed && mpwi.GetExtra(TOUCHED_FLAG) == null) {
											if (mpwi.GetExtra(name) != null) mpwi.RemoveExtra(name);
											touched = true;
										}
										
										if (removed) {
											// count grows once per appended value, so one polygon
											// named by two POIs counts twice.
											count++;
											mpwi.ConcatExtra(name,type,delimiter);
										}
									}
								}
								if (touched) mpwi.SetExtra(TOUCHED_FLAG,"1");
							}
						}
					}
				}
			}
			// remove the flag added (if any)
			for (i = 0; i < smallsize; i++) 
				s.mpw_object_get_object(smallkind,i).RemoveExtra(TOUCHED_FLAG);
			
			mpw_msgs.msg("done, # of named " + smallname + ": " + count.ToString() + "\n");
			
			return 0;
		}
	}
}
