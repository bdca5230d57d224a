/*
 * Cuts the whole map into a grid of rectangular tiles and refills the store with the objects of
 * each tile, optionally writing each tile to its own file. Create fixes the grid either by row and
 * column counts or by a start corner and step sizes. Parse adds switches for output files, index
 * filtering, naming extras and an external command. Exec moves the objects into a working store,
 * empties the input store, then walks the tiles row by row. Objects lying wholly inside a tile
 * move to it, while polylines and polygons crossing it are cut and the inside piece is added.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using MySql;
using MySql.Data;
using MySql.Data.MySqlClient;


namespace mp.wiz
{
    class mpw_slice:mpw_function
    {
        private const string COMCHAR="-X";  
        private const string COMSTRING="-slice_objects";
        private const string COMNAME="slice";
        
        /// <summary>
        /// Grid counts used when the grid is given as "rows,columns": xsize is the column count and
        /// ysize the row count.
        /// </summary>
        int    xsize;
        int    ysize;
        /// <summary>
        /// Start and step used when the grid is given by four numbers; a positive xstep selects
        /// this mode in Exec.
        /// </summary>
        double xstart;
        double ystart;
        double xstep;
        double ystep;
        /// <summary>
        /// Passed to the cutter; the -z message calls it a length in meters.
        /// </summary>
        double minlength;
        bool   use_mapedit_holes;
        string output_slices;    // if not null, prefix for filenames ending files with _y_x slice indexes

        string postfix="";       // stuff appended to the index output file from slicing coordinates
        string cmd;              // command to execute on file after the slice is written

        bool donotmodifystart;

        bool binary_out;  // binary output instead of mp
        bool append;      // append the slice file instead of overwrite
    
        string extraname; // name of extra that will be modified in sliced objects to contain _y_x string of present slice
        bool extraindex_by_coo=false; //flag if the extraname extra should contain _y_x (default index in separate slice orientation) or actual coordinates of left-bott corner of the slice
    
        /// <summary>
        /// Tile names of the form "row_column" to process; when set, all other tiles are skipped.
        /// </summary>
        string[] indexes;
        const string errstr="slice: requires a parameter with slicing parameters, eg. \"3,3\" or \"0,0,0.5,0.5\" , see the documentation";
    

        public mpw_slice(bool add):base(add)
        {            
        }
        
        public mpw_slice()
        {
        }
        
        public override bool IsItsCommand(string s)
        {
            if (s.Equals(COMCHAR))
                return true;
            if (s.Equals(COMSTRING))
                return true;
            return false;
        }
        
        public override bool IsLevelDependant() 
        {
            return false;
        }
        
        /// <summary>
        /// Two integers give "rows,columns", each at least 1. Four numbers give
        /// "ystart,xstart,ystep,xstep", with both steps positive. Example: "3,3" gives a 3 by 3
        /// grid over the map bounds, and "0,0,0.5,0.5" gives tiles 0.5 wide anchored at 0,0. Any
        /// other field count throws.
        /// </summary>
        public override mpw_function Create(string sw,string arg,out int parsed,byte decs)
        {
            base.Create(sw,arg,out parsed,decs);
            mpw_slice sli=new mpw_slice();
            if (arg==null)
                throw new Exception(errstr);
            string[] args=arg.Split(new char[] {','});
            int i=args.Length;
            long[] xy=new long[2];
            double[] xyxsys=new double[4];
            if (i==2)
            {
                if (!ParseHelper.test_long(args[0],out xy[0]) || !ParseHelper.test_long(args[1],out xy[1]) || xy[0]<1 || xy[1]<1)
                    throw new Exception(errstr);
                sli.xsize=(int)xy[1];
                sli.ysize=(int)xy[0];
            }
            else if (i==4)
            {
                if (!ParseHelper.test_double(args[0],out xyxsys[0]) || !ParseHelper.test_double(args[1],out xyxsys[1]) || !ParseHelper.test_double(args[2],out xyxsys[2]) || !ParseHelper.test_double(args[3],out xyxsys[3]) || xyxsys[2]<=0 || xyxsys[3]<=0)
                    throw new Exception(errstr);
                sli.ystart=xyxsys[0];
                sli.xstart=xyxsys[1];
                sli.ystep=xyxsys[2];
                sli.xstep=xyxsys[3];
            }
            else
                throw new Exception(errstr);
            parsed=PARSE_ARG_CONSUMED | PARSE_OK;
            return sli;
        }
 
        /// <summary>
        /// Returns 1 for flags, 3 for switches that take their argument, and 0 for unknown
        /// switches; a bad argument throws.
        /// </summary>
        public override int Parse(string sw,string arg)
        {
            int d=0;
            switch(sw)
            {
            case "-z":
            case "-dont_create_short_polylines":
                if (arg==null || !ParseHelper.test_double(arg,out minlength))
                    throw new Exception("slice: "+sw+": requires a float argument (in meters)");
                d=3;
                break;
            case "-T":
            case "-detect_holes_as_mapedit_do":
                use_mapedit_holes=true;
                d=1;
                break;
            case "-O":
            case "-output_slices_into_separate_files":
                if (arg==null || arg.Length==0)
                    throw new Exception("slice: "+sw+": requires a filename prefix");
                output_slices=arg;
                d=3;
                break;
            case "-p":
            case "-postfix_for_output_filenames":
                if (arg==null || arg.Length==0)
                    throw new Exception("slice: "+sw+": requires a filename postfix");
                postfix=arg;
                d=3;
                break;
            case "-x":
            case "-exec_outer_program":
                if (arg==null || arg.Length==0)
                    throw new Exception("slice: "+sw+": requires a command to be executed");
                d=3;
                cmd=arg;
                break;
            case "-D":
            case "-do_not_modify_start":
                donotmodifystart=true;
                d=1;
                break;
            case "-B":
            case "-binary_output":
                binary_out=true;
                d=1;
                break;
            case "-a":
            case "-append":
                append=true;
                d=1;
                break;
            case "-N":
            case "-name_objects_by_slice_index":
                if (arg==null || arg.Length==0)
                    throw new Exception("slice: "+sw+": requires an extra name");
                extraname=arg;
                d=3;
                break;
            case "-extra_slice_index_by_coo":
                extraindex_by_coo=true;
                d=1;
                break;
            case "-i":
            case "-index_list":
                {
                    if (arg==null || arg.Length==0)
                        throw new Exception("slice: "+sw+": requires an index list or a filename proposed by a @ sign");
                    string sl=null;
                    // A leading '@' reads the list from the named file instead. The content is
                    // split on commas as it is, so an entry must equal a tile name such as "0_2"
                    // exactly; nothing is trimmed.
                    if (arg[0]=='@')
                    {
                        StreamReader sr=new StreamReader(arg.Substring(1));
                        sl=sr.ReadToEnd();
                        sr.Close();
                    }
                    else
                        sl=arg;
                    string[] sls=sl.Split(new char[] {','});
                    if (sl.Length==0)
                        throw new Exception("slice: "+sw+": empty index list");
                    indexes=sls;
                    d=3;
                }
                break;
            }
            return d;
        }

        /// <summary>
        /// Objects not placed in any processed tile stay only in the working store and are freed at
        /// the end, so they leave the map.
        /// </summary>
        public override int Exec(mpw_store s,run_result rr)
        {
            Vertex start,unit;
            mpw_msgs.msg("slice: slicing objects... ");
            // Binary output always recreates the file, so append has no effect there.
            if (append && binary_out)
                append=false; // enforce
            
            // find overall map bounds
            Bounds b=new Bounds(true);
            // Bounds over every object decide where tiles start and where the walk stops.
            for (int i=0;i<s.num_pois;i++)
                b.Extend(s.pois[i].bounds);
            for (int i=0;i<s.num_polylines;i++)
                b.Extend(s.polylines[i].bounds);
            for (int i=0;i<s.num_polygons;i++)
                b.Extend(s.polygons[i].bounds);
        
            if (xstep>0)
            {
                double xdiff;
                double ydiff;
                // Shifts the start by whole steps so it lies at the map minimum or at most one
                // step below it, keeping the user's grid alignment. Example with step 1 and
                // minimum x 7.3: a start of 10 gives xdiff 2.7, raised to 3.7 and cut to 3, so the
                // start becomes 7. A start of 0 gives -7.3, cut to -7, so the start also becomes
                // 7.
                if (!donotmodifystart)
                {
                    xdiff=(xstart-b.min.x)/xstep;
                    if (xdiff>0) xdiff++;
                    xstart-=(int)xdiff*xstep;
                    ydiff=(ystart-b.min.y)/ystep;
                    if (ydiff>0) ydiff++;
                    ystart-=(int)ydiff*ystep;
                }            
                start.x=xstart;
                start.y=ystart;
                unit.x=xstep;
                unit.y=ystep;
            }
            else
            {
                // Count mode spreads the grid over the bounds: x from 0 to 9 with 3 columns gives
                // tiles 3 wide, starting at 0.
                start=b.min;
                unit.x=(b.max.x-b.min.x)/xsize;
                unit.y=(b.max.y-b.min.y)/ysize;
            }
        
            mpw_store ws=new mpw_store();
            mpw_store bw=new mpw_store(); // box writer when out is binary
        
            // The working store takes the object lists, and the input store gets fresh empty lists
            // that receive only tile content.
            ws.pois=s.pois;
            ws.polylines=s.polylines;
            ws.polygons=s.polygons;

            // empty the input map
            s.pois=new FastRemoveList<Point>();
            s.polylines=new FastRemoveList<Polynode>();
            s.polygons=new FastRemoveList<Polynode>();
            int column=0;
            StreamWriter w=null;
            // Initial capacity; the arrays are passed by reference, so the conversion may replace
            // them with larger ones.
            double[] arr_x=new double[8]; // tracks dynamic growth of the coordinates inside of one object
            double[] arr_y=new double[8];
            // Fixed-point format with mpw_function.decimals digits, used for text output.
            string num_format="F"+mpw_function.decimals.ToString();
            Vertex onestart=start;
            int row=0;
            int num_created=0;
            
            // walk all the tiles, determine if we faced out of bounds and move on
            while (b.max.y-onestart.y>1e-6)
            {
                // Tiles continue while their start is more than 1e-6 below the map maximum, so a
                // start that matches the maximum up to rounding ends the walk.
                while (b.max.x-onestart.x>1e-6)
                {
                    // is this slice indexed in user's list?
                    string strslicein=row+"_"+column;
                    // Built even when output_slices is null, but used only when a prefix is set.
                    string filename=output_slices+"_"+row+"_"+column+postfix;
                    if (indexes!=null && indexes.Length!=0)
                    {
                        // is this index NOT in the list?
                        int j;
                        // Linear search of the index list. A tile that is not found is skipped,
                        // but its column still advances, so names stay tied to grid position.
                        for (j=0;j<indexes.Length && !strslicein.Equals(indexes[j]);j++);
                        if (j==indexes.Length) // looped to the end and not found
                        {
                            onestart.x+=unit.x;
                            column++;
                            continue;
                        }
                    }
                    // the slizer cutter to be used
                    Polynode cutter = new Polynode();
                
                    // tile denifition
                    VertexList tile=new VertexList(4);
                    // Tile corners start at the lower-left and follow the edges around the
                    // rectangle.
                    tile.AddVertex(onestart.x,onestart.y);
                    tile.AddVertex(onestart.x+unit.x,onestart.y);
                    tile.AddVertex(onestart.x+unit.x,onestart.y+unit.y);
                    tile.AddVertex(onestart.x,onestart.y+unit.y);
                    cutter.AddContour(tile);
                    Bounds tb=tile.bounds;

                    // slice coordinates
                    string strslicenamed=tb.min.y.ToString()+"_"+tb.min.x.ToString(); // we might need it - y_x coordinates
                    
                    // convert cutpoly into locator array format
                    mpw_pip.gpc_polygon2array(cutter,ref arr_x,ref arr_y,false);
                
                    // prepare out file
                    bool filename_exists=false;
                    if (output_slices!=null)
                    {
                        // Checked before the writer creates the file, so an empty tile file is
                        // deleted only when this run created it.
                        filename_exists=File.Exists(filename);
                        if (!binary_out)
                        {
                            // A text writer opens for each tile, and the append switch decides
                            // whether an existing file is extended.
                            w=new StreamWriter(filename,append,Control.GetEncoding());
                            mpw_mpio.mpw_write_signature(w);
                            // The header copy gets a Bounds extra holding the tile's bounds, so
                            // each file carries its own extent; header takes precedence over
                            // header_filtered.
                            if (s.header!=null || s.header_filtered!=null)
                            {
                                MpwObject header;
                                if (s.header!=null)
                                    header=new MpwObject(s.header);
                                else
                                    header=new MpwObject(s.header_filtered);
                                string sp=cutter.bounds.ToString(mpw_function.decimals);
                                header.SetExtra("Bounds",sp);
                                mpw_mpio.mpw_write_object(header,w,false,num_format);
                                header=null;
                            }
                        }
                        else
                            bw=new mpw_store();
                    }
                
                    // scan objects in order wpt,pl,pg: check out of bounds, overlaps and clip if overlaps
                    int num_sliced=0;
                    sbyte i;
                    // Visits kinds by doubling from POI_INT up to POLYGON_INT, so points come
                    // first, then polylines, then polygons.
                    for (i=MpwObject.POI_INT;i<=MpwObject.POLYGON_INT;i*=2)
                    {
                        for (int j=0;j<ws.mpw_object_get_kind_number(i);j++)
                        {
                            MpwObject o=ws.mpw_object_get_object(i,j);
                            // Objects already placed in an earlier tile are null here.
                            if (o!=null)
                            {
                                // A wholly contained object is moved, not copied: once it is added
                                // (and written, if output is on), its working-store slot is
                                // cleared.
                                if (tb.Contains(o.bounds)) // copy only if the object belongs to the slice completely
                                {
                                    if (extraname!=null)
                                    {
                                        if (extraindex_by_coo)
                                            o.SetExtra(extraname,strslicenamed);
                                        else
                                            o.SetExtra(extraname,strslicein);
                                    }
                                    // add to output map
                                    s.mpw_store_add(o);
                                    // write object (point,polyline,polygon) to the proper type of output
                                    if (output_slices!=null)
                                    {
                                        if (!binary_out)
                                            mpw_mpio.mpw_write_object(o,w,false,num_format);
                                        else
                                            bw.mpw_store_add(o);
                                        num_sliced++;
                                    }
                                    // delete from this run loop
                                    ws.mpw_object_set_object(i,j,null);
                                }
                                else
                                    if (i!=MpwObject.POI_INT && !tb.Disjunct(o.bounds)) // if current object intersects with the cutter, cut it (don't process wpt since that can't be cut that way)
                                    {
                                        // Clips o to the tile, while the original stays in the
                                        // working store for other tiles it crosses. Points are
                                        // never cut, so a point goes only to a tile that contains
                                        // it. minlength and the hole option come from the
                                        // switches, and a null result adds nothing.
                                        MpwObject obj=mpw_cut_object.cut_object(cutter,o,false,arr_x,arr_y,false,false,minlength,mpw_function.decimals,use_mapedit_holes,false /* no cut info */ ,0,0,0,0,false,null);
                                        if (obj!=null)
                                        {
                                            // add to output map
                                            s.mpw_store_add(obj);
                                            if (extraname!=null)
                                            {
                                                if (extraindex_by_coo)
                                                    obj.SetExtra(extraname,strslicenamed);
                                                else
                                                    obj.SetExtra(extraname,strslicein);
                                            }
                                            // write object (point, poine polyline) to the proper type of output
                                            if (output_slices!=null)
                                            {
                                                if (!binary_out)
                                                    mpw_mpio.mpw_write_object(obj,w,false,num_format);
                                                else
                                                    bw.mpw_store_add(obj);
                                                num_sliced++;
                                            }
                                        }
                                    }
                            }
                        }
                    }
                    // Counts every processed tile, empty or not; tiles skipped by the index list
                    // are not counted.
                    num_created++;
                    // close out file, if object added before, keep, if none object added, delete
                    if (output_slices!=null)
                    {
                        if (binary_out)
                        {
                            System.IO.Stream istr=new System.IO.FileStream(filename,FileMode.Create);
                            mpw_binio.mpw_binwrite_store(bw,istr,true,false);
                            istr.Close();
                            bw.mpw_store_only_free();
                        }
                        else
                            w.Close();
                        // A tile that gave no objects leaves no new file, but a file that existed
                        // before is kept even when this run wrote nothing into it.
                        if (num_sliced==0 && !filename_exists)
                            File.Delete(filename); //don't store empty files, but keep ones that existed before even though they were empty
                        else
                            if (cmd!=null && num_sliced>0) // run the command on non-empty files only
                            {
                                // The file name is quoted and the command runs through cmd.exe /c;
                                // Exec waits for it to finish before moving to the next tile.
                                string exec=cmd+" \""+filename+"\"";
                                mpw_msgs.msg("  executing: "+exec+"\n");
                                Process.Start(new ProcessStartInfo("cmd.exe","/c "+exec)).WaitForExit();
                            }
                    }
                
                    onestart.x+=unit.x;
                    column++;
                }
                // After a row ends, x restarts at the grid start and y moves up one step.
                onestart.x=start.x;
                onestart.y+=unit.y;
                row++;
                column=0;
            }
            
            // Frees what is left in the working store: the originals of cut objects and objects
            // outside every processed tile.
            ws.mpw_store_free_operation_set(); // free the rest of the operation set
            
            mpw_msgs.msg("done, # of created slices: "+num_created.ToString()+(output_slices!=null?" (and they are written to files)":"")+"\n");
        
            // --- signals to wiz not to free things that was not initialized ---
            rr.routing_destroyed=rr.dontdropskey_destroyed=rr.externalinfo_destroyed=true;
        
            return 0;
        }
    }
        
}
