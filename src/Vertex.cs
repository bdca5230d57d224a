using System.Collections;
using System.Collections.Generic;

namespace mp.wiz
{
	/** Basic geometrical element. */
	public struct Vertex
	{
		/** Any Vertex with coordinate this value is deemed to be invalid.
		  * See Vertex.IsValid()
		  */
		public const double INVALID_COORDINATE = -200;

		/** The x coordinate. */
		public double x;
		/** The y coordinate. */
		public double y;

		/** Construct the Vertex with given values. */
		public Vertex (double px, double py)
		{
			x = px;
			y = py;
		}

		/** Construct an invalid Vertex. */
		public Vertex (bool dummy)
		{
			x = INVALID_COORDINATE;
			y = INVALID_COORDINATE;
		}

		public override string ToString ()
		{
			return "(" +x.ToString()+","+y.ToString()+")";
		}

		public static bool operator ==(Vertex left, Vertex right)
		{
			return left.x == right.x && left.y == right.y;
		}
		
		public static bool operator !=(Vertex left, Vertex right)
		{
			return left.x != right.x || left.y != right.y;
		}

		public static Vertex operator +(Vertex left, Vertex right)
		{
			return new Vertex(left.x+right.x, left.y+right.y);
		}

		public static Vertex operator -(Vertex left, Vertex right)
		{
			return new Vertex(left.x-right.x, left.y-right.y);
		}

		/// <summary>
		/// Throws if obj is not a Vertex; equality is exact, with no tolerance.
		/// </summary>
		public override bool Equals (object obj)
		{
			Vertex other = (Vertex)obj;

			return x == other.x && y == other.y;
		}

		/// <summary>
		/// Returns the default struct hash, not one built from x and y like Equals.
		/// </summary>
		public override int GetHashCode () 
		{
			return base.GetHashCode ();
		}

		/** Helper of Map.pnsoverlaps. Returns if this vertex is within [x1,x2] inclusive and y axis is y. */
		public bool IsOnXEdge(double y, double x1, double x2)
		{
			return this.y == y && this.x >= x1 && this.x <= x2;
		}

		/** Helper of Map.pnsoverlaps. Returns if this vertex is within [y1,y2] inclusive and x axis is x. */
		public bool IsOnYEdge(double x, double y1, double y2)
		{
			return this.x == x && this.y >= y1 && this.y <= y2;
		}

		/** Helper of Map.pnsoverlaps. Returns if this vertex is on one of the edges of the given rectangle. */
		public bool IsOnRectangle(Vertex l, Vertex h)
		{
			return IsOnXEdge (l.y, l.x, h.x) || IsOnXEdge (h.y, l.x, h.x) || IsOnYEdge (l.x, l.y, h.y) || IsOnYEdge (h.x, l.y, h.y);
		}

		public bool IsValid()
		{
			return x != INVALID_COORDINATE && y != INVALID_COORDINATE;
		}
	}

	/// <summary>
	/// Orders by x first, then y; this order is shared by dontdrops, sorted copies and the merge in
	/// AddDontdrops.
	/// </summary>
	internal class VertexComparer : IComparer<Vertex>
	{
		public static int SCompare(Vertex x, Vertex y)
		{
			Vertex x1 = x;
			Vertex x2 = y;
			if(x1.x == x2.x) {
				if(x1.y != x2.y)
				{
					if(x1.y < x2.y) return -1;
					else return 1;
				}
				else return 0;
			}
			else{
				if(x1.x < x2.x) return -1;
				else return 1;
			}
		}

		public int Compare(Vertex x, Vertex y)
		{
			Vertex x1 = x;
			Vertex x2 = y;
			if (x1.x == x2.x) {
				if (x1.y != x2.y) {
					if (x1.y < x2.y)
						return -1;
					else
						return 1;
				} else
					return 0;
			} else {
				if (x1.x < x2.x)
					return -1;
				else
					return 1;
			}		
		}
	}
}
