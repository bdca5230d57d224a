using System;
using System.Collections.Generic;

namespace mp.wiz
{
	/// <summary>
	/// Crossings of segments and the cutting of open lines by a polygon.
	/// </summary>
	static class mpw_linec
	{
		static double cross(double ax, double ay, double bx, double by)
		{
			return ax * by - ay * bx;
		}

		static bool in_box(Vertex v, Vertex a, Vertex b)
		{
			return v.x >= Math.Min(a.x, b.x) && v.x <= Math.Max(a.x, b.x) && v.y >= Math.Min(a.y, b.y) && v.y <= Math.Max(a.y, b.y);
		}

		/// <summary>
		/// Common points of the segments a1-a2 and b1-b2, written to cp: 0, 1 (a crossing or a
		/// touch) or 2 (the ends of a collinear overlap). A point equal to an input vertex is that
		/// exact vertex, others are rounded to decimals. row is set to 1 for collinear segments.
		/// </summary>
		public static int cutpoint(Vertex a1, Vertex a2, Vertex b1, Vertex b2, Vertex[] cp, byte decimals, ref byte row)
		{
			double dax = a2.x - a1.x, day = a2.y - a1.y;
			double dbx = b2.x - b1.x, dby = b2.y - b1.y;
			double d = cross(dax, day, dbx, dby);

			row = 0;

			if (d == 0.0)
			{
				if (cross(dax, day, b1.x - a1.x, b1.y - a1.y) != 0.0 || cross(dax, day, b2.x - a1.x, b2.y - a1.y) != 0.0
					|| cross(dbx, dby, a1.x - b1.x, a1.y - b1.y) != 0.0 || cross(dbx, dby, a2.x - b1.x, a2.y - b1.y) != 0.0)
				{
					return 0;
				}

				row = 1;
				int n = 0;
				Vertex[] cand = { a1, a2, b1, b2 };
				for (int i = 0; i < 4 && n < 2; i++)
				{
					Vertex v = cand[i];
					if (!(i < 2 ? in_box(v, b1, b2) : in_box(v, a1, a2)))
					{
						continue;
					}
					if (n == 1 && cp[0] == v)
					{
						continue;
					}
					cp[n++] = v;
				}
				return n;
			}

			double qx = b1.x - a1.x, qy = b1.y - a1.y;
			double t = cross(qx, qy, dbx, dby) / d;
			double u = cross(qx, qy, dax, day) / d;

			if (t < 0.0 || t > 1.0 || u < 0.0 || u > 1.0)
			{
				return 0;
			}

			if (t == 0.0) cp[0] = a1;
			else if (t == 1.0) cp[0] = a2;
			else if (u == 0.0) cp[0] = b1;
			else if (u == 1.0) cp[0] = b2;
			else
			{
				cp[0] = new Vertex(mpw_math.MROUND(a1.x + t * dax, decimals), mpw_math.MROUND(a1.y + t * day, decimals));
			}
			return 1;
		}

		/// <summary>
		/// Appends to result one new contour per part of the open line contour that lies inside
		/// cutter (whose rings are also given in xs, ys as mpw_pip.gpc_polygon2array makes them).
		/// Original vertices and direction are kept; parts shorter than minlength metres are
		/// dropped. p4, p7, p8, cutinfo, p12 and p13 are not used.
		/// </summary>
		public static void cutelement(VertexList contour, Polynode cutter, Polynode result, bool p4, double[] xs, double[] ys, bool p7, bool p8, double minlength, byte decimals, bool cutinfo, bool p12, object p13)
		{
			Vertex[] cp = new Vertex[2];
			List<KeyValuePair<double, Vertex>> pts = new List<KeyValuePair<double, Vertex>>();
			VertexList part = null;
			bool part_at_start = false;
			int n = contour.num_vertices;

			for (int i = 1; i < n; i++)
			{
				Vertex a = contour.vertex[i - 1];
				Vertex b = contour.vertex[i];
				double dx = b.x - a.x, dy = b.y - a.y;
				double len2 = dx * dx + dy * dy;

				if (len2 == 0.0)
				{
					continue;
				}

				// the segment's ends and its crossings with every cutter edge, in order along it
				pts.Clear();
				pts.Add(new KeyValuePair<double, Vertex>(0.0, a));
				pts.Add(new KeyValuePair<double, Vertex>(1.0, b));
				for (int c = 0; c < cutter.num_contours; c++)
				{
					VertexList cl = cutter.contour[c];
					int m = cl.num_vertices;
					for (int k = 0, j = m - 1; k < m; j = k++)
					{
						byte row = 0;
						int num = cutpoint(a, b, cl.vertex[j], cl.vertex[k], cp, decimals, ref row);
						for (int z = 0; z < num; z++)
						{
							double t = ((cp[z].x - a.x) * dx + (cp[z].y - a.y) * dy) / len2;
							if (cp[z] != a && cp[z] != b && t > 0.0 && t < 1.0)
							{
								pts.Add(new KeyValuePair<double, Vertex>(t, cp[z]));
							}
						}
					}
				}
				pts.Sort((p, q) => p.Key.CompareTo(q.Key));

				for (int k = 1; k < pts.Count; k++)
				{
					Vertex p0 = pts[k - 1].Value;
					Vertex p1 = pts[k].Value;
					if (p0 == p1)
					{
						continue;
					}

					Vertex mid = new Vertex((p0.x + p1.x) / 2.0, (p0.y + p1.y) / 2.0);
					if (mpw_pip.is_in_polygon_x(mid, xs, ys) == 1)
					{
						if (part == null)
						{
							part = new VertexList(contour, false);
							part.st_external = false;
							part.nd_external = false;
							part_at_start = (i == 1 && p0 == a);
							part.AddVertex(p0);
						}
						else if (part.vertex[part.num_vertices - 1] != p0)
						{
							part.AddVertex(p0);
						}
						part.AddVertex(p1);
					}
					else if (part != null)
					{
						close_part(part, part_at_start, false, contour, result, minlength);
						part = null;
					}
				}
			}

			if (part != null)
			{
				close_part(part, part_at_start, part.vertex[part.num_vertices - 1] == contour.vertex[n - 1], contour, result, minlength);
			}
		}

		static void close_part(VertexList part, bool at_start, bool at_end, VertexList contour, Polynode result, double minlength)
		{
			if (part.num_vertices < 2 || part.Length() < minlength)
			{
				return;
			}
			part.st_external = at_start && contour.st_external;
			part.nd_external = at_end && contour.nd_external;
			// a list copied without its vertices has no bounds yet
			part.CalculateBounds();
			result.AddContour(part);
		}
	}
}
