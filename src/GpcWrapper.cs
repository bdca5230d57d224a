using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace mp.wiz
{
	/// <summary>
	/// Polygon clipping of two Polynodes on Clipper2; the inputs are not changed.
	/// </summary>
	static class GpcWrapper
	{
		/// <summary>
		/// Decimal precision of the clipper's integer grid (Clipper2 takes at most 8).
		/// </summary>
		const int PRECISION = 8;

		static PathsD ToPaths(Polynode p)
		{
			PathsD ret = new PathsD(p.num_contours);
			foreach (VertexList vl in p.contour)
			{
				PathD path = new PathD(vl.num_vertices);
				foreach (Vertex v in vl.vertex)
				{
					path.Add(new PointD(v.x, v.y));
				}
				ret.Add(path);
			}
			return ret;
		}

		static void AddRings(PolyPathD node, Polynode result, sbyte level)
		{
			for (int i = 0; i < node.Count; i++)
			{
				PolyPathD child = (PolyPathD)node[i];
				VertexList vl = new VertexList(child.Polygon.Count);
				foreach (PointD pt in child.Polygon)
				{
					vl.AddVertex(pt.x, pt.y);
				}
				vl.level = level;
				result.AddContour(vl, child.IsHole);
				AddRings(child, result, level);
			}
		}

		/// <summary>
		/// Returns a new object of subject's kind, level and extras holding the result rings, holes
		/// marked; empty when nothing is left.
		/// </summary>
		public static Polynode Clip(GpcOperation op, Polynode subject, Polynode clip)
		{
			ClipType ct;
			switch (op)
			{
				case GpcOperation.Difference:
					ct = ClipType.Difference;
					break;
				case GpcOperation.Intersection:
					ct = ClipType.Intersection;
					break;
				case GpcOperation.XOr:
					ct = ClipType.Xor;
					break;
				default:
					ct = ClipType.Union;
					break;
			}

			ClipperD c = new ClipperD(PRECISION);
			c.AddSubject(ToPaths(subject));
			c.AddClip(ToPaths(clip));

			PolyTreeD tree = new PolyTreeD();
			c.Execute(ct, FillRule.EvenOdd, tree);

			Polynode ret = new Polynode(subject);
			sbyte level = (subject.num_contours > 0) ? subject.contour[0].level : subject.level;
			AddRings(tree, ret, level);
			return ret;
		}
	}
}
