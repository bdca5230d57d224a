/*
 * Writes road polylines as an XML routing table: the header and footer methods wrap the output in
 * an `<xml>` element, and the other two methods fill it with edges and turn restrictions. For each
 * consecutive pair of routing nodes on a polyline, two `edge` elements are written, first in
 * contour order and then reversed. Each carries endpoint ids, vertex ordinals, coordinates, length
 * and a oneway flag. Numbered extras on the object can add child elements to an edge. An optional
 * `edgecoos` element then lists every vertex of the polyline.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace mp.wiz {
    internal class RoutingWriter {

        public static void mpw_write_routetable_header(StreamWriter st) {
            st.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>\n" +
                    "<xml>\n");
        }

        public static void mpw_write_routetable_footer(StreamWriter st) {
            st.Write("</xml>");
        }

        public static void mpw_write_routetable(MpwObject o, StreamWriter st, int decimals, string[] extranames, string[] s_extranames, string[] b_extranames, Boolean coos, string edgeid, string typename) {

            if (o == null) return;
            // Only polylines produce output; a null object or any other kind writes nothing.
            if (o.kind != MpwObject.POLYLINE_INT) return;

            // Coordinates use fixed-point text with the requested number of fractional digits,
            // e.g. decimals 6 gives "F6", while lengths always get two digits.
            string fmt = "F"+decimals;
            string leng = "F2";

            Polynode pn = (Polynode)o;

            Boolean oneway = pn.IsOneway(false);
            Boolean edgeadded = false;

            string _edgeid;
            // When edgeid names an extra, its value becomes the id of every edge of this object,
            // and an object without that extra gets an empty id; when edgeid is null, the road id
            // is used instead.
            if( edgeid != null ) {
                string _e = pn.GetExtra(edgeid);
                _edgeid = _e != null ? XmlHelper.XmlSpecialChars(_e) : "";
            } else _edgeid = "";

            string type = null;
            // The type attribute is written only when a typename is given; its value comes from
            // that extra and is escaped once here for all edges.
            if( typename != null ) type = XmlHelper.XmlSpecialChars(pn.GetExtra(typename));

            // Starting at 1 pairs each routing node with the one before it, so a contour with
            // fewer than two routing nodes yields no edge.
            for( int c=0; c<pn.num_contours; c++)
                for( int i=1; i<pn.contour[c].num_rnodes; ++i ) {
                    // Records that at least one edge was written, which is what allows the
                    // edgecoos block at the end.
                    edgeadded = true;
                    rnode from = pn.contour[c].rnodes[i-1];
                    rnode to = pn.contour[c].rnodes[i];

                    // Measured once between the two vertex ordinals and reused for the reversed
                    // edge below.
                    double length = pn.contour[c].Length( from.nodeord, to.nodeord);

                    if( edgeid == null )
                        st.Write("<edge id=\""+pn.roadid+"\" ");
                    else
                        st.Write("<edge id=\""+_edgeid+"\" ");

                    st.Write("from=\""+from.nodeid+"\" ");
                    st.Write("fromord=\""+from.nodeord+"\" ");
                    st.Write("fromlat=\"");
                    // Latitude is taken from the vertex y and longitude from x.
                    st.Write(pn.contour[c].vertex[from.nodeord].y.ToString(fmt));
                    st.Write("\" fromlon=\"");
                    st.Write(pn.contour[c].vertex[from.nodeord].x.ToString(fmt));
                    st.Write("\" ");

                    st.Write("to=\""+to.nodeid+"\" ");
                    st.Write("toord=\""+to.nodeord+"\" ");
                    st.Write("tolat=\"");
                    st.Write(pn.contour[c].vertex[to.nodeord].y.ToString(fmt));
                    st.Write("\" tolon=\"");
                    st.Write(pn.contour[c].vertex[to.nodeord].x.ToString(fmt));
                    st.Write("\" ");
                    
                    st.Write("length=\""+length.ToString(leng)+"\" ");
                    
                    // The edge in contour order is always written with oneway 0; only the reversed
                    // edge below carries the polyline's oneway flag.
                    st.Write("oneway=\"0\"");

                    if( type != null )
                        st.Write(" type=\""+type+"\"");

                    // Tracks whether the start tag has been closed with ">" to hold child
                    // elements; the first matching extra closes it.
                    Boolean into_block = false;
                    // extranames, s_extranames, b_extranames
                    for( int h=0; h<=2; h++ ) {
                        string[] extra;
                        if( h==0 )
                            extra = extranames;
                        else if( h == 1 )
                            extra = s_extranames;
                        else extra = b_extranames;
                        if (extra != null)
                            for( int e=0; e<extra.Length; ++e )
                                foreach( KeyValuePair<string,string> item in o ) {
                                    long val_l;
                                    double val_d;
                                    // A key qualifies when it is a prefix followed by an integer
                                    // suffix and its value parses as a double; e.g. prefix "spd",
                                    // key "spd3" and value "50" give `<speed index="3"
                                    // value="50"/>`.
                                    if( item.Key.StartsWith(extra[e]) && item.Key.Length>extra[e].Length )
                                        if( ParseHelper.test_long(item.Key.Substring(extra[e].Length),out val_l) )
                                            if( ParseHelper.test_double(item.Value,out val_d) ) {
                                                if( into_block==false ) {
                                                    st.Write(">\n");
                                                    into_block = true;
                                                }
                                                // The value is written as the stored text, not the
                                                // parsed double, and the index is the parsed suffix.
                                                st.Write("<"+ (h==0?"attribute":h==1?"speed":"bits") +" index=\""+val_l+"\" value=\""+item.Value+"\"/>\n");
                                            }
                                }
                    }

                    // An edge with children needs a closing tag; an edge without them is
                    // self-closed.
                    if( into_block==true )
                        st.Write("</edge>\n");
                    else
                        st.Write("/>\n");

                    // Swapping the endpoints makes the second element describe the same segment in
                    // the opposite direction.
                    rnode tmp = from;
                    from = to;
                    to = tmp;

                    if( edgeid == null )
                        st.Write("<edge id=\""+pn.roadid+"\" ");
                    else
                        st.Write("<edge id=\""+_edgeid+"\" ");

                    st.Write("from=\""+from.nodeid+"\" ");
                    st.Write("fromord=\""+from.nodeord+"\" ");
                    st.Write("fromlat=\"");
                    st.Write(pn.contour[c].vertex[from.nodeord].y.ToString(fmt));
                    st.Write("\" fromlon=\"");
                    st.Write(pn.contour[c].vertex[from.nodeord].x.ToString(fmt));
                    st.Write("\" ");

                    st.Write("to=\""+to.nodeid+"\" ");
                    st.Write("toord=\""+to.nodeord+"\" ");
                    st.Write("tolat=\"");
                    st.Write(pn.contour[c].vertex[to.nodeord].y.ToString(fmt));
                    st.Write("\" tolon=\"");
                    st.Write(pn.contour[c].vertex[to.nodeord].x.ToString(fmt));
                    st.Write("\" ");
                    
                    st.Write("length=\""+length.ToString(leng)+"\" ");
                    
                    st.Write("oneway=\""+(oneway?1:0)+"\"");

                    if( type != null ) 
                        st.Write(" type=\""+type+"\"");

                    // Reset so the reversed edge decides its own closing form; it finds the same
                    // children, so both edges end the same way.
                    into_block = false;

                    for( int h=0; h<=2; h++ ) {
                        string[] extra;
                        if( h==0 )
                            extra = extranames;
                        else if( h == 1 )
                            extra = s_extranames;
                        else extra = b_extranames;
                        if (extra != null)
                            for( int e=0; e<extra.Length; ++e )
                                foreach( KeyValuePair<string,string> item in o ) {
                                    long val_l;
                                    double val_d;
                                    if( item.Key.StartsWith(extra[e]) && item.Key.Length>extra[e].Length )
                                        if( ParseHelper.test_long(item.Key.Substring(extra[e].Length),out val_l) )
                                            if( ParseHelper.test_double(item.Value,out val_d) ) {
                                                if( into_block==false ) {
                                                    st.Write(">\n");
                                                    into_block = true;
                                                }
                                                st.Write("<"+ (h==0?"attribute":h==1?"speed":"bits") +" index=\""+val_l+"\" value=\""+item.Value+"\"/>\n");
                                            }
                                }
                    }

                    if( into_block==true )
                        st.Write("</edge>\n");
                    else
                        st.Write("/>\n");
                }

            // The coordinate list is written only when requested and only if the object produced
            // at least one edge.
            if (coos && edgeadded) {
                if( edgeid == null )
                    st.Write("<edgecoos id=\""+pn.roadid+"\">");
                else
                    st.Write("<edgecoos id=\""+_edgeid+"\">");

                // Vertices of all contours are written in order inside one element, with nothing
                // marking where one contour ends.
                for( int c=0; c<pn.num_contours; c++) 
                    for (int i = 0; i < pn.contour[c].num_vertices; ++i) {
                        st.Write("<coo lat=\"");
                        st.Write(pn.contour[c].vertex[i].y.ToString(fmt));
                        st.Write("\" lon=\"");
                        st.Write(pn.contour[c].vertex[i].x.ToString(fmt));
                        st.Write("\"/>");
                    }

                st.Write("</edgecoos>\n");
            }
        }

        // turn restrictions
        public static void mpw_write_routetable_restricts(StreamWriter f, List<mpw_restrict> r) {

            // Writes one trestrict element per entry, in list order; an empty list writes nothing.
            for( int i = 0; i<r.Count; ++i )
                f.Write("<trestrict from=\""+r[i].nodes0+"\" through=\""+r[i].nodes1+"\" to=\""+r[i].nodes2+"\"/>\n");

        }

    }

}
