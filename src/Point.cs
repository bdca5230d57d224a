/*
 * A point of interest: one Vertex position plus the inherited kind, level and extras, shown to
 * shared code as a single one-vertex contour. Validity means neither coordinate equals
 * Vertex.INVALID_COORDINATE, and emptiness, contour count and contour all depend on it.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
	///<summary>Maintains a marker on map</summary>
	public class Point : MpwObject
	{
		public const string MARKTYPEEXTRANAME = "Type";
		private Vertex Pposition;

		public Point():base(){
			kind    = POI_INT;
			// Starts at the invalid vertex, so a default Point is empty until given a position.
			Pposition = new Vertex(true);
		}

		public Point(Point other):base(other){
			// Vertex is a struct, so the position is copied by value.
			Pposition = other.Pposition;
		}

		public Point(double x, double y, string typ, sbyte plevel){
			// The level setter throws outside 0..9, and the type is stored under the Type extra.
			level = plevel;
			kind = POI_INT;
			SetExtra(MARKTYPEEXTRANAME, typ);
			SetPosition(x,y);
		}

		public override bool IsEmpty(){
			return !IsValid();
		}

		public bool IsValid() {
			return Pposition.x != Vertex.INVALID_COORDINATE && Pposition.y != Vertex.INVALID_COORDINATE;
		}

		public Vertex position {
			get{
				return Pposition;
			}
			set {
				Pposition = value;
			}
		}
		
		public void SetPosition (double x, double y)
		{
			// Pposition is a struct field, so assigning its members here changes the stored
			// position in place.
			Pposition.x = x;
			Pposition.y = y;
		}

		public override Dictionary<sbyte, MpwObject> SplitByLevels()
		{
			return null;
		}

		public override int num_contours{
			get {
				if( !IsValid() ) return 0;
				return 1;
			}
		}

		public override FastRemoveList<VertexList> contour {
			get {
				if( IsValid() ) {
                    // A new list is built on each call; editing it leaves the position unchanged.
                    VertexList vl = new VertexList(1);
                    vl.AddVertex(Pposition);
                    return new FastRemoveList<VertexList>(1)
					{
						vl
					};
				}
				return null;
			}
		}

		public override Bounds bounds
		{
			get
			{
				Bounds ret;
				ret.min = Pposition;
				ret.max = Pposition;
				return ret;
			}
		}

		public override double Distance(Vertex v, bool ignore_pip)
		{
			// ignore_pip has no effect for a point.
			return mpw_math.spheric_distance(v, Pposition);
		}

		public override bool CompareGeom(MpwObject other)
		{
			if( kind != other.kind ) return false;
			Point nother = (Point)other;
			// Coordinates must match exactly.
			if( position == nother.position ) return true;
			return false;
		}

		public override int num_vertices
		{
			get
			{
				return 1;
			}
		}
	}
}
