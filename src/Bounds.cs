/*
 * Axis-aligned 2D rectangle held as min and max vertices, used to grow extents, test overlap and
 * containment, and intersect regions. An empty box has min at double.MaxValue and max at
 * double.MinValue, so the first Extend call sets both corners; IsValid reports false until that
 * happens.
 */
using System;

namespace mp.wiz
{
	public struct Bounds
	{
		public Vertex min, max;
		/// <summary>
		/// The argument is ignored; this constructor and Reset are the ways to start an empty box
		/// that Extend can grow.
		/// </summary>
		public Bounds(bool dummy)
		{
			min = new Vertex(double.MaxValue, double.MaxValue);
			max = new Vertex(double.MinValue, double.MinValue);
		}
		public void Reset()
		{
			min = new Vertex(double.MaxValue, double.MaxValue);
			max = new Vertex(double.MinValue, double.MinValue);
		}

		/// <summary>
		/// False while any coordinate still holds its empty sentinel; XDiff, YDiff and Area return
		/// 0 in that case.
		/// </summary>
		public bool IsValid()
		{
			return (min.x != double.MaxValue) && (min.y != double.MaxValue) && (max.x != double.MinValue) && (max.y != double.MinValue);
		}

		public void Extend(Bounds other)
		{
			if (!other.IsValid())
			{
				return;
			}

			min.x = Math.Min(min.x, other.min.x);
			min.y = Math.Min(min.y, other.min.y);
			max.x = Math.Max(max.x, other.max.x);
			max.y = Math.Max(max.y, other.max.y);
		}

		/// <summary>
		/// On an empty box, extending with (3,4) makes both min and max (3,4); adding (1,7) then
		/// gives min (1,4) and max (3,7).
		/// </summary>
		public void Extend(Vertex other)
		{
			min.x = Math.Min(min.x, other.x);
			min.y = Math.Min(min.y, other.y);
			max.x = Math.Max(max.x, other.x);
			max.y = Math.Max(max.y, other.y);
		}

		/// <summary>
		/// Edges that touch count as overlapping, because only strict comparisons report the boxes
		/// as disjoint.
		/// </summary>
		public bool Disjunct(Bounds other)
		{
			return (min.x > other.max.x) || (max.x < other.min.x) || (min.y > other.max.y) || (max.y < other.min.y);
		}

		public bool Contains(Bounds other)
		{
			return (other.min.x >= min.x) && (other.max.x <= max.x) && (other.min.y >= min.y) && (other.max.y <= max.y);
		}

		public bool Contains(Vertex v)
		{
			return ((v.x >= min.x) && (v.y >= min.y) && (v.x <= max.x) && (v.y <= max.y));
		}

		public double XDiff
		{
			get { if (!this.IsValid())return 0; else return max.x - min.x; }
		}
		public double YDiff
		{
			get { if (!this.IsValid())return 0; else return max.y - min.y; }
		}
		public double Area
		{
			get { if (!this.IsValid())return 0; else return ((max.x - min.x) * (max.y - min.y)); }
		}

		/// <summary>
		/// Overlap is the larger min and the smaller max on each axis; if either axis comes out
		/// inverted, the result is an empty, invalid box.
		/// </summary>
		public Bounds Intersection(Bounds other)
		{
			Bounds newbounds = new Bounds(true);

			double minx = Math.Max(this.min.x, other.min.x);
			double maxx = Math.Min(this.max.x, other.max.x);
			double miny = Math.Max(this.min.y, other.min.y);
			double maxy = Math.Min(this.max.y, other.max.y);

			if ((minx > maxx) || (miny > maxy))
			{
				return newbounds;
			}
			newbounds.min.x = minx;
			newbounds.min.y = miny;
			newbounds.max.x = maxx;
			newbounds.max.y = maxy;
			return newbounds;
		}

		public Vertex Center
		{
			get
			{
				return new Vertex((min.x + max.x) / 2, (min.y + max.y) / 2);
			}
		}

		/// <summary>
		/// Bounds numbers of four vertexes
		/// </summary>
		public Vertex MinxMiny
		{
			get { return new Vertex(this.min.x, this.min.y); }
		}
		public Vertex MinxMaxy
		{
			get { return new Vertex(this.min.x, this.max.y); }
		}
		public Vertex MaxxMiny
		{
			get { return new Vertex(this.max.x, this.min.y); }
		}
		public Vertex MaxxMaxy
		{
			get { return new Vertex(this.max.x, this.max.y); }
		}

		public string ToString(int idecimals)
		{
			return this.ToString(idecimals, ",");
		}
		/// <summary>
		/// Writes y before x for each corner: min (1,3) with 2 decimals and "," starts "3.00,1.00",
		/// followed by max's y and x.
		/// </summary>
		public string ToString(int idecimals, string separator)
		{
			String sformat = "F" + idecimals;

			return min.y.ToString(sformat) + separator + min.x.ToString(sformat) + separator + max.y.ToString(sformat) + separator + max.x.ToString(sformat);
		}

		public bool isIn(double x, double y)
		{
			return this.isIn(new Vertex(x, y));
		}

		/// <summary>
		/// Half-open test: a vertex on the max edge is outside, whereas Contains(Vertex) includes
		/// it.
		/// </summary>
		public bool isIn(Vertex v)
		{
			return ((v.x >= min.x) && (v.x < max.x) && (v.y >= min.y) && (v.y < max.y));
		}

		public bool isIn(Bounds b2)
		{
			return (this.isIn(b2.min)) && (this.isIn(b2.max));
		}

		/// <summary>
		/// Only the upper sides are checked; true when the vertex is below max on both axes.
		/// </summary>
		public bool less(Vertex v)
		{
			return ((v.x < max.x) && (v.y < max.y));
		}

		public bool less(Bounds b)
		{
			return less(b.max);
		}
	}
}
