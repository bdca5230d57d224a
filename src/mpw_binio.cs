/*
 * Serializes a store to a stream and back in a fixed order: a magic string and version, three
 * flags, two optional headers, the restrictions, the operation-set objects, then the others.
 * write_object writes kind, level and extras, then a body chosen by kind: nothing for a header, a
 * position for a Point, and roadid, prior, dontdrops and contours for anything else. read_object
 * reads the same fields in the same order, so the two must change together. Reading adds to the
 * store instead of replacing it: flags are ORed and objects are appended.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
	/// <summary>
	/// Writes and reads the store in the program's own binary form: everything the text format
	/// holds plus what it loses (exact coordinates, prior, dontdrops, externals of every contour).
	/// </summary>
	static class mpw_binio
	{
		const string MAGIC = "mp.wiz binary store";
		const int VERSION = 1;

		static void write_object(BinaryWriter w, MpwObject o)
		{
			w.Write(o.kind);
			w.Write(o.level);
			// The count precedes the key/value pairs so the reader knows how many string pairs to
			// read.
			w.Write(o.ExtraCount);
			foreach (KeyValuePair<string, string> kvp in o)
			{
				w.Write(kvp.Key);
				w.Write(kvp.Value);
			}
			if (o.kind == MpwObject.HEADER_INT)
			{
				return;
			}
			Point pt = o as Point;
			if (pt != null)
			{
				w.Write(pt.position.x);
				w.Write(pt.position.y);
				return;
			}
			// Anything that is neither a header nor a Point is cast to Polynode; read_object makes
			// the same choice by kind when reading back.
			Polynode p = (Polynode)o;
			w.Write(p.roadid);
			w.Write(p.prior);
			write_vertices(w, p.dontdrops);
			w.Write(p.num_contours);
			foreach (VertexList vl in p.contour)
			{
				w.Write(vl.hole);
				w.Write(vl.level);
				w.Write(vl.st_external);
				w.Write(vl.nd_external);
				write_vertices(w, vl);
				// Each rnode takes two ints, nodeord then nodeid; the reader rebuilds them through
				// AddRnode.
				w.Write(vl.num_rnodes);
				for (int i = 0; i < vl.num_rnodes; i++)
				{
					w.Write(vl.rnodes[i].nodeord);
					w.Write(vl.rnodes[i].nodeid);
				}
			}
		}

		/// <summary>
		/// A null list is written with the count -1.
		/// </summary>
		static void write_vertices(BinaryWriter w, VertexList vl)
		{
			if (vl == null)
			{
				w.Write(-1);
				return;
			}
			w.Write(vl.num_vertices);
			foreach (Vertex v in vl.vertex)
			{
				w.Write(v.x);
				w.Write(v.y);
			}
		}

		static VertexList read_vertices(BinaryReader r)
		{
			// A count of -1, written for a null list, gives back null; a count of 0 gives an empty
			// list.
			int n = r.ReadInt32();
			if (n < 0)
			{
				return null;
			}
			VertexList vl = new VertexList(n);
			for (int i = 0; i < n; i++)
			{
				// x is read into a local before y is read, which matches the order write_vertices
				// wrote them.
				double x = r.ReadDouble();
				vl.AddVertex(x, r.ReadDouble());
			}
			return vl;
		}

		static MpwObject read_object(BinaryReader r)
		{
			sbyte kind = r.ReadSByte();
			sbyte level = r.ReadSByte();
			MpwObject o;
			if (kind == MpwObject.POI_INT)
			{
				o = new Point();
			}
			else if (kind == MpwObject.HEADER_INT)
			{
				o = new MpwObject();
			}
			else
			{
				o = new Polynode();
			}
			o.kind = kind;
			// A level equal to NOLEVELS is not assigned, so the new object keeps the level its
			// constructor gave it.
			if (level != MpwObject.NOLEVELS)
			{
				o.level = level;
			}
			int n = r.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				string key = r.ReadString();
				o.SetExtra(key, r.ReadString());
			}
			if (kind == MpwObject.HEADER_INT)
			{
				return o;
			}
			if (kind == MpwObject.POI_INT)
			{
				double x = r.ReadDouble();
				((Point)o).SetPosition(x, r.ReadDouble());
				return o;
			}
			Polynode p = (Polynode)o;
			p.roadid = r.ReadInt32();
			p.prior = r.ReadSByte();
			p.dontdrops = read_vertices(r);
			int nc = r.ReadInt32();
			for (int c = 0; c < nc; c++)
			{
				// These fields come before the vertices in the stream and are held in locals until
				// the list exists.
				bool hole = r.ReadBoolean();
				sbyte clevel = r.ReadSByte();
				bool st = r.ReadBoolean();
				bool nd = r.ReadBoolean();
				VertexList vl = read_vertices(r);
				vl.level = clevel;
				vl.st_external = st;
				vl.nd_external = nd;
				int nr = r.ReadInt32();
				for (int i = 0; i < nr; i++)
				{
					rnode rn = new rnode();
					rn.nodeord = r.ReadInt32();
					rn.nodeid = r.ReadInt32();
					vl.AddRnode(rn);
				}
				p.AddContour(vl, hole);
			}
			return p;
		}

		static void write_header(BinaryWriter w, MpwObject h)
		{
			// A leading bool says whether a header follows; on reading, false keeps the header the
			// store already has.
			w.Write(h != null);
			if (h != null)
			{
				write_object(w, h);
			}
		}

		static MpwObject read_header(BinaryReader r, MpwObject old)
		{
			return r.ReadBoolean() ? read_object(r) : old;
		}

		/// <summary>
		/// Writes the operation set (op) and the store set (rp); returns the number of points,
		/// polylines and polygons written.
		/// </summary>
		public static int mpw_binwrite_store(mpw_store s, Stream output, bool op, bool rp)
		{
			// leaveOpen is true, so the caller's stream stays open; the Flush at the end pushes
			// out buffered bytes.
			BinaryWriter w = new BinaryWriter(output, System.Text.Encoding.UTF8, true);
			int n = 0;

			w.Write(MAGIC);
			w.Write(VERSION);
			w.Write(s.routing_exists);
			w.Write(s.externalinfo_exists);
			w.Write(s.dontdropskey_exists);
			write_header(w, op ? s.header : null);
			write_header(w, rp ? s.header_filtered : null);

			// With op false a count of 0 is still written, so the layout the reader expects is
			// unchanged.
			w.Write(op ? s.restricts.Count : 0);
			if (op)
			{
				foreach (mpw_restrict res in s.restricts)
				{
					w.Write(res.nodes0);
					w.Write(res.nodes1);
					w.Write(res.nodes2);
					w.Write(res.roads0);
					w.Write(res.roads1);
					w.Write(res.level);
					w.Write(res.start);
				}
			}

			// Objects are written as points, then polylines, then polygons; on reading, each is
			// routed back by its kind through mpw_store_add.
			List<MpwObject> ops = new List<MpwObject>();
			if (op)
			{
				ops.AddRange(s.pois);
				ops.AddRange(s.polylines);
				ops.AddRange(s.polygons);
			}
			w.Write(ops.Count);
			foreach (MpwObject o in ops)
			{
				write_object(w, o);
			}
			n += ops.Count;

			// With rp false a zero count is written and the others section reads back as empty.
			w.Write(rp ? s.num_others : 0);
			if (rp)
			{
				foreach (MpwObject o in s.others)
				{
					write_object(w, o);
				}
				n += s.num_others;
			}

			w.Flush();
			return n;
		}

		public static void mpw_binread_store(mpw_store s, Stream input)
		{
			BinaryReader r = new BinaryReader(input, System.Text.Encoding.UTF8, true);

			string magic;
			// A stream that is too short or malformed fails here and ends in the same error as a
			// wrong magic string.
			try
			{
				magic = r.ReadString();
			}
			catch (Exception)
			{
				magic = null;
			}
			// The version int is read only when the magic matches, because || stops at the first
			// true test.
			if (magic != MAGIC || r.ReadInt32() != VERSION)
			{
				throw new Exception("binary input: not a binary map of this program's version " + VERSION);
			}

			// Flags are ORed, so a flag already set in the store stays set.
			s.routing_exists |= r.ReadBoolean();
			s.externalinfo_exists |= r.ReadBoolean();
			s.dontdropskey_exists |= r.ReadBoolean();
			s.header = read_header(r, s.header);
			s.header_filtered = read_header(r, s.header_filtered);

			int n = r.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				mpw_restrict res = new mpw_restrict();
				res.nodes0 = r.ReadInt32();
				res.nodes1 = r.ReadInt32();
				res.nodes2 = r.ReadInt32();
				res.roads0 = r.ReadInt32();
				res.roads1 = r.ReadInt32();
				res.level = r.ReadInt32();
				res.start = r.ReadBoolean();
				s.restricts.Add(res);
			}

			n = r.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				s.mpw_store_add(read_object(r));
			}
			n = r.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				s.mpw_store_add_other(read_object(r));
			}
		}
	}
}
