/*
 * Reads .mp map text line by line into a store and writes a store back out in the same text form.
 * mpw_read_store keeps at most one open section. A bracket line opens the section and creates its
 * header, point, poly or restriction object, and key=value lines fill that object. An [END...]
 * line hands the finished object to store_object, which counts it and passes it to the onload
 * functions or adds it to the main or the other set. Vertices hold x as longitude and y as
 * latitude, and both directions swap them at the text boundary. mpw_write_store emits the
 * signature, the remarks, a chosen header and then the selected sets, and read_one_polygon reuses
 * the reader to pick a single polygon out of a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace mp.wiz
{
	/// <summary>
	/// Reads and writes the store in the .mp text format: latitude first, numbers in the
	/// invariant culture, text in the run's codepage.
	/// </summary>
	static class mpw_mpio
	{
		/// <summary>
		/// Counters filled by mpw_read_store: created counts the kept header and every object given
		/// to store_object before any filtering; washeader turns 1 at the first header; filtered
		/// counts objects the onload functions rejected; emptys counts point and poly sections that
		/// ended without a usable coordinate line.
		/// </summary>
		public class mpw_read_result
		{
			public int created, washeader, filtered, emptys;
		}

		/// <summary>
		/// Every number is parsed and formatted with this, so the decimal separator is '.' on any
		/// machine culture.
		/// </summary>
		static readonly CultureInfo IC = CultureInfo.InvariantCulture;

		/// <summary>
		/// The start of the program's own signature line, which is not kept as a remark.
		/// </summary>
		static readonly string SIGNATURE_START = " " + Version._PROGNAME + " ";

		/// <summary>
		/// none means between sections; other marks an unknown section whose lines are skipped
		/// until its [END...] line.
		/// </summary>
		enum section { none, header, point, polyline, polygon, restrict, other };

		static section section_of(string name)
		{
			// Compares the whole trimmed bracket line without regard to case, so "[poi]" is a
			// point, while a known name with anything else inside the brackets falls to other.
			switch (name.ToUpperInvariant())
			{
				case "[IMG ID]":
					return section.header;
				case "[POI]":
				case "[RGN10]":
				case "[RGN20]":
					return section.point;
				case "[POLYLINE]":
				case "[RGN40]":
					return section.polyline;
				case "[POLYGON]":
				case "[RGN80]":
					return section.polygon;
				case "[RESTRICT]":
					return section.restrict;
				default:
					return section.other;
			}
		}

		/// <summary>
		/// Parses "(lat,lon),(lat,lon),..." into a new list.
		/// </summary>
		static VertexList parse_coordinates(string value)
		{
			VertexList vl = new VertexList();
			// Brackets, commas and spaces are all separators, so "(47.5,19.1),(47.6,19.2)" yields
			// "47.5","19.1","47.6","19.2"; empty pieces are removed.
			string[] parts = value.Split(new char[] { '(', ')', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// Takes the numbers in pairs; a lone trailing number is dropped because i+1 must still
			// be in range.
			for (int i = 0; i + 1 < parts.Length; i += 2)
			{
				double lat = double.Parse(parts[i], NumberStyles.Float, IC);
				double lon = double.Parse(parts[i + 1], NumberStyles.Float, IC);
				// The file pair is (lat,lon), but AddVertex takes x first, so longitude becomes x
				// and latitude becomes y.
				vl.AddVertex(lon, lat);
			}
			return vl;
		}

		/// <summary>
		/// Returns the digit of a DataN= or OriginN= key, or -1 when the key is neither.
		/// </summary>
		static int data_level(string key)
		{
			string k = key.ToUpperInvariant();
			string rest;
			if (k.StartsWith("DATA"))
			{
				rest = k.Substring(4);
			}
			else if (k.StartsWith("ORIGIN"))
			{
				rest = k.Substring(6);
			}
			else
			{
				return -1;
			}
			// Only a single digit counts: "Data0" gives 0 and "Origin3" gives 3, while "Data" and
			// "Data10" give -1.
			if (rest.Length == 1 && rest[0] >= '0' && rest[0] <= '9')
			{
				return rest[0] - '0';
			}
			return -1;
		}

		static int[] parse_ints(string value)
		{
			string[] parts = value.Split(',');
			int[] ret = new int[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				// Each comma-separated piece is trimmed, so "3, 4,5" gives {3,4,5}; a piece that
				// is not an integer makes int.Parse throw.
				ret[i] = int.Parse(parts[i].Trim(), IC);
			}
			return ret;
		}

		/// <summary>
		/// With to_store_set the header goes to header_filtered and objects to the other set. A
		/// non-empty onload list takes objects away from both sets and gives them to
		/// Control.Onload. headercanmiss turns off the closing check for a missing [IMG ID].
		/// </summary>
		public static mpw_read_result mpw_read_store(mpw_store s, Stream input, LinkedList<string> remarks, byte decimals, bool headercanmiss, List<mpw_function> onload, bool to_store_set)
		{
			mpw_read_result rr = new mpw_read_result();
			// The reader is not disposed here, so the caller's stream is left open.
			StreamReader r = new StreamReader(input, Control.GetEncoding());

			section sec = section.none;
			MpwObject header = null;
			Point point = null;
			Polynode poly = null;
			// Nod lines are gathered for the current poly section and applied only at its end,
			// once the first contour exists.
			List<int[]> nods = new List<int[]>();
			mpw_restrict res = new mpw_restrict();
			// Set by the first Data or Origin line that yields at least one vertex; a section
			// closing without it is counted in emptys and not stored.
			bool had_coordinates = false;

			string line;
			while ((line = r.ReadLine()) != null)
			{
				string t = line.Trim();

				if (t.Length == 0)
				{
					continue;
				}

				if (t[0] == ';')
				{
					// The leading ';' is stripped. Lines that start with the program's signature
					// prefix are not kept, so they are not written back among the remarks.
					if (remarks != null && !t.StartsWith(";" + SIGNATURE_START))
					{
						remarks.AddLast(t.Substring(1));
					}
					continue;
				}

				if (t[0] == '[')
				{
					// A bracket line only opens a section when none is open. Inside a section, any
					// other bracket line that is not an [END...] is ignored.
					if (sec == section.none)
					{
						sec = section_of(t);
						had_coordinates = false;
						nods.Clear();
						switch (sec)
						{
							case section.header:
								header = new MpwObject();
								header.kind = MpwObject.HEADER_INT;
								break;
							case section.point:
								point = new Point();
								break;
							case section.polyline:
							case section.polygon:
								poly = new Polynode();
								poly.kind = (sec == section.polyline) ? MpwObject.POLYLINE_INT : MpwObject.POLYGON_INT;
								break;
							case section.restrict:
								res = new mpw_restrict();
								break;
							default:
								mpw_msgs.msg("input: skipping unknown section " + t + "\n");
								break;
						}
						continue;
					}

					// Any line starting with [END closes the current section, whatever follows, so
					// both [END-IMG ID] and [END] work for every kind.
					if (!t.ToUpperInvariant().StartsWith("[END"))
					{
						continue;
					}

					// the end of the current section
					switch (sec)
					{
						case section.header:
							// Only the first header is kept; later ones are parsed and then
							// dropped.
							if (rr.washeader == 0)
							{
								if (to_store_set)
								{
									s.header_filtered = header;
								}
								else
								{
									s.header = header;
								}
								rr.washeader = 1;
								rr.created++;
							}
							break;
						case section.point:
							if (!had_coordinates)
							{
								rr.emptys++;
							}
							else
							{
								store_object(s, point, onload, to_store_set, rr);
							}
							break;
						case section.polyline:
						case section.polygon:
							if (!had_coordinates)
							{
								rr.emptys++;
							}
							else
							{
								// The nodes are attached before SplitByLevels, so they sit in the
								// first contour when the object is split. A null result stores the
								// object whole; otherwise each part is stored and counted on its
								// own.
								finish_polynode(s, poly, nods);
								Dictionary<sbyte, Polynode> parts = poly.SplitByLevels();
								if (parts == null)
								{
									poly.CalculateBounds();
									store_object(s, poly, onload, to_store_set, rr);
								}
								else
								{
									foreach (Polynode p in parts.Values)
									{
										p.CalculateBounds();
										store_object(s, p, onload, to_store_set, rr);
									}
								}
							}
							break;
						case section.restrict:
							// Restrictions bypass onload and the store sets; every one goes to
							// s.restricts and marks the map as routable.
							s.restricts.Add(res);
							s.routing_exists = true;
							break;
					}
					// Clearing the state means the next section must open with a bracket line
					// before its key lines are used.
					sec = section.none;
					header = null;
					point = null;
					poly = null;
					continue;
				}

				// Key lines outside a section or inside an unknown one are skipped.
				if (sec == section.none || sec == section.other)
				{
					continue;
				}

				int eq = t.IndexOf('=');
				string key = (eq < 0) ? t : t.Substring(0, eq);
				// A line without '=' keeps the whole line as the key with an empty value.
				string value = (eq < 0) ? "" : t.Substring(eq + 1);

				switch (sec)
				{
					case section.header:
						header.SetExtra(key, value);
						break;
					case section.restrict:
						{
							string k = key.ToUpperInvariant();
							// TraffPoints needs at least three numbers and TraffRoads two; fewer
							// make the indexing throw IndexOutOfRangeException.
							if (k == "TRAFFPOINTS")
							{
								int[] n = parse_ints(value);
								res.nodes0 = n[0];
								res.nodes1 = n[1];
								res.nodes2 = n[2];
							}
							else if (k == "TRAFFROADS")
							{
								int[] n = parse_ints(value);
								res.roads0 = n[0];
								res.roads1 = n[1];
							}
							break;
						}
					case section.point:
						{
							int dl = data_level(key);
							if (dl >= 0)
							{
								// Only the first coordinate line with a vertex sets the point's
								// position and level. Later coordinate lines and any extra
								// vertices are ignored.
								if (!had_coordinates)
								{
									VertexList vl = parse_coordinates(value);
									if (vl.num_vertices > 0)
									{
										point.position = vl[0];
										point.level = (sbyte)dl;
										had_coordinates = true;
									}
								}
							}
							else
							{
								point.SetExtra(key, value);
							}
							break;
						}
					default:
						{
							int dl = data_level(key);
							string k = key.ToUpperInvariant();
							if (dl >= 0)
							{
								// Each Data or Origin line becomes a further contour carrying its
								// own level digit; a line with no vertices adds nothing.
								VertexList vl = parse_coordinates(value);
								if (vl.num_vertices > 0)
								{
									vl.level = (sbyte)dl;
									poly.AddContour(vl);
									had_coordinates = true;
								}
							}
							else if (k == "ROADID")
							{
								poly.roadid = int.Parse(value.Trim(), IC);
								s.routing_exists = true;
							}
							else if (k.StartsWith("NOD") && k.Length > 3 && char.IsDigit(k[3]))
							{
								nods.Add(parse_ints(value));
								s.routing_exists = true;
								if (nods[nods.Count - 1].Length > 2 && nods[nods.Count - 1][2] == 1)
								{
									s.externalinfo_exists = true;
								}
							}
							else
							{
								poly.SetExtra(key, value);
							}
							break;
						}
				}
			}

			// Checked only after the whole input is read, so a header anywhere in the file
			// satisfies it.
			if (rr.washeader == 0 && !headercanmiss)
			{
				throw new Exception("input: the map has no [IMG ID] header (-h lets it miss)");
			}

			return rr;
		}

		/// <summary>
		/// Puts the Nod lines read into the first contour as road nodes and external endings.
		/// </summary>
		static void finish_polynode(mpw_store s, Polynode p, List<int[]> nods)
		{
			// Needs at least one contour, which holds because this is called only after a
			// coordinate line was accepted.
			VertexList vl = p.contour[0];
			foreach (int[] n in nods)
			{
				rnode rn = new rnode();
				rn.nodeord = n[0];
				rn.nodeid = n[1];
				vl.AddRnode(rn);
				// With 5 vertices, external nodes at order 0 and 4 set st_external and
				// nd_external; an external node at order 2 sets neither.
				if (n.Length > 2 && n[2] == 1)
				{
					if (n[0] == 0)
					{
						vl.st_external = true;
					}
					if (n[0] == vl.num_vertices - 1)
					{
						vl.nd_external = true;
					}
				}
			}
		}

		static void store_object(mpw_store s, MpwObject o, List<mpw_function> onload, bool to_store_set, mpw_read_result rr)
		{
			// Counted before filtering, so created includes objects that onload later rejects.
			rr.created++;
			if (onload != null && onload.Count > 0)
			{
				// When onload functions are given, to_store_set is not consulted; whether the
				// object is stored is left to Control.Onload.
				if (!Control.Onload(o, onload, s))
				{
					rr.filtered++;
				}
			}
			else if (to_store_set)
			{
				s.mpw_store_add_other(o);
			}
			else
			{
				s.mpw_store_add(o);
			}
		}

		public static void mpw_write_signature(StreamWriter w)
		{
			w.WriteLine("; " + Version.getSignature());
		}

		static string coordinates(Vertex v, string num_format)
		{
			// Latitude (y) comes first, mirroring parse_coordinates.
			return "(" + v.y.ToString(num_format, IC) + "," + v.x.ToString(num_format, IC) + ")";
		}

		public static string formatCoordinates(Vertex v)
		{
			return coordinates(v, "F" + Control.itself.getDecimals());
		}

		public static void mpw_write_object(MpwObject o, StreamWriter w, bool routing, string num_format)
		{
			if (o.kind == MpwObject.HEADER_INT)
			{
				w.WriteLine("[IMG ID]");
				foreach (KeyValuePair<string, string> kvp in o)
				{
					w.WriteLine(kvp.Key + "=" + kvp.Value);
				}
				w.WriteLine("[END-IMG ID]");
				return;
			}

			// Any kind other than POI or POLYLINE is written as [POLYGON].
			switch (o.kind)
			{
				case MpwObject.POI_INT:
					w.WriteLine("[POI]");
					break;
				case MpwObject.POLYLINE_INT:
					w.WriteLine("[POLYLINE]");
					break;
				default:
					w.WriteLine("[POLYGON]");
					break;
			}

			foreach (KeyValuePair<string, string> kvp in o)
			{
				w.WriteLine(kvp.Key + "=" + kvp.Value);
			}

			// Every Data line of the object uses o.level, and a negative level is written as
			// Data0.
			string data = "Data" + Math.Max((int)o.level, 0) + "=";
			Point pt = o as Point;
			if (pt != null)
			{
				w.WriteLine(data + coordinates(pt.position, num_format));
			}
			else
			{
				Polynode p = (Polynode)o;
				if (routing && p.roadid >= 0)
				{
					w.WriteLine("RoadID=" + p.roadid);
				}
				foreach (VertexList vl in p.contour)
				{
					// Empty contours produce no Data line.
					if (vl.num_vertices == 0)
					{
						continue;
					}
					StringBuilder sb = new StringBuilder(data);
					for (int i = 0; i < vl.num_vertices; i++)
					{
						if (i > 0)
						{
							sb.Append(',');
						}
						sb.Append(coordinates(vl[i], num_format));
					}
					w.WriteLine(sb.ToString());
				}
				if (routing && p.num_contours > 0 && p.contour[0].num_rnodes > 0)
				{
					VertexList vl = p.contour[0];
					int k = 1;
					// Nod numbering restarts at 1 for each object, and the external flag is
					// recomputed from the contour ends. With 5 vertices and nd_external set, a
					// node at order 4 is written "NodK=4,id,1".
					foreach (rnode rn in vl.rnodes)
					{
						bool ext = (rn.nodeord == 0 && vl.st_external) || (rn.nodeord == vl.num_vertices - 1 && vl.nd_external);
						w.WriteLine("Nod" + k + "=" + rn.nodeord + "," + rn.nodeid + "," + (ext ? "1" : "0"));
						k++;
					}
				}
			}

			w.WriteLine("[END]");
		}

		static void write_restrict(mpw_restrict r, StreamWriter w)
		{
			w.WriteLine("[Restrict]");
			// The Nod line repeats the middle entry of TraffPoints.
			w.WriteLine("Nod=" + r.nodes1);
			w.WriteLine("TraffPoints=" + r.nodes0 + "," + r.nodes1 + "," + r.nodes2);
			w.WriteLine("TraffRoads=" + r.roads0 + "," + r.roads1);
			w.WriteLine("[END-Restrict]");
		}

		/// <summary>
		/// op writes the main set and rp the other set. The return value counts the objects
		/// written, not the header or the restrictions.
		/// </summary>
		public static int mpw_write_store(mpw_store s, Stream output, bool op, bool rp, byte decimals, bool force_header, bool suppress_header, LinkedList<string> remarks)
		{
			int n = 0;
			string num_format = "F" + decimals;
			// leaveOpen is true and the writer is never disposed, so the Flush at the end is what
			// pushes the buffered text out.
			StreamWriter w = new StreamWriter(output, Control.GetEncoding(), 65536, true);

			mpw_write_signature(w);

			if (remarks != null)
			{
				foreach (string rem in remarks)
				{
					w.WriteLine(";" + rem);
				}
			}

			if (!suppress_header)
			{
				MpwObject header = null;
				// op prefers the main header and rp the filtered one. force_header then falls back
				// to whichever header exists, and if none exists to an empty one; for example,
				// with op and rp both false and force_header set, s.header is written.
				if (op && s.header != null)
				{
					header = s.header;
				}
				else if (rp && s.header_filtered != null)
				{
					header = s.header_filtered;
				}
				if (header == null && force_header)
				{
					header = (s.header != null) ? s.header : s.header_filtered;
					if (header == null)
					{
						header = new MpwObject();
						header.kind = MpwObject.HEADER_INT;
					}
				}
				if (header != null)
				{
					mpw_write_object(header, w, true, num_format);
				}
			}

			if (op)
			{
				foreach (Point p in s.pois)
				{
					mpw_write_object(p, w, s.routing_exists, num_format);
					n++;
				}
				foreach (Polynode p in s.polylines)
				{
					mpw_write_object(p, w, s.routing_exists, num_format);
					n++;
				}
				foreach (Polynode p in s.polygons)
				{
					mpw_write_object(p, w, s.routing_exists, num_format);
					n++;
				}
				foreach (mpw_restrict r in s.restricts)
				{
					write_restrict(r, w);
				}
			}

			if (rp)
			{
				foreach (MpwObject o in s.others)
				{
					mpw_write_object(o, w, s.routing_exists, num_format);
					n++;
				}
			}

			w.Flush();
			return n;
		}

		/// <summary>
		/// The first polygon of the file whose extra matches "Name=Value" (null takes the first),
		/// or null when there is none.
		/// </summary>
		public static Polynode read_one_polygon(string filename, string extra, byte decimals)
		{
			mpw_store s = new mpw_store();
			using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
			{
				// Reads into a fresh main set, lets the header miss, and keeps no remarks and no
				// onload functions.
				mpw_read_store(s, fs, null, decimals, true, null, false);
			}

			string name = null, value = null;
			if (extra != null)
			{
				string[] kv = ParseHelper.SplitKeyValue(extra);
				name = kv[0];
				// "Label=B" gives name Label and value B; when the split yields a single part the
				// value is "".
				value = (kv.Length > 1) ? kv[1] : "";
			}

			foreach (Polynode p in s.polygons)
			{
				// An object without that extra gives a null GetExtra, which never equals the
				// value, so the object is skipped.
				if (name == null || value.Equals(p.GetExtra(name)))
				{
					return p;
				}
			}
			return null;
		}
	}
}
