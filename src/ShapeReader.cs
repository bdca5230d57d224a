/*
 * Loads ESRI shapefiles into an mpw_store. A .shp file gives the geometry and an optional .dbf
 * file gives the attributes. Read opens one file pair per real kind or a single pair, and ReadKind
 * reads the dbf header first and then the shp header. It then walks the shp records, turning each
 * into a Point or Polynode and attaching the next dbf row as extras. ReadShpHeader sets the shared
 * fields length and shapeType; ReadKind uses the first and ReadObject the second. Dbf rows are
 * consumed in step with shp records, so attributes stay matched to shapes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace mp.wiz {
   
    internal class ShapeReader {

        /// <summary>
        /// Filled by ReadShpHeader; length starts as the file length in 16-bit words and ReadKind
        /// turns it into the byte count of the records.
        /// </summary>
        private Int32 signature, length;
        private Bounds b;
        private Int32 shapeType;
        private ASCIIEncoding ae = new ASCIIEncoding();
        private Encoding strenc;
        private Boolean into_operation_set;
        private Boolean add_kind_names;

        public ShapeReader(Boolean add_kind_names,Boolean into_operation_set,Encoding enc) {
            this.add_kind_names = add_kind_names;
            this.into_operation_set = into_operation_set;
            this.strenc = enc;
        }

        private static void throwex(Stream file,string type,int r) {
                    throw new Exception("ShapeReader: error reading "+type+
                                        ", read "+r+" bytes at position "+file.Position);
        }

        /// <summary>
        /// Reverses the array in place, converting a big-endian field into the order used for the
        /// little-endian reads.
        /// </summary>
        private static void SwapBytes(Byte[] d) {
            for(int i=0; i<d.Length/2; i++) {
                 Byte tmp = d[i];
                 d[i] = d[d.Length-i-1];
                 d[d.Length-i-1] = tmp;
            }
        }

        /// <summary>
        /// Little-endian reads pass the bytes to BitConverter unchanged, so they decode in the
        /// host's byte order; a short read throws with the file position.
        /// </summary>
        private static Int16 ReadShortLittle(Stream file) {
            Byte[] data = new Byte[2];
            int r = file.Read(data,0,2);
            if( r != 2 ) throwex(file,"short",r);
            return BitConverter.ToInt16(data,0);
        }

        private static Int32 ReadIntegerLittle(Stream file) {
            Byte[] data = new Byte[4];
            int r = file.Read(data,0,4);
            if( r != 4 ) throwex(file,"int",r);
            return BitConverter.ToInt32(data,0);
        }

        private static Int32 ReadIntegerBig(Stream file) {
            Byte[] data = new Byte[4];
            int r = file.Read(data,0,4);
            if( r != 4 ) throwex(file,"int",r);
            SwapBytes(data);
            return BitConverter.ToInt32(data,0);
        }

        private static Double ReadDoubleLittle(Stream file) {
            Byte[] data = new Byte[8];
            int r = file.Read(data,0,8);
            if( r != 8 ) throwex(file,"double",r);
            return BitConverter.ToDouble(data,0);
        }

        private static Double ReadDoubleBig(Stream file) {
            Byte[] data = new Byte[8];
            int r = file.Read(data,0,8);
            if( r != 8 ) throwex(file,"double",r);
            SwapBytes(data);
            return BitConverter.ToDouble(data,0);
        }

        private void ReadShpHeader(Stream file) {
            // The 100-byte header holds seven big-endian integers (28 bytes), two little-endian
            // integers (8 bytes) and eight doubles (64 bytes); only the file length, shape type
            // and the x/y bounding box are kept.
            this.signature = ReadIntegerBig(file);
            Int32 unused1 = ReadIntegerBig(file);
            Int32 unused2 = ReadIntegerBig(file);
            Int32 unused3 = ReadIntegerBig(file);
            Int32 unused4 = ReadIntegerBig(file);
            Int32 unused5 = ReadIntegerBig(file);
            this.length = ReadIntegerBig(file);
            Int32 version = ReadIntegerLittle(file);
            this.shapeType = ReadIntegerLittle(file);
            b.min.x = ReadDoubleLittle(file);
            b.min.y = ReadDoubleLittle(file);
            b.max.x = ReadDoubleLittle(file);
            b.max.y = ReadDoubleLittle(file);
            Double unused6 = ReadDoubleLittle(file);
            Double unused7 = ReadDoubleLittle(file);
            Double unused8 = ReadDoubleLittle(file);
            Double unused9 = ReadDoubleLittle(file);
        }

        private static void CheckPartStart(Stream file,Int32 part_start,Int32 min,Int32 numPoints) {
            // A part start index must lie between the previous start and the point count, so parts
            // never run backwards or past the points.
            if( part_start < min || part_start > numPoints )
                throw new Exception("ShapeReader: invalid part index "+part_start+
                                    " at position "+file.Position);
        }

        /// <summary>
        /// The record number is read only to move past it; the content length is returned in 16-bit
        /// words.
        /// </summary>
        private Int32 ReadRecordHeader(Stream file) {
            Int32 recordNumber = ReadIntegerBig(file);
            Int32 contentLength = ReadIntegerBig(file);
            return contentLength;
        }

        private MpwObject ReadObject(Stream file) {
            Int32 type = ReadIntegerLittle(file);
            MpwObject o = null;
            // A null shape is returned as null so the caller can still consume its dbf row.
            if( type==Shape.Null_Shape) return null;
            if( type==Shape.Point ) {
                Point pnt = new Point();
                pnt.level = 0;
                Double x = ReadDoubleLittle(file);
                Double y = ReadDoubleLittle(file);
                pnt.SetPosition(x,y);
                o = pnt;
            }
            if( type==Shape.PolyLine || type==Shape.Polygon ) {
                    // The record's bounding box is read to move past it and then discarded.
                    Double x1 = ReadDoubleLittle(file);
                    Double y1 = ReadDoubleLittle(file);
                    Double x2 = ReadDoubleLittle(file);
                    Double y2 = ReadDoubleLittle(file);
                    Int32 numParts = ReadIntegerLittle(file);
                    Int32 numPoints = ReadIntegerLittle(file);
                    // Rejects counts the rest of the file cannot hold, at 4 bytes per part index
                    // and 16 bytes per point, before any array is sized from them.
                    if( numParts <= 0 || numPoints < 0 ||
                        (Int64)numParts*4 + (Int64)numPoints*16 > file.Length - file.Position )
                        throw new Exception("ShapeReader: invalid part or point count ("+numParts+", "+numPoints+
                                            ") at position "+file.Position);
                    Int32 start=0;
                    Int32[] parts = new Int32[numParts];
                    Int32 part_start = ReadIntegerLittle(file);
                    CheckPartStart(file,part_start,0,numPoints);
                    // Start indices become part lengths; e.g. 3 parts over 10 points starting at
                    // 0, 4 and 7 give lengths 4, 3 and 3, the last being the point count minus the
                    // final start.
                    for( int i=0; i<numParts-1; ++i ) {
                        part_start = ReadIntegerLittle(file);
                        CheckPartStart(file,part_start,start,numPoints);
                        parts[i] = part_start-start;
                        start = part_start;
                    }
                    parts[parts.Length-1] = numPoints-part_start;
                    Polynode pn = new Polynode(numParts);
                    pn.level = 0;
                    pn.kind = (type==Shape.PolyLine)?MpwObject.POLYLINE_INT:MpwObject.POLYGON_INT;
                    for( int i=0; i<numParts; ++i ) {
                        VertexList v = new VertexList(parts[i]);
                        v.level = 0;
                        for( int j=0; j<parts[i]; ++j ) {
                            Double x = ReadDoubleLittle(file);
                            Double y = ReadDoubleLittle(file);
                            v.AddVertex(x,y);
                        }
                        // Uses the file header's shape type, not the record's; for polygon files
                        // the closing vertex of each ring, which repeats the first, is dropped.
                        if( shapeType==Shape.Polygon )
                            v.RemoveVertex(v.num_vertices-1);
                        pn.AddContour(v);
                    }
                    o = pn;
            } 
            // Multipoint, Z, M and multipatch records match neither branch and end the read with
            // this exception.
            if( o == null )
                throw new Exception("ShapeReader: unknown shape type: "+type);
            return o;
        }

        private List<Shape.fieldtype> ReadDbfHeader(Stream file) {
            List<Shape.fieldtype> res = new List<Shape.fieldtype>();
            //
            // 4bytes:
            // version // flags // year // month
            // date // nrecords lo // nrecords hi
            // header length // record length // 2 reserved bytes 
            Byte b = (Byte)file.ReadByte();
            // Only dBase version 3 is accepted; the three bytes after it are skipped.
            if( b != 0x03) 
                throw new Exception("ShapeReader: db file is not version 3 ("+b+")");        
            file.ReadByte();
            file.ReadByte();
            file.ReadByte();
            // The record count is skipped; rows are instead read one per shp record.
            ReadIntegerLittle(file);
            Int16 headerlen = ReadShortLittle(file);
            Int16 reclen = ReadShortLittle(file);
            file.Seek(20,SeekOrigin.Current);

            // Each field descriptor is 32 bytes, after a 32-byte header and before a one-byte
            // terminator; e.g. a header length of 97 gives (97 - 33) / 32 = 2 fields.
            Int32 nfields = (headerlen - 33) / 32;
            // Starts at 1 for the deletion flag byte that begins every record, so the sum can be
            // checked against the record length.
            Int32 fieldlensum = 1;

            for( int i=0; i<nfields; ++i ) {
                Byte[] name = new Byte[11];
                file.Read(name,0,11);
                int j;
                // The name field is 11 bytes padded with zero bytes; decoding stops at the first
                // zero.
                for( j=0; j<11; ++j ) 
                    if(name[j]==0) break;                    
                String fullname = ae.GetString(name, 0, j);
                Byte[] typebyte = new Byte[1];
                file.Read(typebyte,0,1);
                var type = ae.GetChars(typebyte)[0];
                ReadIntegerLittle(file); // field metadata - address
                Int32 len = file.ReadByte();
                fieldlensum += len;
                Int32 dec = file.ReadByte();
                // Skips the 14 remaining descriptor bytes after width and decimal count.
                file.Seek(14,System.IO.SeekOrigin.Current);
                Shape.fieldtype f = new Shape.fieldtype();
                f.names = new List<String>(1);
                f.names.Add(fullname);
                f.type = type;
                f.len = len;
                f.dec = dec;
                res.Add(f);
            }
            if( file.ReadByte() != 0x0d) 
                throw new Exception("ShapeReader: dbf header does not end with 0x0D byte");
            if( file.Position != headerlen )
                throw new Exception("ShapeReader: reading the dbf header to the end didn't take current file position to the ordinal indicated by header itself");                
            if( reclen != fieldlensum )
                throw new Exception("ShapeReader: summarized length of dbf fields does not match the value indicated by the header");                
            return res;
        }

        private void ReadAndSetDbfRecord(Stream file,MpwObject o,List<Shape.fieldtype> fields) {
                // Skips the deletion flag byte, then reads each field at its header width, decodes
                // it with the chosen encoding, trims the padding and stores it under the field
                // name.
                file.ReadByte();                              
                foreach( Shape.fieldtype f in fields ) {
                    Byte[] str = new Byte[f.len];
                    file.Read(str,0,f.len);
                    String s = strenc.GetString(str);
                    s = s.Trim();
                    o.SetExtra(f.names[0],s);
                }
        }

        private Int32 ReadKind(String file,mpw_store s,int kind) {
            // A scratch object that takes the dbf row of a null shape, so that row is consumed and
            // dbf rows stay matched to later shapes.
            MpwObject fake = new MpwObject();
            // With ALL_INT the file name is used as given; otherwise the kind name is appended, e.g.
            // "roads" becomes "roads_" plus the kind name plus ".shp".
            FileStream fsr = new FileStream(file+((kind==MpwObject.ALL_INT)?"":"_"+MpwObject.kindname(kind))+".shp",FileMode.Open);
            FileStream fdb = null;
            List<Shape.fieldtype> fields = null;
            // A missing or malformed dbf is not fatal: the stream is closed and the shapes are
            // read without attributes.
            try { 
                fdb = new FileStream(file+((kind==MpwObject.ALL_INT)?"":"_"+MpwObject.kindname(kind))+".dbf",FileMode.Open);          
                fields = ReadDbfHeader(fdb);                        
            } catch(Exception) {
                if( fdb != null ) fdb.Close();
                fdb = null;
            }
            ReadShpHeader(fsr);
            // The file length is converted from words to bytes, minus the 100-byte header; e.g. 50
            // words gives 0, so a file with no records returns 0 at once.
            this.length = (this.length<<1)-100;
            if( this.length <= 0 ) {
                fsr.Close();
                if( fdb != null ) fdb.Close();
                return 0;
            }
            Int32 count = 0;
            while(fsr.Length > fsr.Position) {
                // The content length is in 16-bit words and leaves out the 8 bytes of the record
                // header; e.g. 10 words gives 20, and a null shape's 2 words give 4.
                Int32 reclen = ReadRecordHeader(fsr)*2;
                // Records with a content length of zero or less are skipped without reading a
                // shape or a dbf row.
                if( reclen > 0 ) {
                    MpwObject o = ReadObject(fsr);
                    if( o != null ) {
                        if( fdb != null )
                            ReadAndSetDbfRecord(fdb,o,fields);                                    
                        // The constructor flag chooses which of the store's two add methods
                        // receives the objects.
                        if( into_operation_set )
                            s.mpw_store_add(o);
                        else 
                            s.mpw_store_add_other(o);
                        // Only non-null shapes are counted, so the result can be lower than the
                        // number of records.
                        count++;
                    } else if( fdb != null ) {
                        ReadAndSetDbfRecord(fdb,fake,fields);
                    }
                }
            }        
            fsr.Close();
            if (fdb != null) 
                fdb.Close();   
            return count;
        }

        public Int32 Read(String file,mpw_store s) {
            Int32 count = 0;
            // With kind names, one file pair per real kind is read and the counts are summed; a
            // missing .shp file makes the FileStream constructor throw and ends the whole read.
            if( this.add_kind_names ) 
                foreach( Int32 kind in MpwObject.REAL_KINDS ) 
                    count+=ReadKind(file, s, kind);
            else
                count=ReadKind(file, s, MpwObject.ALL_INT);
            return count;
        }

    }
}
