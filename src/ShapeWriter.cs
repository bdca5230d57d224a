/*
 * Exports a store as shapefile sets: for each object kind it writes a .shp geometry file, a .shx
 * index, an optional .prj and a .dbf attribute table, named from a base path plus the kind name.
 * WriteStore drives the export. Shape records are appended one by one, and their length fields and
 * the file length are patched afterwards by seeking back. Each .shx entry is written in step with
 * its .shp record. Attribute columns are first inferred over all objects of the kind by
 * CreateFields and then PostAnalyze, and that same dictionary fixes both the DBF header and the
 * column order of every record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace mp.wiz
{
    class ShapeWriter
    {
        /// <summary>
        /// BitConverter yields machine byte order; the Little writers pass it through unchanged,
        /// and the Big writers reverse it with SwapBytes.
        /// </summary>
        static void WriteShortLittle(Stream file, short n)
        {
            byte[] buf = BitConverter.GetBytes(n);
            file.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Reverses the array in place, so {1,2,3,4} becomes {4,3,2,1}; with an odd length the
        /// middle byte stays where it is.
        /// </summary>
        static void SwapBytes(byte[] d)
        {
            for (int i = 0; i < d.Length / 2; ++i)
            {
                byte tmp = d[i];
                d[i] = d[d.Length - i - 1];
                d[d.Length - i - 1] = tmp;
            }
        }

        static void WriteIntegerLittle(Stream file, int n)
        {
            byte[] buf = BitConverter.GetBytes(n);
            file.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Used for the header's leading ints and for every record number, record length and index
        /// entry, which are stored big-endian.
        /// </summary>
        static void WriteIntegerBig(Stream file, int n)
        {
            byte[] buf = BitConverter.GetBytes(n);
            SwapBytes(buf);
            file.Write(buf, 0, buf.Length);
        }        

        static void WriteDoubleLittle(Stream file, double n)
        {
            byte[] buf = BitConverter.GetBytes(n);
            file.Write(buf, 0, buf.Length);
        }

        static void WriteDoubleBig(Stream file, double n)
        {
            byte[] buf = BitConverter.GetBytes(n);
            SwapBytes(buf);
            file.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Builds the 100-byte header: seven big-endian ints (28 bytes), two little-endian ints
        /// holding the fixed 1000 and the shape type (8), four bound doubles (32) and four zero
        /// doubles (32). The last of the six zero ints sits at offset 24 and is later overwritten
        /// by WriteShpLength. The same header is written to both .shp and .shx.
        /// </summary>
        static void WriteShpHeaderExceptLength(Stream file, Bounds b, int type)
        {
            WriteIntegerBig(file, 9994);
            for (int i = 0; i < 6; ++i) WriteIntegerBig(file, 0);            
            WriteIntegerLittle(file, 1000);
            WriteIntegerLittle(file, type);
            WriteDoubleLittle(file, b.min.x);
            WriteDoubleLittle(file, b.min.y);
            WriteDoubleLittle(file, b.max.x);
            WriteDoubleLittle(file, b.max.y);
            WriteDoubleLittle(file, 0);
            WriteDoubleLittle(file, 0);
            WriteDoubleLittle(file, 0);
            WriteDoubleLittle(file, 0);
        }

        /// <summary>
        /// Patches the file-length field at offset 24, counted in 16-bit words, so a 228-byte file
        /// stores 114. The stream position is then restored so that writing can go on.
        /// </summary>
        static void WriteShpLength(Stream file, int length)
        {
            var save = file.Position;
            file.Position = 24; // seek to length field in header
            WriteIntegerBig(file, length / 2);
            file.Position = save;
        }

        /// <summary>
        /// Writes the big-endian record number and a zero placeholder for the length, and returns
        /// the placeholder's position for WriteRecordLength.
        /// </summary>
        static long WriteRecordHeaderExceptLength(Stream file, int recordnumber)
        {
            WriteIntegerBig(file, recordnumber);
            long lengthpos = file.Position;
            WriteIntegerBig(file, 0);
            return lengthpos;
        }

        /// <summary>
        /// Called after the record content has been written. The length excludes the 4-byte length
        /// field itself and is counted in 16-bit words. For a point the content is a 4-byte type
        /// plus two 8-byte doubles, 20 bytes, so 10 is written and also returned for the .shx
        /// entry.
        /// </summary>
        static long WriteRecordLength(Stream file, long hpos)
        {
            long savepos = file.Position;
            file.Position = hpos;
            long reclen = (savepos - hpos - 4) / 2;
            WriteIntegerBig(file, (int)reclen);
            file.Position = savepos;
            return reclen;
        }

        /// <summary>
        /// Index offsets are also in 16-bit words, so the first record, which starts right after
        /// the 100-byte header, gets offset 50.
        /// </summary>
        static void WriteShxOffset(Stream f, long offs)
        {
            WriteIntegerBig(f, (int)offs / 2);
        }

        /// <summary>
        /// Receives the length that WriteRecordLength has already converted to words, so it is not
        /// halved again.
        /// </summary>
        static void WriteShxContentLength(Stream f, long len)
        {
            WriteIntegerBig(f, (int)len);
        }

        /// <summary>
        /// Writes the record content: the type as a little-endian int, then the geometry. Any type
        /// other than point, polyline or polygon gets only the type int.
        /// </summary>
        static void WriteObject(Stream file, MpwObject o, int type)
        {
            WriteIntegerLittle(file, type);
            switch (type)
            {
                case Shape.Point:
                    {
                        Point p = (Point)o;
                        // The point's coordinates come from the first vertex of its first contour.
                        WriteDoubleLittle(file, o.contour[0].vertex[0].x);
                        WriteDoubleLittle(file, o.contour[0].vertex[0].y);

                    }
                    break;
                case Shape.PolyLine:
                case Shape.Polygon:
                    {
                        Polynode p = (Polynode)o;
                        Bounds b = p.bounds;
                        WriteDoubleLittle(file, b.min.x);
                        WriteDoubleLittle(file, b.min.y);
                        WriteDoubleLittle(file, b.max.x);
                        WriteDoubleLittle(file, b.max.y);
                        WriteIntegerLittle(file, p.num_contours);
                        int num_vertices = 0;
                        for (int j = 0; j < p.num_contours; ++j)
                        {
                            // Polygon rings are stored closed, so each contour counts one extra
                            // point for its repeated first vertex. Contours of 3 and 4 vertices
                            // give 9 points for a polygon but 7 for a polyline.
                            num_vertices += (type == Shape.Polygon ? 1 : 0)
                                + p.contour[j].num_vertices;
                        }
                        WriteIntegerLittle(file, num_vertices);
                        int partstart = 0;
                        // Each part start indexes into the combined point array. In the example
                        // above the polygon parts start at 0 and 4, and the polyline parts at 0
                        // and 3.
                        for (int j = 0; j < p.num_contours; ++j)
                        {
                            WriteIntegerLittle(file, partstart);
                            partstart += p.contour[j].num_vertices + (type == Shape.Polygon ? 1 : 0);
                        }
                        for (int j = 0; j < p.num_contours; ++j)
                        {
                            for (int k = 0; k < p.contour[j].num_vertices; ++k)
                            {
                                WriteDoubleLittle(file, p.contour[j].vertex[k].x);
                                WriteDoubleLittle(file, p.contour[j].vertex[k].y);
                            }
                            // Closes the ring by repeating its first vertex, matching the counts
                            // written above.
                            if (type == Shape.Polygon)
                            {
                                WriteDoubleLittle(file, p.contour[j].vertex[0].x);
                                WriteDoubleLittle(file, p.contour[j].vertex[0].y);
                            }
                        }

                    }
                    break;
            }
        }

        /// <summary>
        /// Infers the DBF columns over every polyline or polygon of a kind. Each object widens or
        /// retypes entries of the shared dictionary before PostAnalyze finalises them.
        /// </summary>
        private static Dictionary<string, Shape.fieldtype> CreateFields(FastRemoveList<Polynode> objects, bool useemptyatt,
            string[] mand_atts, bool upper_fieldnames, bool emptyatt_nozerolength, string shp_ens)
        {
            Dictionary<string, Shape.fieldtype> flds
                = new Dictionary<string, Shape.fieldtype>();
            foreach (MpwObject o in objects)
            {
                CreateFields(flds, o, useemptyatt, upper_fieldnames, emptyatt_nozerolength, shp_ens);
            }
            PostAnalyze(flds, useemptyatt, mand_atts, upper_fieldnames, emptyatt_nozerolength);
            return flds;
        }


        /// <summary>
        /// Same as the overload above, but for point objects.
        /// </summary>
        private static Dictionary<string, Shape.fieldtype> CreateFields(FastRemoveList<Point> objects, bool useemptyatt,
            string[] mand_atts, bool upper_fieldnames, bool emptyatt_nozerolength, string shp_ens)
        {
            Dictionary<string, Shape.fieldtype> flds
                = new Dictionary<string, Shape.fieldtype>();
            foreach (MpwObject o in objects)
            {
                CreateFields(flds, o, useemptyatt, upper_fieldnames, emptyatt_nozerolength, shp_ens);
            }
            PostAnalyze(flds, useemptyatt, mand_atts, upper_fieldnames, emptyatt_nozerolength);
            return flds;
        }

        /// <summary>
        /// Finalises the inferred columns once every object has been scanned.
        /// </summary>
        static void PostAnalyze(Dictionary<string, Shape.fieldtype> flds, bool useemptyatt, 
            string[] mand_atts, bool upper_fieldnames, bool emptyatt_nozerolength)
        {
            HashSet<string> removekeys = new HashSet<string>();
            foreach (var x in flds)
            {
                // A column whose type was never set by any value is stored as text, and text
                // columns carry no decimals.
                if (x.Value.type == 'U') x.Value.type = 'C';
                if (x.Value.type == 'C') x.Value.dec = 0;
                // A column that only ever saw empty values still has length 0. With useemptyatt
                // and emptyatt_nozerolength it becomes a one-character text column; without
                // useemptyatt it is dropped.
                if (useemptyatt && x.Value.len == 0 && emptyatt_nozerolength)
                {
                    x.Value.dec = 0;
                    x.Value.len = 1;
                    x.Value.type = 'C';
                }
                if (!useemptyatt && x.Value.len == 0)
                {
                    removekeys.Add(x.Key);
                }
            }
            // Removal waits for this second loop because a Dictionary cannot be changed while it
            // is being enumerated.
            foreach (var x in removekeys)
            {
                flds.Remove(x);
            }
            // A mandatory attribute that no object has still gets a text column. Its name is
            // upper-cased like the scanned keys, so a column that already exists is not added
            // twice. Without emptyatt_nozerolength the new column keeps fieldtype's default
            // length.
            if (mand_atts != null)
            {
                foreach (var x in mand_atts)
                {
                    string name = x;
                    if (upper_fieldnames) name = name.ToUpper();
                    if (!flds.ContainsKey(name))
                    {
                        Shape.fieldtype f = new Shape.fieldtype();
                        if (emptyatt_nozerolength)
                        {
                            f.len = 1;
                        }
                        f.names.Add(name);
                        f.type = 'C';
                        flds.Add(name, f);
                    }
                }
            }
        }

        /// <summary>
        /// Merges one object's attribute pairs into the column dictionary. Length and decimals only
        /// ever grow.
        /// </summary>
        static void CreateFields(Dictionary<string, Shape.fieldtype> flds, MpwObject o, bool useemptyatt, bool upper_fieldnames,
            bool emptyatt_nozerolength, string shp_ens)
        {
            foreach (var x in o)
            {
                if (x.Value == null)
                {
                    continue;
                }
                string val = x.Value.Trim();
                // A value that is empty after trimming creates a column only when useemptyatt is
                // set. Such a column keeps length 0 until a non-empty value widens it.
                if (useemptyatt || !val.Equals(""))
                {
                    string name = x.Key;
                    if (upper_fieldnames) name = name.ToUpper();
                    Shape.fieldtype field;
                    if (flds.ContainsKey(name))
                    {
                        field = flds[name];
                    }
                    else
                    {
                        field = new Shape.fieldtype();
                        flds.Add(name, field);
                    }
                    // Keeps every original spelling of the key mapped to this column. With
                    // upper_fieldnames, the keys Name and NAME therefore share one column, and
                    // WriteDbfRecord can look up either.
                    if (!field.names.Contains(x.Key))
                    {
                        field.names.Add(x.Key);
                    }
                    // A key that matches the shp_ens regular expression forces its column to text,
                    // whatever its values look like.
                    if (field.type != 'C')
                    {
                        if (shp_ens != null)
                        {
                            if (Regex.IsMatch(x.Key, shp_ens))
                            {
                                field.type = 'C';
                            }
                        }
                    }
                    string nval = x.Value;
                    // Once a column is text it stays text, because both numeric branches need a
                    // non-text type. A decimal value sets length and decimals from the trimmed
                    // text, so " -12.345 " gives length 7 and 3 decimals.
                    if (field.type != 'C'
                        && Regex.IsMatch(nval, @"^ *-?[0-9]+\.[0-9]+ *$"))
                    {
                        int decs = val.Length - val.IndexOf('.') - 1;
                        field.len = Math.Max(field.len, val.Length);
                        field.dec = Math.Max(field.dec, decs);
                        field.type = 'N';
                    }
                    else if (field.type != 'C'
                        && Regex.IsMatch(nval, @"^ *-?[0-9]+ *$"))
                    {
                        field.len = Math.Max(field.len, val.Length);
                        field.type = 'N';
                    }
                    else if (!val.Equals(""))
                    {
                        // Any other non-empty value turns the column into text, sized in bytes of
                        // the output encoding, so a multi-byte character counts more than once. A
                        // column that was numeric before keeps its larger length.
                        int len = Control.GetEncoding().GetByteCount(val);
                        field.len = Math.Max(field.len, len);
                        field.type = 'C';
                    }
                }
            }
        }

        /// <summary>
        /// Writes a dBASE III style header: the version byte, the last-update date as years since
        /// 1900 followed by month and day, the record count, the header and record lengths, and
        /// zero padding to 32 bytes. Then it writes one 32-byte descriptor per column and a 0x0D
        /// terminator.
        /// </summary>
        static void WriteDbfHeader(Stream file, Dictionary<string, Shape.fieldtype> flds, int nrecords, ASCIIEncoding ae)
        {
            file.WriteByte(0x03); // version; no memo
            DateTime now = DateTime.Now;
            byte b = (byte)(now.Year - 1900);
            file.WriteByte(b);
            b = (byte)now.Month;
            file.WriteByte(b);
            b = (byte)now.Day;
            file.WriteByte(b);
            WriteIntegerLittle(file, nrecords); // number of records
            // With 3 columns the header length is 32 + 96 + 1 = 129 bytes.
            int hlen = 32
                + flds.Count * 32 // fields
                + 1;
            WriteShortLittle(file, (short)hlen); // length of header
            // Starts at 1 for the deletion flag, so columns of length 10 and 5 give a record
            // length of 16.
            int reclen = 1;
            foreach (var x in flds)
            {
                reclen += x.Value.len;
            }
            WriteShortLittle(file, (short)reclen); // length of record including deleted-flag
            for (int i = 0; i < 20; ++i) file.WriteByte(0x00);
            foreach (var x in flds)
            {
                // Each descriptor has an 11-byte name, 1 type byte, 4 reserved bytes, the length,
                // the decimals and 14 zero bytes, 32 in all. Only the first 10 ASCII bytes of the
                // name are kept, which always leaves a terminating zero.
                byte[] fldname = ae.GetBytes(x.Key);
                byte[] fld = new byte[11];
                for (int j = 0; j < 10; ++j)
                {
                    if (fldname.Length> j)
                    {
                        fld[j] = fldname[j];
                    } else
                    {
                        fld[j] = 0x00;
                    }
                }
                fld[10] = 0x00;
                file.Write(fld, 0, fld.Length);
                byte[] t = ae.GetBytes(new[] { x.Value.type });
                file.Write(t, 0, t.Length);
                WriteIntegerLittle(file, 0); // 4 reserved 0-bytes 
                file.WriteByte((byte)x.Value.len);
                file.WriteByte((byte)x.Value.dec);
                for (int i = 0; i < 14; ++i) file.WriteByte(0x00);
            }
            file.WriteByte(0x0D); // end of fields
        }

        static void WriteDbfFooter(Stream file)
        {
            file.WriteByte(0x1A); // this ends the file; this is called end-of-file character
        }

        /// <summary>
        /// Writes one fixed-width record. Columns come in the dictionary's enumeration order, the
        /// same order WriteDbfHeader used for the descriptors.
        /// </summary>
        static void WriteDbfRecord(Stream file, Dictionary<string, Shape.fieldtype> flds, MpwObject o, 
            System.Text.Encoding ae, System.Text.Encoding strenc)
        {
            byte space = ae.GetBytes(new[] { ' ' })[0];
            file.WriteByte(space); // record not deleted
            foreach (var x_ in flds)
            {
                var x = x_.Value;
                string value = null;
                // Takes the first trimmed, non-empty value among the key spellings merged into
                // this column.
                foreach (var fname in x.names)
                {
                    string lvalue = o.GetExtra(fname);
                    if (lvalue != null)
                    {
                        lvalue = lvalue.Trim();
                    }
                    if (lvalue != null
                        && !lvalue.Equals(""))
                    {
                        value = lvalue;
                        break;
                    }
                }
                if (value == null)
                {
                    // empty
                    for (int i2 = 0; i2 < x.len; ++i2)
                    {
                        file.WriteByte(space);
                    }
                } else if (x.type == 'C')
                {
                    // string
                    byte[] bvalue = strenc.GetBytes(value);
                    // Text is cut to the column width in bytes. The padding loop runs only when
                    // the bytes are shorter than the width.
                    file.Write(bvalue, 0, Math.Min(bvalue.Length, x.len));
                    for (int i2 = 0; i2 < x.len - bvalue.Length; ++i2)
                    {
                        file.WriteByte(space);
                    }
                }
                else
                {
                    // In a decimal column, a value with fewer fraction digits gets trailing spaces
                    // so the decimal points line up. With dec 3, "1.5" becomes "1.5  ", and left
                    // padding to length 7 then yields "  1.5  ". A value without a '.' gets no
                    // right padding.
                    if(x.dec > 0) {
                        int p = value.IndexOf('.');
                        if (p != -1) {
                            int realdec = value.Length - p - 1;
                            int add = x.dec - realdec;
                            if(add > 0) {
                                value += new string(' ',add);
                            }
                        }
                    }
                    // number
                    value = value.PadLeft(x.len, ' ');
                    // Numbers are encoded as ASCII and, like text, cut to the column width.
                    var bval = ae.GetBytes(value);
                    file.Write(bval, 0, Math.Min(bval.Length, x.len));
                    for (int i2 = 0; i2 < x.len - bval.Length; ++i2)
                    {
                        file.WriteByte(space);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one shapefile set per object kind. The return value is the total object count of
        /// all three kinds in the store.
        /// </summary>
        public static int WriteStore(string file, mpw_store s, int createempty, 
            bool createprj, bool useemptyatt, string[] mand_atts, bool upper_fieldnames, 
            bool emptyatt_nozerolength, string shp_ens)
        {
            foreach (sbyte kind in MpwObject.REAL_KINDS)
            {
                int n = s.mpw_object_get_kind_number(kind);
                // A kind without objects is skipped unless it equals createempty, in which case it
                // still gets a complete empty file set.
                if (n == 0 && kind != createempty)
                {
                    continue;
                }
                int shptype = Shape.kindmap[kind];
                Bounds b = s.bounds(kind);
                // An invalid bounding box, such as one from an empty kind, is written as all
                // zeros.
                if(!b.IsValid())
                {
                    b.min.x = b.min.y = b.max.x = b.max.y = 0;
                }
                // Files are named base + "_" + kind name + extension, and FileMode.Create
                // overwrites existing ones.
                Stream fshp = new FileStream(file + "_" + MpwObject.kindname(kind) + ".shp", FileMode.Create);
                WriteShpHeaderExceptLength(fshp, b, shptype);
                Stream fshx = new FileStream(file + "_" + MpwObject.kindname(kind) + ".shx", FileMode.Create);
                WriteShpHeaderExceptLength(fshx, b, shptype);
                int rn = 1;
                for (int i = 0; i < n; ++i)
                {
                    // The index entry takes the record's start offset before its header is
                    // written, and its content length once the record is complete.
                    WriteShxOffset(fshx, fshp.Position);
                    var o = s.mpw_object_get_object(kind, i);
                    long lengthfield = WriteRecordHeaderExceptLength(fshp, rn);
                    WriteObject(fshp, o, shptype);
                    long len = WriteRecordLength(fshp, lengthfield);
                    WriteShxContentLength(fshx, len);
                    rn++;
                }
                // Both file lengths are patched only after all records are written. The .shx ends
                // up 100 bytes plus 8 per record.
                WriteShpLength(fshp, (int)fshp.Position);
                fshp.Close();
                WriteShpLength(fshx, (int)fshx.Position);
                fshx.Close();
                if (createprj)
                {
                    // A fixed WGS84 geographic definition; GetEncoding(0) selects the system's
                    // default code page.
                    const string prj = "GEOGCS[\"Geographic Coordinate System\",DATUM[\"WGS84\",SPHEROID[\"WGS84\",6378137,298.257223560493]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]\n";
                    fshp = new FileStream(file + "_" + MpwObject.kindname(kind) + ".prj", FileMode.Create);
                    var bprj = System.Text.Encoding.GetEncoding(0).GetBytes(prj);
                    fshp.Write(bprj, 0, bprj.Length);
                    fshp.Close();
                }
                // create dbf
                ASCIIEncoding ae = new ASCIIEncoding();
                Dictionary<string, Shape.fieldtype> flds;
                // Columns are inferred from the store list that matches the kind. Any kind other
                // than point or polyline uses the polygon list.
                if(kind == MpwObject.POI_INT)
                {
                    flds = CreateFields(s.pois, useemptyatt, mand_atts, upper_fieldnames, 
                        emptyatt_nozerolength, shp_ens);
                } else if(kind == MpwObject.POLYLINE_INT)
                {
                    flds = CreateFields(s.polylines, useemptyatt, mand_atts, upper_fieldnames,
                        emptyatt_nozerolength, shp_ens);
                } else
                {
                    flds = CreateFields(s.polygons, useemptyatt, mand_atts, upper_fieldnames,
                        emptyatt_nozerolength, shp_ens);
                }
                fshp = new FileStream(file + "_" + MpwObject.kindname(kind) + ".dbf", FileMode.Create);
                // The DBF holds n records in the same index order as the shape records, so record
                // i describes shape i.
                WriteDbfHeader(fshp, flds, n, ae);
                for (int i = 0; i < n; ++i)
                {
                    var o = s.mpw_object_get_object(kind, i);
                    WriteDbfRecord(fshp, flds, o, ae, Control.GetEncoding());
                }
                WriteDbfFooter(fshp);
                fshp.Close();
            }
            return s.num_pois + s.num_polylines + s.num_polygons;
        }

    }
}
