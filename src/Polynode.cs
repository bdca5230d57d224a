/*
 * Multi-vertex map object for polylines and polygons: a list of VertexList contours with cached
 * Bounds, plus sorted dontdrop vertices, a road id, a priority and a deleted flag. AddContour and
 * SetContour only extend the cached bounds, and removals leave them as they are until
 * CalculateBounds runs. FindInDontdrops and AddDontdrops expect dontdrops in VertexComparer order
 * (x, then y). SearchSortedvertices needs CreateSortedvertices to have built sorted copies first.
 * SplitByLevels moves contours into per-level copies, and DetectHoles, BringHolesToBack and
 * SetWindingByHole work from the hole flags.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
	public class Polynode : MpwObject
	{
		/// <summary>
		/// Chooses what the cloning constructor copies: the base part always, contours for the
		/// geometry values, and the remaining fields for the two everything values.
		/// </summary>
		public enum clone_deepness { only_inherited=0, inhertied_and_geometry=1, everything_but_geometry=2, everything=3 };

		private FastRemoveList<VertexList> Pcontour;
		private VertexList Pdontdrops;
		private int Proadid;
		private Bounds Pbounds;
		private sbyte Pprior;
		/// <summary>
		/// Per-contour sorted copies of the vertices for SearchSortedvertices; null until
		/// CreateSortedvertices runs, and not updated when contours change.
		/// </summary>
		private FastRemoveList<VertexList> Psortedvertices;
		private bool Pdeleted;
		
		public bool deleted
		{
			get { return Pdeleted; }
			set { Pdeleted = value; }
		}

		public int roadid
		{ // node roadID, polyline roadlimit
			get { return Proadid; }
			set { Proadid = value; }
		}
		
		public override FastRemoveList<VertexList> contour 
		{
			get{
				return Pcontour;
			}
		}

		public VertexList dontdrops
		{
			get {
				return Pdontdrops;
			}
			set {
				Pdontdrops = value;
                // Sorting on assignment keeps the list ready for FindInDontdrops and AddDontdrops.
                if (Pdontdrops != null)
                {
                    Pdontdrops.sort();
                }
			}
		}

		public override Bounds bounds {
			get {
				return Pbounds;
			}
		}

		public sbyte prior {
			get {
				return Pprior;
			}
			set {
				Pprior = value;
			}
		}

		public override Bounds CalculateBounds()
		{
			return CalculateBounds(true);
		}

		/// <summary>
		/// With deep, each contour's own bounds are recomputed first; otherwise the cached contour
		/// bounds are used.
		/// </summary>
		public Bounds CalculateBounds(bool deep)
		{
			Pbounds.Reset();
			foreach( VertexList vl in Pcontour) 
			{
				if( deep ) vl.CalculateBounds ();
				Pbounds.Extend(vl.bounds);
			}
			return Pbounds;
		}

		private void init()
		{
			Pdontdrops    = null;
			Proadid       = -1;
			Pbounds       = new Bounds(true);
			Pprior        = -1;
			Psortedvertices = null;
			Pdeleted      = false;
		}

		public Polynode():base()
		{
			init();
			Pcontour             = new FastRemoveList<VertexList>();
		}

		public Polynode(Polynode sample, int cap):base(sample)
		{
			init();
			Pcontour = new FastRemoveList<VertexList>(cap);
		}

		public Polynode(Polynode sample):base(sample)
		{
			// Copies the base part only: no contours, fresh bounds and default fields. init does
			// not touch Pcontour, so setting it first is kept.
			Pcontour             = new FastRemoveList<VertexList>();
			init();
		}

		public Polynode(Polynode other, clone_deepness deep):base(other) //clones everything
		{
			init();
			if( deep == clone_deepness.inhertied_and_geometry || deep == clone_deepness.everything ){
				Pcontour = new FastRemoveList<VertexList>(other.Pcontour.Count);
				foreach( VertexList vl in other.Pcontour ) {
					Pcontour.Add(new VertexList(vl));
				}
				CalculateBounds();
			}
			else {
				Pcontour = new FastRemoveList<VertexList>();
			}
			if( deep == clone_deepness.everything || deep == clone_deepness.everything_but_geometry )
			{
				if(other.Pdontdrops != null)
					Pdontdrops = new VertexList(other.Pdontdrops);
				Proadid = other.Proadid;
				// The sorted copies are rebuilt from this object's contours; with
				// everything_but_geometry those are empty, so the list is empty.
				if(other.Psortedvertices != null)
				  CreateSortedvertices();
				Pdeleted = other.Pdeleted;
				Pprior = other.Pprior;
			}
		}

		public Polynode(int cap):base()
		{
			init();
			Pcontour         =  new FastRemoveList<VertexList>(cap);
		}

		/* AddContour(VertexList vl, bool hole)
		 * Ads contour to the last place of the array... */
		public void AddContour(VertexList vl, bool hole)
		{
			vl.hole = hole;
			AddContour (vl);
		}

		/* AddContour(VertexList vl)
		 * Ads contour to the last place of the array... */
		public void AddContour(VertexList vl)
		{
			Pcontour.Add(vl);
			// Uses the contour's cached bounds, so they must be current before adding.
			Pbounds.Extend (vl.bounds);
		}

		/** Forwards the given vertex list to the given place */
		public void SetContour(VertexList vl, int index)
		{
			Pcontour[index] = vl;
			// Bounds only grow here; the replaced contour's extent remains until CalculateBounds.
			Pbounds.Extend (vl.bounds);
		}

		/** Forwards the given list of VertexLists */
		public void SetContour(FastRemoveList<VertexList> l)
		{
			Pcontour = l;
			CalculateBounds();
		}

		/* RemoveContour(int index)
		 * Remove VertexList from given place, returns with VertexList */
		public VertexList RemoveContour(int index)
		{
			VertexList ret = this[index];
			// Bounds are not recalculated after removal.
			Pcontour.RemoveAt(index);
			return ret;
		}

        /* RemoveRnodes()
         * Remove all road nodes from contour nodes
         */
        public void RemoveRnodes()
        {
            foreach (VertexList vl in contour)
            {
                vl.ClearRnodes();
            }
        }

        /* Deletes extra vertices that does not need when caching values */
        public void RemoveExternals()
        {
            foreach (VertexList vl in contour)
            {
                vl.ClearExternals();
            }
        }

        public override int num_contours
        {
            get
            {
                return Pcontour.Count;
            }
        }

		public VertexList this[int index]{
			get{
				return Pcontour[index];
			}
		}

		public Polynode Clip (GpcOperation operation, Polynode polygon)
		{
			return GpcWrapper.Clip(operation, this, polygon);
		}

		public override bool IsEmpty(){
			return Pcontour.Count == 0;
		}
		
		/// <summary>
		/// Declared without override, so a call through an MpwObject reference reaches the base
		/// version.
		/// </summary>
		public Dictionary<sbyte, Polynode> SplitByLevels()
		{
			bool multilevel = false;
			sbyte oneleveled = NOLEVELS;
			foreach( VertexList vl in Pcontour ) {
				if( oneleveled == NOLEVELS ) oneleveled = vl.level;
				else if ( vl.level != oneleveled ) {
					multilevel = true;
					break;
				}
			}
			// All contours on one level, or no contours: the level is stored directly (NOLEVELS
			// when empty) and null is returned.
			if( !multilevel ) {
				Plevel = oneleveled;
				return null;
			}
			var retdict = new Dictionary<sbyte, Polynode>();
			sbyte last_level = NOLEVELS;
			bool first = true;
			// Contours at the first contour's level stay here; every other contour is removed at i
			// without advancing i and appended to that level's copy. Example, levels [0,1,0,2]:
			// this keeps two level-0 contours, and new nodes get one each at levels 1 and 2.
			for(int i=0; i < num_contours; ){
				VertexList vl = this[i];
				Polynode onelevel;
				// The first pass registers this node and repeats index 0, so the next pass keeps
				// contour 0 through the same-level branch.
				if( first ){
					retdict.Add(vl.level, this);
					Plevel = last_level = vl.level;
					first = false;
					continue;
				}
				if( last_level == vl.level  ) {
					i++;
					continue;
				}
				if( !retdict.TryGetValue ( vl.level, out onelevel ) ) { // no dict found for level
					// The copy takes kind and extras but no contours; its bounds grow as contours
					// are added.
					onelevel = new Polynode(this);
					onelevel.Plevel  = vl.level;
					onelevel.Pdontdrops = dontdrops == null? null : new VertexList(dontdrops);
					retdict.Add(vl.level, onelevel);
				}
				RemoveContour(i);
				onelevel.AddContour (vl);
			}
			return retdict;
		}

		public void AddDontdrop(Vertex v)
		{
			// Appends without sorting, so ordered lookups rely on vertices arriving in order.
			if( Pdontdrops == null )
				Pdontdrops = new VertexList();
			Pdontdrops.AddVertex (v);
		}

		public void RemoveDontdrops()
		{
			Pdontdrops = null;
		}

		/** Incorporates the other node's dontdrops into this node's dontdrops. */
		public void AddDontdrops(Polynode o2)
		{
			if(o2.Pdontdrops == null || o2.Pdontdrops.num_vertices == 0)
				return;
			if(Pdontdrops == null || Pdontdrops.num_vertices == 0){
				if(o2.Pdontdrops != null && o2.Pdontdrops.num_vertices > 0)
				{
					Pdontdrops = new VertexList(o2.Pdontdrops, true);
				}
				return;
			}

			// Two-pointer merge of two sorted lists; a vertex present in both is written once.
			// Example: [(1,1),(2,0)] and [(1,1),(3,0)] give [(1,1),(2,0),(3,0)].
			int ctr1 = 0, ctr2 = 0, retctr = 0;
			int ln1 = Pdontdrops.num_vertices;
			int ln2 = o2.dontdrops.num_vertices;
			if( ln2 > 0 )
			{
                VertexList ret = new VertexList(ln1 + ln2);
				int order;
				while (ctr1 < ln1 && ctr2 < ln2) {
					order = VertexComparer.SCompare(Pdontdrops.vertex[ctr1], o2.Pdontdrops.vertex[ctr2]);
					switch (order) {
					case 0: // same
						ctr2++;
						ret[retctr++] = Pdontdrops.vertex[ctr1++];
						break;
					case -1:
						ret[retctr++] = Pdontdrops.vertex[ctr1++];
						break;
					case 1:
						ret[retctr++] = o2.Pdontdrops.vertex[ctr2++];
						break;
					}
				}
				while (ctr1 < ln1)
					ret[retctr++] = Pdontdrops.vertex[ctr1++];
				while (ctr2 < ln2)
					ret[retctr++] = o2.Pdontdrops.vertex[ctr2++];
					
				ret.vertex.TrimExcess ();
				Pdontdrops = ret;
			}
		}

		public void RoundNodes(byte decimals)
		{
			for(int cont=0; cont < Pcontour.Count ;cont++){
				VertexList vl = Pcontour[cont];
				for(int node=0; node < vl.num_vertices ; node++){
					// Coordinates are rounded in place, then bounds are rebuilt from all contours.
					vl.SetVertex(node, mpw_math.MROUND(vl[node].x, decimals), mpw_math.MROUND(vl[node].y, decimals));
				}
			}
			CalculateBounds();
		}

		public void DetectHoles(double node_ratio)
		{
			int ctr;
			for (int i=0; i < Pcontour.Count; i++) {
				int hole_ctr = 0;
				// Counts the other contours that contain contour i; an odd count marks a hole. A
				// ring inside one outer ring is a hole, but a ring contained twice is not.
				for(ctr=0; ctr < Pcontour.Count ; ctr++){
					if( ctr != i ) {
						if( node_ratio == 0.0 ) {
							if (Pcontour[ctr].DumbContains(Pcontour[i])) {
								hole_ctr++;
							}
						}
						else {
							// With a nonzero ratio, containment means the share of i's vertices
							// inside reaches node_ratio; 3 of 4 gives 0.75.
							if((((double)Pcontour[ctr].DumbContainsNumnodes(Pcontour[i])) / Pcontour[i].num_vertices) >= node_ratio )
								{
								hole_ctr++;
								}
						}
					}
				}
				if( hole_ctr % 2 == 1 ) Pcontour[i].hole = true;
				else Pcontour[i].hole = false;
			}
		}

		public override double Distance(Vertex v, bool ignore_pip)
		{
			int firstcontour;
			double dist = double.MaxValue;
			// If is_in_polygon returns anything but -1, the distance is negated below, so inside
			// points get negative values.
			if( Pkind == POLYGON_INT && !ignore_pip)
				firstcontour = mpw_pip.is_in_polygon(v, this);
			else
				firstcontour = -1;
			for(int i=0; i < Pcontour.Count ; i++){
				for(int j=0; j < Pcontour[i].num_vertices - 1 ; j++){
					// Minimum over every segment of every contour; with no segments the result
					// stays MaxValue.
					dist = Math.Min(dist, Generalize.section_point_spheric_distance(Pcontour[i].vertex[j], Pcontour[i].vertex[j+1], v));
				}
				if( Pkind == POLYGON_INT ) {
					// Polygons also measure the closing segment from the last vertex back to the
					// first.
					dist = Math.Min(dist, Generalize.section_point_spheric_distance(Pcontour[i].vertex[0], Pcontour[i].vertex[Pcontour[i].num_vertices-1], v));
				}
			}
			if( Pkind == POLYGON_INT && firstcontour != -1 ) dist = -1*dist;
			return dist;
		}

		public override int NodeCount()
		{
			int ret=0;
			for(int i=0; i < Pcontour.Count ; i++){
				ret += Pcontour[i].vertex.Count;
			}
			return ret;
		}

		//Calculates the center of gravity
		public Vertex Centroid()
		{
			// Plain average of all vertices, not an area centroid; with no vertices the divisions
			// give NaN.
			Vertex ret;
			ret.x = 0;
			ret.y = 0;
			int divider = 0;
			for (int cont=0; cont < Pcontour.Count ; cont++) {
				VertexList vl = Pcontour[cont];
				for(int vert=0; vert < vl.num_vertices ; vert++){
					divider++;
					ret.x += vl[vert].x;
					ret.y += vl[vert].y;
				}
			}
			ret.x /= divider;
			ret.y /= divider;
			return ret;
		}
		
		///<summary>Gets the center of the polygon by bounds. Affects some additions to memory</summary>
		public Vertex Center()
		{
			// Rebuilds bounds deeply first, so the result is the center of the current bounding
			// box.
			CalculateBounds();
			return bounds.Center;
		}

		public void CreateSortedvertices()
		{
			Psortedvertices = new FastRemoveList<VertexList>(num_contours);
			for(int contn=0; contn < num_contours; contn++){
				VertexList vl = new VertexList(Pcontour[contn].num_vertices);
				for(int noden=0; noden < Pcontour[contn].num_vertices; noden++)
				{
					vl.AddVertex (Pcontour[contn].vertex[noden]);
				}
				vl.sort();
				Psortedvertices.Add (vl);
			}
		}

		public void FreeSortedvertices()
		{
			Psortedvertices = null;
		}

		/// <summary>
		/// Binary search in contour contn's sorted copy; the index refers to that copy, not the
		/// contour's own order, and -1 means not found.
		/// </summary>
		public int SearchSortedvertices(double x, double y, int contn)
		{
			VertexList vl = Pcontour[contn];
			int low = 0, high = vl.num_vertices-1;
			int middle = high/2;
			while(high - low > 0){
				if( Psortedvertices[contn][middle].x == x && Psortedvertices[contn][middle].y == y) break;
				int comparefirst;
				if(Psortedvertices[contn][middle].x==x)
					comparefirst= Psortedvertices[contn][middle].y < y ? -1:1;
				else
					comparefirst= Psortedvertices[contn][middle].x < x ? -1:1;
				if( comparefirst == -1 ) low = middle+1;
				else high = middle-1;
				middle = (low+high)/2;
			}
			if( Psortedvertices[contn][middle].x == x && Psortedvertices[contn][middle].y == y)
				return middle;
			return -1;
		}

		public bool IsOneway(bool use_old_onewayness)
		{
			string routeparam;
			// Old style needs DirIndicator to be exactly "1"; otherwise the fifth character of
			// RouteParam must be '1', and a missing or shorter value gives false.
			if (use_old_onewayness) {
				routeparam = GetExtra("DirIndicator");
				if (routeparam == null)
					return false;
				return routeparam.Equals ("1");
			}
            else
            {
				routeparam = GetExtra("RouteParam");
				if(routeparam == null) return false;
				if(routeparam.Length < 5) return false;
				return routeparam[4] == '1';
			}
		}
		
		public void BringHolesToBack(bool use_mapedit_holes)
		{
			if(num_contours <= 1) return;
			int front = 0, back = num_contours-1;
			if (use_mapedit_holes)
				DetectHoles (0.0);
			// Moves non-holes to the front and holes to the back by swapping a front hole with a
			// back non-hole; order within each group is not kept. Each pass moves a pointer, so
			// the loop ends.
			while(front < back){
				if( Pcontour[front].hole && !Pcontour[back].hole ){ //Need replace
					VertexList tmp = contour[front];
					contour[front] = contour[back];
					contour[back] = tmp;
					front++;
					back--;
					continue;
				}
				if(!Pcontour[front].hole) front++;
				if(Pcontour[back].hole) back--;
			}
		}

		/*Returns how many dontdrops are there in this point, either -1 if not found, or the index
		 * WARNING: The dontdrops lists *MUST* be ordered for this*/
		public int FindInDontdrops(double x, double y){
			if(Pdontdrops != null) {
				return Pdontdrops.FindInOrdered(x, y);
			}
			return -1;
		}

		public void KeepOnlyFirstElement()
		{
			// Bounds still include the dropped contours until CalculateBounds.
			if(Pcontour.Count > 1)
				Pcontour.RemoveRange (1, Pcontour.Count-1);
		}

		public void SwapContours(int i, int j)
		{
			// Invalid or equal indices are ignored.
			if(i<0 || j<0 || i >= num_contours || j >= num_contours || i==j) return;
			VertexList tmp = contour[i];
			contour[i] = contour[j];
			contour[j] = tmp;
		}

		public void SetWindingByHole()
		{
			for (int i=0; i < num_contours; i++) {
				VertexList vl = contour[i];
				double area = vl.Area();
				// Non-holes end with positive Area() and holes with negative; zero-area contours
				// are left as they are.
				if( (!vl.hole && area < 0.0) || ( vl.hole && area > 0.0 ) )
					vl.Invert();
			}
		}

		public override bool CompareGeom(MpwObject other)
		{
			if( kind != other.kind ) return false;
			// Cached bounds are compared, so stale bounds on either side can make equal shapes
			// differ.
			if( !bounds.Equals ( other.bounds ) ) return false;
			Polynode nother = (Polynode)other;
			if( num_contours != other.num_contours ) return false;
			for(int i=0; i < num_contours; i++ ) {
				// Contours are compared pairwise in order, so the same rings in a different order
				// do not match.
				if(!contour[i].CompareGeom (other.contour[i]))
					return false;
			}
			return true;
		}

		public override int num_vertices
		{
			get
			{
				int ret = 0;
				foreach( VertexList vl in Pcontour ) {
					ret += vl.num_vertices;
				}
				return ret;
			}
		}
	}
}
