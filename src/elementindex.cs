/*
 * Indexes contour endpoints so contours that meet end to end can be matched. build_elementindex
 * adds two entries per contour, its first vertex with st_nd false and its last with st_nd true,
 * then sorts them by x and then y. log_search finds an entry with given coordinates by binary
 * search, and search_for_other_endpoint uses it to reach the entry for the opposite end of a given
 * contour, skipping entries flagged deleted.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
	struct elementindex
	{
		static int compare_elementindex(elementindex e1, elementindex e2)
		{
			if (e1.x != e2.x)
			{
				if (e1.x < e2.x)
				{
					return -1;
				}
				return 1;
			}

			if (e1.y != e2.y)
			{
				if (e1.y < e2.y)
				{
					return -1;
				}
				return 1;
			}

			return 0;
		}
		/// <summary>
		/// Returns any index with exactly matching coordinates, not necessarily the first, or -1.
		/// Searching (1,5) in (0,0),(1,2),(1,5),(3,0): middle 1 holds (1,2), which is smaller, so a
		/// becomes 2; middle 2 then matches.
		/// </summary>
		public static int log_search(double x, double y, List<elementindex> ei)
		{
			int a = 0;
			int b = ei.Count - 1;

			int middle = b / 2;
			while ((b - a > 0) && ((ei[middle].x != x) || (ei[middle].y != y)))
			{
				int c = (ei[middle].x == x) ? ((ei[middle].y < y) ? -1 : 1) : ((ei[middle].x < x) ? -1 : 1);

				if (c == -1)
				{
					a = middle + 1;
				}
				else
				{
					b = middle - 1;
				}
				middle = (a + b) / 2;
			}

			if ((ei[middle].x == x) && (ei[middle].y == y))
			{
				return middle;
			}
			else
			{
				return -1;
			}
		}
		/// <summary>
		/// st_nd names the known end. False takes the last vertex's coordinates and looks for the
		/// entry with st_nd true, and true does the reverse. Throws when the coordinates or the
		/// entry are absent.
		/// </summary>
		public static int search_for_other_endpoint(bool st_nd, int num_store, int num_contour, FastRemoveList<Polynode> objs, List<elementindex> ei)
		{
			int count = ei.Count;
			int pos;
			VertexList vl = objs[num_store].contour[num_contour];

			bool other = !st_nd;

			double x, y;
			if (!st_nd)
			{
				x = vl.vertex[vl.num_vertices - 1].x;
				y = vl.vertex[vl.num_vertices - 1].y;
			}
			else
			{
				x = vl.vertex[0].x;
				y = vl.vertex[0].y;
			}

			pos = log_search(x, y, ei);

			if (pos == -1)
			{
				throw new Exception("algorithm error: search_for_other_endpoint 1: not found");
			}

			// Steps back to the first entry with these coordinates, because log_search may land
			// anywhere in a run of equal points.
			while (--pos >= 0 && ei[pos].x == x && ei[pos].y == y)
				;
			pos++;

			while ((pos < count) && (ei[pos].x == x && ei[pos].y == y && !(ei[pos].st_nd == other && ei[pos].num_store == num_store && ei[pos].num_contour == num_contour && !ei[pos].deleted)))
				++pos;

			if (pos == count || ei[pos].x != x || ei[pos].y != y || ei[pos].st_nd != other || ei[pos].num_store != num_store || ei[pos].num_contour != num_contour)
			{
				throw new Exception("algorithm error: search_for_other_endpoint 2: not found");
			}

			return pos;
		}

		public bool st_nd;
		public bool deleted;
		public double x, y;
		public int num_store, num_contour;

		public static List<elementindex> build_elementindex(FastRemoveList<Polynode> p)
		{
			List<elementindex> elementindex = null;
			int num_contours_all = 0;
			int store_count;

			int num_contour;

			int size = 0;
			for (store_count = 0; store_count < p.Count; ++store_count)
			{
				for (num_contour = 0; num_contour < p[store_count].num_contours; ++num_contour)
				{
					size += 2;
				}
			}

			elementindex = new List<elementindex>(size);

			for (store_count = 0; store_count < p.Count; ++store_count)
			{
				for (num_contour = 0; num_contour < p[store_count].num_contours; ++num_contour)
				{
					elementindex ei;

					ei.st_nd = false;
					ei.x = p[store_count].contour[num_contour].vertex[0].x;
					ei.y = p[store_count].contour[num_contour].vertex[0].y;
					ei.num_store = store_count;
					ei.num_contour = num_contour;
					ei.deleted = false;
					elementindex.Add(ei);

					ei.st_nd = true;
					ei.x = p[store_count].contour[num_contour].vertex[p[store_count].contour[num_contour].num_vertices - 1].x;
					ei.y = p[store_count].contour[num_contour].vertex[p[store_count].contour[num_contour].num_vertices - 1].y;
					ei.num_store = store_count;
					ei.num_contour = num_contour;
					ei.deleted = false;
					elementindex.Add(ei);
					++num_contours_all;
				}
			}

			elementindex.Sort(compare_elementindex);

			return elementindex;
		}
	}
}
