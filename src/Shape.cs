/*
 * Holds the numeric shape type codes of the ESRI shapefile format, a map from the program's point,
 * polyline and polygon kinds to those codes, and a dBase field descriptor. The descriptor is
 * filled by the shapefile reader with the name, type letter, width and decimal count of each
 * column.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz {
    internal static class Shape {

        public const int Null_Shape = 0;
        public const int Point = 1;
        public const int PolyLine = 3;
        public const int Polygon = 5;
        public const int MultiPoint = 8;
        public const int PointZ = 11;
        public const int PolyLineZ = 13;
        public const int PolygonZ = 15;
        public const int MultiPointZ = 18;
        public const int PointM = 21;
        public const int PolyLineM = 23;
        public const int PolygonM = 25;
        public const int MultiPointM = 28;
        public const int MultiPatch = 31;

        /// <summary>
        /// Filled once by the static constructor with the three kinds that have a shapefile
        /// counterpart.
        /// </summary>
        public static readonly Dictionary<sbyte,Int32> kindmap = new Dictionary<sbyte,Int32>();
        
        static Shape() {
            kindmap.Add(MpwObject.POI_INT,Point);
            kindmap.Add(MpwObject.POLYLINE_INT,PolyLine);
            kindmap.Add(MpwObject.POLYGON_INT,Polygon);
        }

        public class fieldtype {
            public List<String> names;
            public char type;
            public int len;
            public int dec;

            public fieldtype() {
                this.names = new List<String>();
                // 'U' marks a field whose type has not been set; the reader overwrites it with the
                // type letter from the file.
                this.type = 'U';
                this.len = 0;
                this.dec = 0;
            }
        }
    }

}
