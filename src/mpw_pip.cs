using System;

namespace mp.wiz
{
	/// <summary>
	/// Point in polygon tests by the even-odd rule; every ring is closed implicitly.
	/// </summary>
	static class mpw_pip
	{
		/// <summary>
		/// 1 inside, 0 on the boundary, -1 outside.
		/// </summary>
		public static int is_in_contour(Vertex v, VertexList vl)
		{
			int n = vl.num_vertices;
			bool inside = false;

			for (int i = 0, j = n - 1; i < n; j = i++)
			{
				Vertex a = vl.vertex[i];
				Vertex b = vl.vertex[j];

				if (on_segment(v, a, b))
				{
					return 0;
				}

				if ((a.y > v.y) != (b.y > v.y) && v.x < (b.x - a.x) * (v.y - a.y) / (b.y - a.y) + a.x)
				{
					inside = !inside;
				}
			}

			return inside ? 1 : -1;
		}

		static bool on_segment(Vertex v, Vertex a, Vertex b)
		{
			if (v.x < Math.Min(a.x, b.x) || v.x > Math.Max(a.x, b.x) || v.y < Math.Min(a.y, b.y) || v.y > Math.Max(a.y, b.y))
			{
				return false;
			}
			return (b.x - a.x) * (v.y - a.y) - (b.y - a.y) * (v.x - a.x) == 0.0;
		}

		/// <summary>
		/// Even-odd over all contours: -1 outside, else the index of the first contour that holds
		/// the point.
		/// </summary>
		public static int is_in_polygon(Vertex v, Polynode p)
		{
			int first = -1;
			int count = 0;

			for (int i = 0; i < p.num_contours; i++)
			{
				if (is_in_contour(v, p.contour[i]) != -1)
				{
					if (first == -1)
					{
						first = i;
					}
					count++;
				}
			}

			return (count % 2 == 1) ? first : -1;
		}

		/// <summary>
		/// Puts every contour's vertices into xs and ys, each contour followed by one NaN. With
		/// allocate false the given arrays are reused when long enough.
		/// </summary>
		public static void gpc_polygon2array(Polynode p, ref double[] xs, ref double[] ys, bool allocate)
		{
			int n = 0;
			for (int i = 0; i < p.num_contours; i++)
			{
				n += p.contour[i].num_vertices + 1;
			}

			if (allocate || xs == null || ys == null || xs.Length < n || ys.Length < n)
			{
				xs = new double[n];
				ys = new double[n];
			}

			int k = 0;
			for (int i = 0; i < p.num_contours; i++)
			{
				foreach (Vertex v in p.contour[i].vertex)
				{
					xs[k] = v.x;
					ys[k] = v.y;
					k++;
				}
				xs[k] = ys[k] = double.NaN;
				k++;
			}
			for (; k < xs.Length; k++)
			{
				xs[k] = ys[k] = double.NaN;
			}
		}

		/// <summary>
		/// 1 inside the rings given as NaN separated arrays (even-odd over all rings), else 0.
		/// </summary>
		public static int is_in_polygon_x(Vertex v, double[] xs, double[] ys)
		{
			bool inside = false;
			int start = 0;

			while (start < xs.Length && !double.IsNaN(xs[start]))
			{
				int end = start;
				while (end < xs.Length && !double.IsNaN(xs[end]))
				{
					end++;
				}

				for (int i = start, j = end - 1; i < end; j = i++)
				{
					if ((ys[i] > v.y) != (ys[j] > v.y) && v.x < (xs[j] - xs[i]) * (v.y - ys[i]) / (ys[j] - ys[i]) + xs[i])
					{
						inside = !inside;
					}
				}

				start = end + 1;
			}

			return inside ? 1 : 0;
		}
	}
}
