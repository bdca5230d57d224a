/*
 * Keeps polylines and polygon contours as VertexList objects: ordered vertex lists with a cached
 * bounding box, hole, level and deleted flags, start and end external flags and an optional rnode
 * list, plus editing, splitting, joining, reversal, area, length and sorted lookup. Three
 * mpw_function commands share one pattern: IsItsCommand matches the command switch, Create returns
 * a new instance, Parse takes option switches and Exec walks the objects of an mpw_store.
 * mpw_add_bound_extra stores each object's bounds as text, mpw_boundary_mark flags polyline ends
 * that meet a boundary polygon, and mpw_calculate changes a numeric extra or smooths elevation
 * lists.
 */
using System;
using System.IO;
using System.Text;
 
using System.Collections.Generic;







namespace mp.wiz
{
/// <summary>
/// An ordered vertex sequence used both as an open polyline and as a polygon contour; Area wraps
/// around to the first vertex while Length does not.
/// </summary>
public class VertexList
{
	
	// if it belongs to a hole as a polygon
	
	private bool Phole;
	/// <summary>
	/// Every constructor assigns a new list, and reset clears it in place rather than replacing it.
	/// </summary>
	private List<Vertex> Pvertex=null;
	/// <summary>
	/// Set by boundary marking when the first vertex touches the boundary; Invert swaps it with
	/// Pnd_external, and Join takes the end flag from the joined list.
	/// </summary>
	private bool  Pst_external;
	private bool  Pnd_external;
	/// <summary>
	/// init sets it to -1.
	/// </summary>
	private sbyte  Plevel;
	
	/// <summary>
	/// Stays null until AddRnode; num_rnodes treats null as zero entries.
	/// </summary>
	private List<rnode> Prnodes=null;
	/// <summary>
	/// Grown by every AddVertex overload, but not by SetVertex, the indexer, removals or Join;
	/// CalculateBounds rebuilds it from the current vertices.
	/// </summary>
	private Bounds Pbounds;
	
	private bool  Pdeleted;
	
	
	public List<Vertex> vertex
	{ 
		get { return Pvertex; }
		set { Pvertex=value; }
	}
	
	public int num_vertices
	{ 
		get { return Pvertex.Count; }
	}
	
	public bool  hole
	{ 
		get { return Phole; }
		set { Phole=value; }
	}
	
	public sbyte  level
	{ 
		get { return Plevel; }
		set { Plevel=value; }
	}
	
	public bool  st_external
	{ 
		get { return Pst_external; }
		set { Pst_external=value; }
	}
	
	public bool  nd_external
	{ 
		get { return Pnd_external; }
		set { Pnd_external=value; }
	}
	
	public bool  deleted
	{ 
		get { return Pdeleted; }
		set { Pdeleted=value; }
	}
	
	public Vertex this[int index] 
	{
		get 
		{
			return Pvertex[index];
		} 
		set 
		{ 
			Pvertex[index]=value; 
		}
	}
	
	
	public Bounds bounds
	{
		get { return Pbounds; }
	}
	
	
	public void AddVertex(Vertex v)
	{
		Pvertex.Add(v);
		Pbounds.Extend(v);
	}
	
	public void AddVertex(double x, double y)
	{
		Vertex v=new Vertex(x, y);
		Pvertex.Add(v);
		Pbounds.Extend(v);
	}
	
	// adds a vertex 'v' after the order 'ord'
	// when ord = -1, it is placed before all vertices
	public void AddVertex(Vertex v, int ord)
	{
		// ord is clamped to 0..Count and used as the List.Insert index, so v lands before the
		// vertex at ord: with A,B,C and ord 1 the list becomes A,v,B,C, and -1 puts v first.
		if(ord > Pvertex.Count) 
			ord=Pvertex.Count;
		else if(ord < 0)
			ord=0;
		
		
		Pbounds.Extend(v);
		
		Pvertex.Insert(ord, v);
	}
	
	public void SetVertex(int index, double x, double y)
	{
		Pvertex[index]=(new Vertex(x, y));
	}
	
	/// <summary>
	/// Resets, then extends over every vertex; call it after edits that bypass AddVertex, as Split
	/// does for both halves.
	/// </summary>
	public Bounds CalculateBounds()
	{
		Pbounds.Reset();
		foreach(Vertex v in Pvertex)
			Pbounds.Extend(v);
		return Pbounds;
	}
	
	public void RemoveVertex(int index)
	{
		Pvertex.RemoveAt(index);
	}
	
	public void RemoveVertices(int index, int n)
	{
		Pvertex.RemoveRange(index, n);
	}
	
	
	
	
	// shifts the vertices left
	// the first 'c' vertices become the last
	
	public void ShiftLeft(int c)
	{
		if(c < 1)
		   throw new System.Exception("VertexList.Shift: c less than 1");
		
		
		// Pvertex.Count <= c <=> Pvertex.Count-c <= 0
		if(Pvertex.Count <= c) return;
		
		// takes the vertices after the first 'c'
		List<Vertex> last=Pvertex.GetRange(c, Pvertex.Count-c);
		
		
		// copies the first 'c' vertices to the end of the list
		int i=c-1;
		// Copies run from the highest index down, so each source is read before it is overwritten:
		// with A,B,C,D,E and c=2, i_dist=3 gives A,B,C,A,B, then the saved C,D,E fill the front to
		// make C,D,E,A,B.
		int i_dist=Pvertex.Count-i-1;
		for(; i >= 0; i--)
			Pvertex[i+i_dist]=Pvertex[i];
		
		// puts the taken vertices at the beginning of the list
		i=0;
		for(; i < last.Count; i++)
			Pvertex[i]=last[i];
	}
	
	
	
	public void AddRnode(rnode rn)
	{
		if(Prnodes==null) Prnodes=new List<rnode>();
		Prnodes.Add(rn);
	}
	
	/// <summary>
	/// A non-null list is kept but emptied, so rnodes then returns an empty list rather than null;
	/// TrimExcess frees its storage.
	/// </summary>
	public void ClearRnodes()
	{
		if(Prnodes!=null)
		{
			Prnodes.Clear();
			Prnodes.TrimExcess();
		}
	}
	
	
	public void SortRnodesByNodeOrd()
	{
		if(Prnodes==null || Prnodes.Count==0) return;
		// taken care of by the comparable interface
		Prnodes.Sort();
	}
	
	public void ClearExternals()
	{
		st_external=nd_external=false;
	}
	
	public List<rnode> rnodes
	{
		get { return Prnodes; }
	}
	
	public int num_rnodes
	{
		get 
		{
			if(Prnodes==null) return 0;
			else return Prnodes.Count;
		}
	}
	
	/// <summary>
	/// Shared by the constructors and reset; it leaves the vertex list alone, so callers set or
	/// clear Pvertex themselves.
	/// </summary>
	private void init()
	{
		Phole=false;
		Plevel=-1;
		
		Pst_external=false;
		Pnd_external=false;
		
		Prnodes=null;
		
		Pbounds=new Bounds(true);
		Pdeleted=false;
	}
	
	public void reset()
	{
		init();
		Pvertex.Clear();
	}
	
	public VertexList()
	{
		Pvertex=new List<Vertex>();
		init();
	}
	
	public VertexList(int cap)
	{
		Pvertex=new List<Vertex>(cap);
		init();
	}
	
	// shallow copy
	// new list besides sample's vertices are
	// exactly the same as sample's
	public VertexList(VertexList sample)
		:this(sample, true)
	{
	}
	
	/// <summary>
	/// With deep true, new vertex and rnode lists hold the same elements as sample's, and the
	/// bounds are taken over; with deep false, the vertex list starts empty, rnodes are null and
	/// the bounds keep their field default, which Split then rebuilds. deleted is not copied and
	/// starts false.
	/// </summary>
	public VertexList(VertexList sample, bool deep)
	{
		if(deep)
		{
			Pvertex=new List<Vertex>(sample.num_vertices);
			for(int i=0; i<sample.num_vertices; i++)
				Pvertex.Add(sample.Pvertex[i]);
		}
		else
			Pvertex=new List<Vertex>();
		
		
		Phole=sample.Phole;
		Pst_external=sample.Pst_external;
		Pnd_external=sample.Pnd_external;
		Plevel=sample.Plevel;
		
		if(deep && sample.Prnodes != null)
		{
			Prnodes=new List<rnode> (sample.Prnodes.Count);
			foreach(rnode rn in sample.Prnodes)
				Prnodes.Add(rn);
		}
		else
			Prnodes=null;
		
		
		if(deep)
			Pbounds= sample.Pbounds;
	}
	
	/// <summary>
	/// mpw_boundary_mark sorts its lookup list this way before calling FindInOrdered.
	/// </summary>
	public void  sort()
	{
		Pvertex.Sort(new VertexComparer());
	}
	
	/// <summary>
	/// A result of -1 from mpw_pip.is_in_contour counts as outside and any other as inside; only
	/// inner's vertices are tested, not the edges between them.
	/// </summary>
	public bool DumbContains(VertexList inner)
	{
		// trivial
		if(Pbounds.Disjunct(inner.bounds)) return false;
		
		// complex
		for(int i=0; i<inner.num_vertices; i++)
			if(mpw_pip.is_in_contour(inner.vertex[i], this)==-1) return false;
		
		return true;
	}
	
	/// <summary>
	/// Counts inner's vertices that do not get -1 from is_in_contour; 0 when the bounds are
	/// disjoint.
	/// </summary>
	public int DumbContainsNumnodes(VertexList inner)
	{
		int succ=0;
		// trivial
		if(Pbounds.Disjunct(inner.bounds)) return 0;
		
		// complex
		for(int i=0; i<inner.num_vertices; i++)
			if(mpw_pip.is_in_contour(inner.vertex[i], this)!=-1) succ++;
		
		return succ;
	}
	
	/// <summary>
	/// index must lie in 1..Count-2. The vertex at index ends this list and starts the new one:
	/// with five vertices and index 2, this keeps 0,1,2 and the result gets 2,3,4. The result
	/// copies the flags, gets no rnodes, and both bounds are recalculated.
	/// </summary>
	public VertexList Split(int index)
	{
		// otherwise loest a gepet
		if(index <= 0 || index >= Pvertex.Count-1) return null;
		
		List<Vertex> rest_list=Pvertex.GetRange(index, Pvertex.Count-index);
		
		VertexList re=new VertexList(this, false);
		Pvertex.RemoveRange(index+1, Pvertex.Count-index-1);
		
		re.Pvertex=rest_list;
		
		re.CalculateBounds();
		CalculateBounds();
		return re;
	}
	
	/// <summary>
	/// Reverses vertices in place, swaps the external flags and maps each rnode nodeord to
	/// Count-1-nodeord, so with 5 vertices an rnode at 1 moves to 3.
	/// </summary>
	public void Invert()
	{
		Vertex S;
		int i;
		int last=vertex.Count;
		
		for(i=0; i<last/2; i++)
		{
			S=vertex[i];
			vertex[i]=vertex[last-1-i];
			vertex[last-1-i]=S;
		}
		
		// swap externals
		bool swap=st_external;
		st_external=nd_external;
		nd_external=swap;
		
		// invert rnodes
		for(i=0; rnodes!=null && i<rnodes.Count; i++)
		{
			rnode rt=rnodes[i]; //local copy of a structure
			//readonly in foreach -> for
			rt.nodeord=vertex.Count-1-rnodes[i].nodeord;
			rnodes[i]=rt;
		}
	}
	
	/// <summary>
	/// Appends other's vertices except its first, so A,B,C joined with C,D gives A,B,C,D. This list
	/// takes other's end flag, both lists lose their rnodes, and Pbounds is not extended.
	/// </summary>
	public void Join(VertexList other)
	{
		if(other==null || other.num_vertices <= 1) return;
		
		Pvertex.Capacity=Pvertex.Count+other.Pvertex.Count;
		List<Vertex>.Enumerator ee=other.Pvertex.GetEnumerator();
			
		// Steps onto other's first vertex without adding it.
		ee.MoveNext();
		while(ee.MoveNext())
			Pvertex.Add(ee.Current);
		
		nd_external=other.nd_external;
		
		// rnode task is left to the caller
		if(Prnodes!=null) Prnodes=null;
		if(other.Prnodes!=null) other.Prnodes=null;
	}
	
	
	/// <summary>
	/// Signed area from the sum of (x2-x1)(y1+y2) over every edge, including the closing one. For
	/// (0,0),(1,0),(1,1),(0,1) the sum is -2 and the result -1, so counterclockwise order with y
	/// upward is negative and clockwise is positive. Fewer than three vertices give 0.
	/// </summary>
	public double  Area()
	{
		double sum=0.0f;
		int i;
		
		Vertex V1, V2;
		int cpsize=vertex.Count;
		
		if(cpsize <= 2) return 0.0f;
		
		for (i=0; i<cpsize; i++)
		{
			V1=vertex[i];
			V2=vertex[(i+1)==cpsize ? 0 : i+1];
			
			sum+=(V2.x-V1.x)*(V1.y+V2.y);
		}
		
		return sum*0.5f;
	}
	
	/// <summary>
	/// Treats x and y as degrees at 40,000,000/360 metres per degree on both axes, scaled by the
	/// cosine of the latitude midway between the bounds' y limits; it reads the cached bounds, so
	/// they need to be current.
	/// </summary>
	public double  AreaSqm()
	{
		Bounds b=bounds;
		double kos=Math.Cos(((b.max.y+b.min.y)/2.0f) * Math.PI/180.0f);
		return Math.Abs(Area()) * 40000000.0f/360 * 40000000.0f/360 * kos;
	}
	
	
	/// <summary>
	/// Sums spherical distances between consecutive vertices with no closing segment.
	/// </summary>
	public double  Length()
	{
		int i;
		double l=0.0f;
		
		for(i=1; i<Pvertex.Count; i++)
			l+=mpw_math.spheric_distance(Pvertex[i-1], Pvertex[i]);
		
		return l;
	}
	
	public double  Length(int from, int to)
	{
		int i;
		double l=0.0f;
		
		// Empty or reversed ranges and out-of-range ends give 0; to may be the last index.
		if(from >=  to || from < 0 || to >= this.num_vertices) return 0.0f;
		
		for(i=from+1; i<=to; i++)
			l+=mpw_math.spheric_distance(Pvertex[i-1], Pvertex[i]);
		
		return l;
	}
	
	
	// finds the exact point of the Polyline, with precise equality
	// if none found, returns -1
	public int FindInOrdered(double x, double y)
	{
		// Binary search over a list ordered by x, then y, ascending, the order compared below.
		// With x values 1,3,5,7 and equal y, a search for 5 starts at m=1, moves l to 2 and finds
		// index 2. The loop stops on a match or when the window is one element wide, and the final
		// test decides.
		int l=0;
		int r=num_vertices-1;
		int m=(r)/2;
		
		if(r < 0) return -1;
		
		while(r-l > 0 && 
			(Pvertex[m].x!=x || Pvertex[m].y!=y))
		{
			if ((Pvertex[m].x==x ? Pvertex[m].y<y ? -1 : 1 : Pvertex[m].x<x ? -1 : 1) == -1)
				l=m+1;
			else
				r=m-1;
			
			m=(l+r)/2;
		}
		
		if(Pvertex[m].x==x && Pvertex[m].y==y)
		   return m;
		
		else
		   return -1;
	}
	
	// copies the vertices from..to into a new list
	public VertexList CopyGeometryPart(int from, int to)
	{
		// inconsistent range
		if(to >= num_vertices) return null;
		
		VertexList nr=new VertexList();
		
		// GetRange takes from..to inclusive; the copy has default flags, no rnodes and bounds not
		// extended over these vertices.
		nr.Pvertex.AddRange(Pvertex.GetRange(from, 1+to-from));
		
		return nr;
	}
	
	
	// -1 shift to the left
	// +1 shift to the right
	public int ShiftVertexIndex(int curr, int add)
	{
		// Wraps both ways: with 5 vertices, 0 plus -1 gives -1 % 5 = -1, corrected to 4, and 4
		// plus 1 gives 0. An empty list makes the modulo divide by zero.
		int ret=(curr + add) % num_vertices;
		if(ret < 0) ret+=num_vertices;
		return ret;
	}
	
	
	
	/// <summary>
	/// Needs equal counts and each vertex matching at the same index under Vertex's != operator, so
	/// the same ring started elsewhere or reversed compares unequal.
	/// </summary>
	public bool CompareGeom(VertexList other)
	{
		if(num_vertices!=other.num_vertices)
			return false;
		
		for(int i=0; i<num_vertices; i++)
			if(vertex[i]!=other.vertex[i]) return false;


		return true;
	}
	
}


/// <summary>
/// Writes every object's bounding box into the extra named extraname, its numbers joined by
/// separator.
/// </summary>
internal class mpw_add_bound_extra		: mpw_function
{
	const string COMCHAR	="";
	const string COMSTRING	="-add_bound_extra";
	const string COMNAME	="add bound extra";
	
	// parameters
	string extraname = "Bounds";
	string separator = ",";
	
	
	public mpw_add_bound_extra(bool add) 	: base(add) {}
	
	public mpw_add_bound_extra() : base() {}
	
	public override bool IsItsCommand(string s) 
	{ 
		if(s.Equals(COMCHAR))
		   return true;
		if(s.Equals(COMSTRING))
		   return true;
		else
		   return false;
	}
	public override bool IsLevelDependant()
	{ 
		return false; 
	}
	
	
	/// <summary>
	/// parsed lacks PARSE_ARG_CONSUMED, so the argument is left for the caller; the instance starts
	/// with the default name and separator.
	/// </summary>
	public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
	{
		base.Create(sw, arg, out parsed, decs);
		
		mpw_add_bound_extra re=new mpw_add_bound_extra();
		
		
		// lepesszam/vagy jelzes hogy nem errol van szo
		parsed=PARSE_OK;
		
		return re;
	}
	
	/// <summary>
	/// Both options need a non-empty argument; unknown switches return PARSE_NOPE.
	/// </summary>
	public override int Parse(string sw, string arg)
	{
		int parsed=PARSE_NOPE;
		
		switch(sw)
		{
			case "-extra_name":
				if(arg == null || arg.Equals(""))
					throw new Exception(COMNAME + ": -extra_name requires an extra name");
				extraname=arg;
				parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			break;
			
			case "-separator":
				if(arg == null || arg.Equals(""))
					throw new Exception(COMNAME + ": -separator requires an extra name");
				separator=arg;
				parsed=PARSE_ARG_CONSUMED | PARSE_OK;
				break;
			
		}
		
		return parsed;
	}
	
	public override int Exec(mpw_store s, run_result rr)
	{
		int i;
		mpw_msgs.msg(COMNAME + ": adding " + extraname + "=<bounds> ... ");
		
		foreach (sbyte curr_type in MpwObject.REAL_KINDS)
		{
			// how many objects of this kind are there
			int nobjects=s.mpw_object_get_kind_number(curr_type);
			
			for(i=0; i<nobjects; i++)
			{
				MpwObject curr=s.mpw_object_get_object(curr_type, i);
				curr.SetExtra(extraname, curr.bounds.ToString(decimals, separator));
			}
		}
		
		
		mpw_msgs.msg("done" + "\n");
		return 0;
	}
}


/// <summary>
/// Reads one boundary polygon and sets st_external or nd_external on polyline contours whose first
/// or last vertex meets it.
/// </summary>
internal class mpw_boundary_mark: mpw_function
{
	const string COMCHAR	="-b";
	const string COMSTRING	="-boundary_node_mark";
	const string COMNAME	="boundary node mark";
	
	String pgonfilename    	= null;
	String pgonextra 		= null;
	/// <summary>
	/// Parse accepts only positive limits, so -1 means the distance test is off.
	/// </summary>
	double closeval 		= -1;		// disabled by default
	Polynode cp;
	
	/// <summary>
	/// Every boundary vertex, sorted in Exec so that FindInOrdered can search it.
	/// </summary>
	VertexList vs = new VertexList();
	
	
	public mpw_boundary_mark(bool add) 	: base(add) {}
	
	public mpw_boundary_mark() : base() { }
	
	public override bool IsItsCommand(string s) 
	{ 
		if(s.Equals(COMCHAR))     return true;
		if(s.Equals(COMSTRING)) 	 return true;
		else 				 return false;
	}
	public override bool IsLevelDependant()
	{ 
		return false; 
	}
	
	
	public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
	{
		base.Create(sw, arg, out parsed, decs);
		
		if(arg==null)
			throw new Exception(COMNAME + ": requires a filename argument");
		
		mpw_boundary_mark re=new mpw_boundary_mark();
		re.pgonfilename=arg;
		
		parsed=PARSE_ARG_CONSUMED | PARSE_OK;
		
		return re;
	}
	
	public override int Parse(string sw, string arg)
	{
		int parsed=PARSE_NOPE;
		
		switch(sw)
		{
			case "-C":
			case "-polygon_name":
				if(arg == null) throw new Exception(COMNAME + "requires an extra name - extra value pair");
				pgonextra=arg;
				parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			break;
			
			
			case "-l":
			case "-closeness_limit":
				if(arg == null || !ParseHelper.test_double(arg, out closeval) || closeval <= 0) 
					throw new Exception(COMNAME + ": -l requires a positive real number argument");
				parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			break;
			
		}
		
		return parsed;
	}
	
	/// <summary>
	/// With a closeness limit, each contour end is flagged when cp.Distance to it is within
	/// closeval, and the exact-vertex test is skipped; otherwise objects whose bounds miss the
	/// polygon's are skipped and an end is flagged only when its coordinates equal a polygon vertex
	/// exactly. Flags are only set, never cleared here.
	/// </summary>
	void boundary_mark_object(Polynode o) { int i=0;
		
		if(closeval != -1) 
		{
			for(i=0; i<o.num_contours; i++)
			{
				if(cp.Distance(o.contour[i].vertex[0], true)<=closeval)
					o.contour[i].st_external=true;
				if(cp.Distance(o.contour[i].vertex[o.contour[i].num_vertices-1], true)<=closeval)
					o.contour[i].nd_external=true;
			}
			return;
		}
		
		if(o.bounds.Disjunct(cp.bounds)) return;
		
		for(i=0; i<o.num_contours; i++)
		{
			if(vs.FindInOrdered(o.contour[i].vertex[0].x, o.contour[i].vertex[0].y)!=-1)
				o.contour[i].st_external=true;
			if(vs.FindInOrdered(o.contour[i].vertex[o.contour[i].num_vertices-1].x, o.contour[i].vertex[o.contour[i].num_vertices-1].y)!=-1)
				o.contour[i].nd_external=true;
		}
	}
	
	public override int Exec(mpw_store s, run_result rr)
	{
		int o_i;
		
		cp=mpw_mpio.read_one_polygon(pgonfilename, pgonextra, decimals);
		
		// A missing or empty polygon ends the command without marking anything.
		if(cp == null || cp.num_contours==0)
		{
			mpw_msgs.msg(" empty boundary-mark polygon...");
			return 0;
		}
		
		// gathering vertices for faster search
		for(o_i=0; o_i<cp.num_contours; o_i++)
			for(int v_i=0; v_i<cp.contour[o_i].num_vertices; v_i++)
				vs.AddVertex(cp.contour[o_i].vertex[v_i]);
		vs.sort();
		
		mpw_msgs.msg("boundary node mark: marking boundary polyline nodes... ");
		
		if(closeval != -1) 
			mpw_msgs.msg("also endings close to edges... ");
		
		// Only polylines are marked.
		for(o_i=0; o_i<s.num_polylines; o_i++)
			boundary_mark_object(s.polylines[o_i]);
		
		mpw_msgs.msg("done" + "\n");
		return 0;
	}
}

/// <summary>
/// Adds value to, or multiplies by value, a numeric extra on every object with optional rounding,
/// or with gauss smooths per-vertex elevation extras of polylines.
/// </summary>
internal class mpw_calculate: mpw_function
{
	const string COMSTRING	="-calculate";
	const string COMNAME	="calculate";
	
	enum opr {add, multiply, gauss};
	
	double value=0.0f;
	
	opr oper=opr.multiply;
	string extra="Label";
	
	// it is the integer value of when to round
	int round=int.MinValue;
	
	const double Theta = 1.5;
	/// <summary>
	/// 2*sqrt(1.5), about 2.449, the divisor in Gauss's exponent.
	/// </summary>
	static double Theta_mod=2.0f*Math.Sqrt(Theta);
	
	
	public mpw_calculate(bool add) 	: base(add) {}
	
	public mpw_calculate() : base() {}
	
	public override bool IsItsCommand(string s) 
	{ 
		if(s.Equals(COMSTRING))
		   return true;
		else
		   return false;
	}
	public override bool IsLevelDependant()
	{ 
		return false; 
	}
	
	public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
	{
		base.Create(sw, arg, out parsed, decs);
		
		mpw_calculate re=new mpw_calculate();
		
		// a lehetseges -c stb. utan illo decimalist dolgozzuk fel
		if(arg==null || !ParseHelper.test_double(arg, out re.value))
			throw new Exception(COMNAME + ": requires a real number value");
		
		
		parsed=PARSE_ARG_CONSUMED | PARSE_OK;
		return re;
	}
	
	public override int Parse(string sw, string arg)
	{
		int parsed=PARSE_NOPE;
		
		switch(sw)
		{
		case "-operation":
			if("multiply".Equals(arg))
				oper=opr.multiply;
			else if("add".Equals(arg))
				oper=opr.add;
			else if("gauss".Equals(arg))
				oper=opr.gauss;
			else
				throw new Exception(COMNAME + ": -operation: requires either 'add', 'multiply' or 'gauss'");
			parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			break;
			
		case "-extra":
			if(arg==null) throw new Exception(COMNAME+": -extra: requires an extra name");
			extra=arg;
			parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			break;
			
		case "-round":
			if(arg==null || !ParseHelper.test_int(arg, out round) || round > 15 || round < -15)
				throw new Exception(COMNAME+": -round: requires an integer value between -15 and 15 (inclusive)");
			parsed=PARSE_ARG_CONSUMED | PARSE_OK;
			break;
		}
		
		return parsed;
	}
	
	
	public override int Exec(mpw_store s, run_result rr)
	{
		mpw_msgs.msg("calculate: calculating... ");
		int i, num=0;
		
		foreach (sbyte curr_type in MpwObject.REAL_KINDS)
		{
			for(i=0; i<s.mpw_object_get_kind_number(curr_type); i++)
			{
				MpwObject curr=s.mpw_object_get_object(curr_type, i);
				string attr=null;
				double att=-1.0f;
				
				// Objects without the extra, or with a non-numeric one, are skipped and not
				// counted.
				if(oper!=opr.gauss)
				{
					attr=curr.GetExtra(extra);
					if(attr==null || !ParseHelper.test_double(attr, out att))
						continue;
				}
				
				
				switch(oper)
				{
					case opr.add: 			att+=value; 		break;
					case opr.multiply: 	att*=value; 		break;
					
					case opr.gauss: 		gauss(curr);		break;
				}
				
				if(oper!=opr.gauss)
				{
					// Non-negative round keeps that many decimals through Math.Round, which rounds
					// midpoints to even by default. Negative round goes to a power of ten:
					// round=-2 gives rn=100, and 1234.6 rounds to 1235, then
					// floor((1235+50)/100)*100 = 1200.
					if(round != int.MinValue)
					{
						if(round >= 0)
							att=Math.Round(att, round);
						else
						{
							double rn = Math.Pow(10.0f, (-1)*round);
							att = Math.Floor((Math.Round(att) + rn/2)/rn)*rn ;
						}
					}
					
					attr=att.ToString();
					
					curr.SetExtra(extra, attr);
				}
				
				// In gauss mode every object is counted, even those gauss leaves unchanged.
				num++;
			}
		}
		
		mpw_msgs.msg("done, " + num.ToString() + " calculations performed" + "\n");
		
		return 0;
	}
	
	/// <summary>
	/// Weight exp(-sqrt(5*currdist/Dist)/Theta_mod): 1 at distance 0, and at currdist=Dist=70 about
	/// exp(-2.236/2.449)=0.40.
	/// </summary>
	double Gauss(double currdist, double Dist)
	{
		double p = 5/Dist*currdist;
		return Math.Exp(-1 * Math.Sqrt(p)/ Theta_mod);
	}
	
	/// <summary>
	/// For each contour c, reads extra "ele"+c as comma-separated elevations, one per vertex,
	/// replaces each with a weighted mean over neighbours within Dist along the line, and writes
	/// the list back. A missing extra, a count mismatch or an unparsable value ends the whole
	/// object, so later contours are not processed.
	/// </summary>
	void gauss(MpwObject o)
	{
		// polylines only
		if(o.kind != MpwObject.POLYLINE_INT) return;
		
		for(int c = 0; c < o.num_contours; c++)
		{
			StreamWriter ssw = null;
			if(c==0) ssw = new StreamWriter(Stream.Null);
			
			// spread distance
			double Dist=70.0f; //meters!
			string ele_name="ele" + c.ToString();
			string ele_list = o.GetExtra(ele_name);
			if(ele_list==null) return; //no ele. attribute: skipping
			
			string[] ele_strs=ele_list.Split(
				new char[]{','}
				);
			
			if(ele_strs.Length != o.contour[c].num_vertices)
				return;
			
			// line elevation numbers!!
			double[] ele=new double[ele_strs.Length];
			double[] out_ele=new double[ele_strs.Length];
			
			int eles_i=0;
			foreach(string ss in ele_strs)
			{
				if(!ParseHelper.test_double(ss, out ele[eles_i++]))
					return;
			}
			
			
			
			VertexList curr_vl=o.contour[c];
			// Results go to out_ele, so every vertex averages the original values, not already
			// smoothed ones.
			for(int i = 0; i < ele.Length; i++)
			{
				double ossz1 = 0, ossz2 = 0;
				
				double dist = 0;
				int ind;
				double curr_ele=0;
				
				// iranyban visszafele
				ind=i;
				dist=0;
				bool it_was_in = true;
				while (ind > 0 & it_was_in)
				{
					dist += mpw_math.spheric_distance(curr_vl[ind], curr_vl[ind-1]);
					if(dist <= Dist)
					{
						ind--;
						curr_ele=Gauss(dist, Dist);
						if(c==0 && i == 863)
							ssw.WriteLine((-1*dist).ToString() + "\t" + curr_ele.ToString());
						
						ossz1 += ele[ind] * curr_ele;;
						ossz2 += curr_ele;
					}
					else
						it_was_in = false;
					
				}
				
				// iranyban elore
				ind = i;
				dist = 0;
				it_was_in = true;
				while (ind < ele.Length - 1 & it_was_in)
				{
					dist += mpw_math.spheric_distance(curr_vl[ind], curr_vl[ind + 1]);
					if (dist <= Dist)
					{
						ind++;
						curr_ele=Gauss(dist, Dist);
						if(c==0 && i == 863)
							ssw.WriteLine(dist.ToString() + "\t" + curr_ele.ToString());
						
						ossz1 += ele[ind] * curr_ele;;
						ossz2 += curr_ele;
					}
					else
						it_was_in = false;
				}
				
				// The vertex itself weighs Gauss(0)=1; dividing by the weight sum gives a weighted
				// mean, so a constant elevation list stays unchanged.
				curr_ele=Gauss(0, Dist);
				ossz1 += ele[i] * curr_ele;;
				ossz2 += curr_ele;
				
				
				ossz1 /= ossz2;
				out_ele[i] = ossz1;
			}
			
			StringBuilder sb=new StringBuilder();
			
			// Joins results with commas, the separator the input was split on.
			for(int i=0; i<out_ele.Length-1; i++)
				sb.Append(out_ele[i].ToString() + ",");
			sb.Append(out_ele[out_ele.Length-1].ToString());
			o.SetExtra(ele_name, sb.ToString());
			
			if(c==0) ssw.Close();
		}
		
		return;
	}
}
}
