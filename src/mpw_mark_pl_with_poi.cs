/*
 * Places points either along polylines at even spacing or, when created by -mark_polygon_with_poi,
 * one point at the vertex average of each polygon. In line mode each contour's length sets how
 * many points it gets. getlinepoint walks the contour by accumulated spherical distance to find
 * each position, and typeProvider picks a type per position so that given frequencies get their
 * own types. Points can copy listed extras from their source object, and line mode can append the
 * first point's coordinates to an extra of the line. All points go to the store at their source
 * object's level.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
	class mpw_mark_pl_with_poi : mpw_function
	{
		const string COMCHAR = "-P";
		const string COMSTRING = "-mark_polyline_with_poi";
		const string COMNAME = "mark polyline with poi";

		const string COMNAME_PG = "mark polygon with poi";
		const string COMSTRING_PG = "-mark_polygon_with_poi";

		/// <summary>
		/// Maps the 1-based index of a point within a contour to a type: the base type, or the type
		/// of the largest frequency whose pattern hits that index.
		/// </summary>
		class typeProvider
		{
			struct typeitem
			{
				public string type;
				public uint shift;
			} ;

			String basetype=null;
			Dictionary<uint, typeitem> types;
			public typeProvider(string bt)
			{
				basetype=bt;
			}
			/// <summary>
			/// A frequency n matches when (c-1-shift) is a multiple of n; adding n first keeps the
			/// unsigned subtraction from going below zero, since setTotal keeps shift below n. With
			/// n=3 and shift 0, indices 1, 4, 7 get that type.
			/// </summary>
			public string getType(uint c)
			{
				if (types == null) return basetype;
				string t=basetype;
				uint maxn=0;
				foreach (uint n in types.Keys)
				{
					typeitem ti=types[n];
					if ((maxn < n) &&
					   ((n+c-1-ti.shift)%n == 0))
					{
						t=ti.type;
						maxn=n;
					}
				}
				return t;
			} 
			/// <summary>
			/// Each frequency may be given once; its shift starts at 0 until setTotal recentres it.
			/// </summary>
			public void addType(uint n, string t)
			{
				if (types == null) types=new Dictionary<uint, typeitem>();
				if (types.ContainsKey(n)) throw new System.Exception("mark polyline with poi: error: a specific frequency value can be given only once");
				typeitem ti;
				ti.shift = 0;
				ti.type = t;
				types.Add (n, ti);
			}
			/// <summary>
			/// Centres each frequency's pattern within tot points. lm is the last index up to tot
			/// that equals 1 plus a multiple of n, and shift is half the gap left after it. For
			/// tot=9 and n=3: lm=7, shift=1, so indices 2, 5, 8 match, one gap from each end.
			/// </summary>
			public void setTotal(uint tot)
			{
				if (types == null) return;
				uint [] keys = new uint[types.Keys.Count];
				types.Keys.CopyTo(keys, 0);
				foreach (uint n in keys)
				{
					typeitem ti=types[n];
					uint lm=(1+(tot-1)/n-1)*n+1;
					ti.shift=(tot-lm)/2;
					types[n]=ti;
				}
			} 
		} // class typeProvider


		double minl;
		double spacing;
		string type;
		/// <summary>
		/// Built only in line mode, from the type argument, and extended by -different_types.
		/// </summary>
		typeProvider tp;
		bool randomize;
		/// <summary>
		/// Names of extras copied from a source object onto each point it gets, where the source
		/// has them.
		/// </summary>
		string [] inherit;
		string add_poi_coordinates;
		bool polygon_mode;

		public mpw_mark_pl_with_poi(bool add) : base (add)
		{
		}

		public mpw_mark_pl_with_poi() : base()
		{
		}

		public override bool IsItsCommand(string s)
		{
			if (s.Equals (COMCHAR) || s.Equals (COMSTRING)
			    || s.Equals (COMSTRING_PG))
				return true;
			return false;
		}

		public override bool IsLevelDependant()
		{
			return false;
		}

		/// <summary>
		/// The polygon switch needs only a type. Otherwise the argument must be spacing,minimum
		/// length,type, with the first two parsed as doubles and a non-empty type, or it throws.
		/// </summary>
		public override mpw_function Create(string sw,  string arg,  out int parsed, byte decs) 
		{
			base.Create(sw, arg, out parsed, decs);
			mpw_mark_pl_with_poi a = new mpw_mark_pl_with_poi();
			if (sw.Equals (COMSTRING_PG)) {
				a.polygon_mode = true;
				if (arg == null) throw new System.Exception ("mark polygon with poi: error: requires a Type argument");
				a.type = arg;
			} else {
				string[] argv = arg == null ? null : arg.Split (new char[] {','});
				if (argv != null && argv.Length == 3 &&
				    ParseHelper.test_double (argv [0], out a.spacing) &&
				    ParseHelper.test_double (argv [1], out a.minl) &&
				    argv [2].Length > 0) {
					a.type = argv [2];
					a.tp = new typeProvider (argv [2]);
				} else {
					throw new System.Exception ("mark polyline with poi: error: bad argument");
				}
			}
			parsed = PARSE_ARG_CONSUMED | PARSE_OK;
			return a;
		}

		/// <summary>
		/// -i/-inherit_extras works in both modes; the other switches are recognized only in line
		/// mode and otherwise leave retval 0.
		/// </summary>
		public override int Parse(string sw, string arg)
		{
			int retval=0;
			if (sw.Equals("-i") || sw.Equals("-inherit_extras")) {
				     if (arg == null) throw new System.Exception ("mark polyline with poi: error in inherit_extras: requires an argument");
				     inherit = arg.Split (new char[] {','});
				     retval = 3;
			}
			if (!polygon_mode) {
				switch (sw) {
				case "-add_poi_coordinates":
						     if (arg == null || arg.Length == 0) throw new System.Exception ("mark polyline with poi: error in add_poi_coordinates: requires an argument");
						     add_poi_coordinates = arg;
						     retval = 3;
						     break;
				case "-R":
				case "-randomize_places":
						     retval = 1;
						     randomize = true;
						     break;
				// Takes type,freq pairs separated by semicolons; each freq must be a non-zero
				// unsigned number, and a repeated freq throws in addType.
				case "-different_types":	
						     if (arg == null)
							     throw new System.Exception ("mark polyline with poi: error in different_types: requires an argument");
						     string[] tdif=arg.Split(new char[] {';'});
						     foreach (string ts in tdif)
						     {
							     string []vts=ts.Split(new char[] {','});
							     uint n;
							     if (vts.Length != 2 || vts[0].Length == 0 || !ParseHelper.test_uint(vts[1], out n) || n == 0) 
								     throw new System.Exception ("mark polyline with poi: error in different_types: requires an argument in the form: type1,freq1[;type2,freq2[...]]");
							     tp.addType(n, vts[0]);
						     }
						     retval=3;
						     break;
				}
			}
			return retval;
		}

		/// <summary>
		/// node and dist carry the walk between calls: dist is the spherical distance from the
		/// contour start to vertex node. It returns 0 without touching v when shift lies outside
		/// 0..rl, else 1 with v set.
		/// </summary>
		public int getlinepoint(ref int node, ref double dist,
		                          ref Vertex v,
		                          double shift, double rl, VertexList vl)
		{
			if (shift < 0 || shift > rl)
				return 0;
			// Walks back toward the start when the requested distance lies before the current
			// node; at node 0 the distance is 0.
			if (shift < dist) {
				while (shift < dist) {
					node--;
					if (node == 0)
						dist = 0;
					else
						dist = dist - mpw_math.spheric_distance (vl.vertex [node], vl.vertex [node + 1]);
				}
			} else {
				// Walks forward adding segment lengths, then steps back one node if it overshot,
				// so shift falls inside the segment from node to node+1.
				while (shift > dist) {
					node++;
					dist = dist + mpw_math.spheric_distance (vl.vertex [node], vl.vertex [node - 1]);
				}
				if (shift < dist) {
					dist = dist - mpw_math.spheric_distance (vl.vertex [node], vl.vertex [node - 1]);
					node--;
				}
			}
			// Interpolates x,y linearly by the fraction of that segment's spherical length.
			// Example: segments of 100 and 200 with shift 250 stop at node 1 with dist 100, giving
			// p=150/200=0.75.
			double diff = shift - dist;
			double dl;
			double x0 = vl.vertex [node].x;
			double y0 = vl.vertex [node].y;
			double x1 = vl.vertex [1 + node].x;
			double y1 = vl.vertex [1 + node].y;
			dl = mpw_math.spheric_distance (vl.vertex [node], vl.vertex [node + 1]);
			double p = diff / dl;
			v.x = x0 + p * (x1 - x0);
			v.y = y0 + p * (y1 - y0);
			return 1;
		}

		/// <summary>
		/// Copies each listed extra that ob has onto poi; names ob lacks are skipped.
		/// </summary>
		void doinherit(MpwObject ob, MpwObject poi)
		{
			if (inherit != null  && inherit.Length > 0)
			{
				for (int k=0; k<inherit.Length; k++)
				{
					string s=ob.GetExtra(inherit[k]);
					if (s!=null) poi.SetExtra(inherit[k], s);
				}
			}
		}

		public override int Exec(mpw_store s, run_result rr)
		{
			if (!polygon_mode)
			{
				int i,j;
				int num2added=0;
				double dl, n, dd = 0;
				int node;
				int extra;
				double dist;
				double dcorrect = 0;
				double rand;
				Vertex cp = new Vertex();
				mpw_msgs.msg("mark polyline with poi: adding POIs depending on line length... ");
				for (i = 0; i < s.num_polylines; i++) {
						MpwObject pl = s.polylines[i];
						for (j = 0; j < pl.num_contours; j++) {
							VertexList vl = pl.contour [j];
							dl = vl.Length ();
							// A contour shorter than twice the spacing gets one middle point if it
							// reaches the minimum length, else none. Otherwise it gets
							// floor(length/spacing) points spaced evenly, starting half a space
							// in. For length 1000 and spacing 300: 3 points at 166.7, 500 and
							// 833.3.
							if (dl < 2 * spacing) {
								if (dl >= minl) {
									extra = 1;
									dcorrect = dl / 2;
								} else
									extra = 0;
							} else {
								n = Math.Floor (dl / spacing);
								extra = (int)n;
								dd = dl / n;
								dcorrect = dd / 2;
							}
							// One offset per contour, so all its points shift together by
							// drand()*dcorrect minus dcorrect/2.
							if (randomize)
								rand = mpw_math.drand () * dcorrect - dcorrect / 2;
							else
								rand = 0;
							// The walk state is reset per contour because getlinepoint keeps it
							// between calls.
							node = 0;
							dist = 0;
							{
								uint cnt_poi=0;
								if (extra > 0) {
									// Recentres the frequency patterns on this contour's point
									// count before the first index is looked up.
									tp.setTotal((uint)extra);
									cnt_poi++;
									Point po=null;
									getlinepoint (ref node, ref dist, ref cp, dcorrect + rand, dl, vl);
									string pt=tp.getType(cnt_poi);
									po=new Point (cp.x, cp.y, pt, pl.level);
									num2added++;
									if (inherit != null && inherit.Length > 0)
									{
										for (int k=0; k<inherit.Length; k++)
										{
											string ex=pl.GetExtra(inherit[k]);
											if (ex!=null) po.SetExtra(inherit[k], ex);
										}
									}
									// Only the first point of a contour adds its formatted
									// coordinates to the line's named extra, joined with a comma.
									if (add_poi_coordinates != null)
									{
										string coor = mpw_mpio.formatCoordinates (po.position);
										pl.ConcatExtra (add_poi_coordinates, coor, ",");
									}
									s.mpw_store_add(po);
									extra--;
								}
								// The remaining points follow at steps of dd, so they use the
								// spacing from the branch above that set extra above 1.
								n = dcorrect + dd;
								while (extra > 0) {
									string ts;
									cnt_poi++;
									ts=tp.getType(cnt_poi);
									getlinepoint (ref node, ref dist, ref cp, n + rand, dl, vl);
									Point poi = new Point (cp.x, cp.y, ts, pl.level);
									num2added++;
									doinherit(pl, poi);
									s.mpw_store_add (poi);
									extra--;
									n = n + dd;
								}
							}
						}
				}
				mpw_msgs.msg("mark polyline with poi: done, # of included POIs:" +num2added.ToString()+ "\n");
			} else { // polygon
				// The point is the plain average of all vertices over all contours, not an area
				// centroid. For example, the square (0,0),(2,0),(2,2),(0,2) gives (1,1).
				mpw_msgs.msg("mark polyline with poi: adding POIs at centre of polygons... ");
				int num2added=0;
				for (int i = 0; i < s.num_polygons; i++) {
					MpwObject pg = s.polygons [i];
					double cnt = 0;
					Vertex p = new Vertex(0,0);
					for (int j = 0; j < pg.num_contours; j++) {
						VertexList vl = pg.contour [j];
						for (int k = 0; k < vl.vertex.Count; k++) {
							p.x += vl[k].x;
							p.y += vl[k].y;
							cnt++;
						}
					}
					p.x /= cnt;
					p.y /= cnt;
					Point pt = new Point (p.x, p.y, type, pg.level);
					doinherit (pg, pt);
					s.mpw_store_add (pt);
					num2added++;
				}
				mpw_msgs.msg("mark polyline with poi: done, # of included POIs:" +num2added.ToString()+ "\n");
			}
			return 0;
		}
	}
}
