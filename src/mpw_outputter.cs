/*
 * Writes the store to a file in one of several formats chosen by switches. Create makes a new
 * instance that holds the target file name, Parse records each following option switch into
 * fields, and Exec later reads those fields to pick one writer from a fixed else-if chain: OSM,
 * Magellan, TopoJSON, jVectorMap, KML, routing XML, then GPX, shapefile, text .mp, binary, or a
 * plain list of extra values. Except for shapefiles, Exec opens the output stream itself and
 * closes it after the writer returns. For most writers the operation and repository flags decide
 * which object sets go out.
 */
using System;
using System.IO;
using System.Text;

namespace mp.wiz
{
    /// <summary>
    /// Pipeline function that answers to -0 or -output_partial_result. Its argument is the output
    /// file name, and the format switches given after it are handed to Parse one by one.
    /// </summary>
    class mpw_outputter : mpw_function
    {
        const String COMCHAR = "-0";
        const String COMSTRING = "-output_partial_result";
        const String COMNAME = "outputter";

        String file;		    // data.mp or whatever
        /// <summary>
        /// Together with repository, this selects the object sets that are written: operation
        /// covers the POI, polyline and polygon sets, and repository covers the store's others set.
        /// By default only operation is on. -R turns operation off, and a later -O turns it back
        /// on, so -R -O writes both sets.
        /// </summary>
        bool operation = true;
        bool repository = false;
        String extra;		    // Label, whatever
        /// <summary>
        /// Selects mpw_binio output instead of text .mp. It is read only when no other format flag
        /// and no -p extra is set.
        /// </summary>
        bool binary = false;
        /// <summary>
        /// When set, the output file is opened with FileMode.Append. Otherwise FileMode.Create
        /// truncates any existing file.
        /// </summary>
        bool append = false;
        bool magellan = false;
        bool routing = false;
        /// <summary>
        /// Comma-split extra names from -A, -D and -bit_extras, handed unchanged to RoutingWriter
        /// for each polyline. They stay null unless their switch is given.
        /// </summary>
        String[] routeextras;
        String[] speed_routeextras;
        String[] bits_routeextras;
        /// <summary>
        /// coos, edgeid and write_type_too are read only by the routing XML branch of Exec, which
        /// passes them straight to RoutingWriter.
        /// </summary>
        bool coos = false;
        String edgeid;
        /// <summary>
        /// Text written right after the routing table header. -xml_addition fills it from the
        /// argument or, when the argument starts with @, from the named file.
        /// </summary>
        String xml_addition = null;
        String write_type_too = null;
        bool gpx = false;
        bool shp = false;			
        bool binary_osm = false;
        bool tjs = false;
        bool jvectormap = false;
        /// <summary>
        /// Defaults for the jVectorMap writer. Switches can replace the key, name and projection,
        /// and the width must parse as a positive integer.
        /// </summary>
        String jvm_key = "Label";
        String jvm_name = "Label";
        String jvm_proj = "merc";
        int jvm_width = 800;
        bool jvm_insets = false;

        bool gpx_writepolygons = false;
        bool shp_writeemptyatt = false;
        bool shp_emptyatt_nozerolength = false;
        String[] shp_mand_att = null;
        /// <summary>
        /// -1 means no empty-output kind was requested. -shp_writeempty replaces it with the POI,
        /// POLYLINE or POLYGON kind code.
        /// </summary>
        int shp_writeempty = -1;
        bool shp_createprj = true;
        bool shp_upperfieldnames = true;
        /// <summary>
        /// Regex of extra names from -shp_textfields, passed to ShapeWriter. It is null when the
        /// switch is not given.
        /// </summary>
        String shp_ens = null;
        String oseparator = ",";  // object separator for -p param
        String pseparator = ";";  // param separator for -p param

        String osm_typename = "Type";
        String osm_typemapfile = null;
        bool osm_writerole = false;
        bool osm_ignorecase = true;
        /// <summary>
        /// Bit set of multipolygon tagging flags handed to OSMWriter. It starts with only the
        /// relation flag, and -osm_multipolygon_tagging and -osm_write_params_to_every_ways change
        /// it.
        /// </summary>
        ushort osm_multipolygon_tagging = OSMWriter.MultipolgonTagRelation;
        /// <summary>
        /// Holds 5 or 6. -osm_version only ever writes 6 into it.
        /// </summary>
        int osm_version = 5;
        String osm_tagmap_file = null;
        String osm_tagmap_exludetags = null;
        String osm_tagmap_zoom_appear_tags = null;
        String osm_tagmap_zoom_appear_value = null;
        bool osm_positiveids = false;
        String osm_allowedkeys = null;

        bool kml = false;
        /// <summary>
        /// Extra names the KML writer reads for placemark name, description and style URL. The
        /// remaining kml fields stay null unless their switch is given.
        /// </summary>
        String kml_name = "name";
        String kml_description = "description";
        String kml_styleurl = "styleUrl";
        String kml_altitude = null;
        String kml_folder = null;
        String kml_folder_extra = null;
        bool kml_dont_write_header = false;
        String kml_include_style = null;
        String kml_minlodextra = null;
        String kml_maxlodextra = null;

        /// <summary>
        /// The bool is passed straight to the base constructor. Create uses the parameterless
        /// constructor for the instances it returns.
        /// </summary>
        public mpw_outputter(bool add)
            : base(add)
        {
        }

        public mpw_outputter()
            : base()
        {
        }

        /// <summary>
        /// Matches the short and the long command switch exactly, so the comparison is
        /// case-sensitive.
        /// </summary>
        override public bool IsItsCommand(String s)
        {
            if (s.Equals(COMCHAR))
                return true;

            if (s.Equals(COMSTRING))
                return true;

            return false;
        }

        override public bool IsLevelDependant()
        {
            return false;
        }

        /// <summary>
        /// Called on a prototype instance. It lets the base class see the switch, then returns a
        /// fresh instance whose file field holds the argument, so every option field starts at its
        /// default. A missing argument throws, and the returned flags report that the argument was
        /// consumed.
        /// </summary>
        override public mpw_function Create(String sw, String arg, out int parsed, byte decs)
        {
            base.Create(sw, arg, out parsed, decs);

            if (arg == null)
                throw (new Exception("outputterrequires a filename parameter"));

            mpw_outputter r = new mpw_outputter();

            r.file = arg;
            parsed = PARSE_ARG_CONSUMED | PARSE_OK;
            return r;
        }

        /// <summary>
        /// Handles one option switch that follows the command and stores its value in a field for
        /// Exec. It returns PARSE_NOPE for an unknown switch, PARSE_OK for a plain flag, and
        /// PARSE_ARG_CONSUMED | PARSE_OK when the argument was used. Switches that need an argument
        /// throw when it is null. A repeated switch overwrites the earlier value, except for the
        /// multipolygon mask, which is combined.
        /// </summary>
        override public int Parse(String sw, String arg)
        {
            int ret = PARSE_NOPE;

            switch (sw)
            {
                case "-R":
                case "-write_store_set":
                    // After -R only the store set is written, unless a later -O switches the
                    // operation set back on.
                    if (operation == true)
                        operation = false;
                    repository = true;
                    ret = PARSE_OK;
                    break;

                case "-O":
                case "-write_operation_set_as_well":
                    operation = true;
                    ret = PARSE_OK;
                    break;

                case "-p":
                case "-write_out_parameter_instead_of_object":
                    if (arg == null)
                        throw (new Exception("outputter: -p requires an extra name"));

                    extra = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-a":
                case "-append":
                    append = true;
                    ret = PARSE_OK;
                    break;

                case "-x":
                case "-routing_xml_format":
                    routing = true;
                    ret = PARSE_OK;
                    break;

                case "-A":
                case "-attribute_extras":
                    if (arg == null)
                        throw (new Exception("outputter: -A requires an extra name"));

                    // Splits on commas without trimming, so 'a, b' yields 'a' and ' b'.
                    routeextras = arg.Split(new char[] { ',' });
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-D":
                case "-speed_extras":
                    if (arg == null)
                        throw (new Exception("outputter: -D requires an extra name"));

                    speed_routeextras = arg.Split(new char[] { ',' });
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-bit_extras":
                    if (arg == null)
                        throw (new Exception("outputter: -bit_extras requires an extra name"));

                    bits_routeextras = arg.Split(new char[] { ',' });
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-C":
                case "-add_coordinates_too":
                    coos = true;
                    ret = PARSE_OK;
                    break;

                case "-!":
                case "-magellan_format":
                    magellan = true;
                    ret = PARSE_OK;
                    break;

                case "-i":
                case "-set_edge_id":
                    if (arg == null)
                        throw (new Exception("outputter: -i requires an extra name"));

                    edgeid = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-xml_addition":
                    if (arg == null)
                        throw (new Exception("outputter: -xml_addition requires a string parameter"));
                    // A leading @ names a file whose whole text is used; for example, '@add.xml'
                    // reads add.xml. Any other value is written verbatim.
                    if (arg.StartsWith("@"))
                        xml_addition = File.ReadAllText(arg.Substring(1));
                    else
                        xml_addition = arg;

                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-write_type_too":
                    if (arg == null)
                        throw (new Exception("outputter: -write_type_too requires an extra name parameter"));
                    write_type_too = arg;

                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-B":
                case "-binary":
                    binary = true;
                    ret = PARSE_OK;
                    break;

                case "-shp":
                    shp = true;
                    ret = PARSE_OK;
                    break;

                case "-gpx":
                    gpx = true;
                    ret = PARSE_OK;
                    break;

                case "-topojson":
                    tjs = true;
                    ret = PARSE_OK;
                    break;

                case "-jvectormap":
                    jvectormap = true;
                    ret = PARSE_OK;
                    break;

                case "-jvm_key":
                    // IsNullOrWhiteSpace also rejects empty and blank names, unlike the plain null
                    // checks used by most other switches.
                    if (String.IsNullOrWhiteSpace(arg))
                        throw (new Exception("outputter: -jvm_key requires an extra name"));
                    jvm_key = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-jvm_name":
                    if (String.IsNullOrWhiteSpace(arg))
                        throw (new Exception("outputter: -jvm_name requires an extra name"));
                    jvm_name = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-jvm_proj":
                    if (String.IsNullOrWhiteSpace(arg))
                        throw (new Exception("outputter: -jvm_proj requires a projection name"));
                    jvm_proj = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-jvm_width":
                    if (String.IsNullOrWhiteSpace(arg))
                        throw (new Exception("outputter: -jvm_width requires a parameter"));
                    // TryParse writes jvm_width even when it fails, but the exception then stops
                    // parsing. Values such as '0' or '-5' also throw, because the width must be
                    // above zero.
                    if (!Int32.TryParse(arg, out jvm_width) || jvm_width <= 0)
                        throw (new Exception("outputter: -jvm_width requires a positive integer"));
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-jvm_insets":
                    jvm_insets = true;
                    ret = PARSE_OK;
                    break;

                case "-param_separator": // mp writer -p param separator parameter
                    if (arg == null)
                        throw (new Exception("outputter: -param_separator requires an extra name"));

                    // Turns the typed two-character sequences backslash-n, backslash-r and
                    // backslash-t into a real newline, carriage return and tab. For example, 'a'
                    // backslash-t 'b' becomes a, tab, b.
                    pseparator = arg.Replace("\\n", "\n").
						 Replace("\\r", "\r").
						 Replace("\\t", "\t");
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-object_separator": // mp writer -p data object separator parameter
                    if (arg == null)
                        throw (new Exception("outputter: -object_separator requires an extra name"));

                    // Uses the same escape handling as -param_separator. This string goes between
                    // objects rather than between the values of one object.
                    oseparator = arg.Replace("\\n", "\n").
						 Replace("\\r", "\r").
						 Replace("\\t", "\t");
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm":
                    binary_osm = true;
                    ret = PARSE_OK;
                    break;

                case "-osm_typename":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_typename requires an extra name"));
                    osm_typename = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_typemapfile":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_typemapfile requires a filename"));
                    osm_typemapfile = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_writerole":
                    // Only the exact lowercase words yes and no are accepted.
                    if (arg == null || (!arg.Equals("yes") && !arg.Equals("no")))
                        throw (new Exception("outputter: -osm_writerole requires 'yes' or 'no'"));
                    osm_writerole = arg.Equals("yes");
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_write_params_to_every_ways":
                    if (arg == null || (!arg.Equals("yes") && !arg.Equals("no")))
                        throw (new Exception("outputter: -osm_write_params_to_every_ways requires 'yes' or 'no'"));
                    // yes adds the inner and outer flags to whatever is already set. no leaves the
                    // mask unchanged rather than clearing those flags.
                    if (arg.Equals("yes"))
                        osm_multipolygon_tagging |= (ushort)(OSMWriter.MultipolgonTagInner | OSMWriter.MultipolgonTagOuter);
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_multipolygon_tagging":
                    // The argument is read as two-character pairs of a kind letter and a sign, so
                    // its length must be even and non-zero.
                    if (arg == null || arg.Length == 0 || (arg.Length % 2) != 0)
                        throw (new Exception("outputter: -osm_multipolygon_tagging requires a parameter, eg. 'R+O+I-' ( default is R+O-I- )"));

                    // Pairs are applied left to right on top of the current mask, which starts
                    // with only the relation flag. With 'R+O+I-', R+ sets the relation flag, O+
                    // sets the outer flag and I- clears the inner flag. A later pair for the same
                    // letter overrides an earlier one.
                    for (int ci = 0; ci < (arg.Length / 2); ci++)
                    {
                        String tp = arg.Substring(ci * 2, 2);
                        ushort tv;
                        switch (tp[0])
                        {
                            case 'I': tv = OSMWriter.MultipolgonTagInner;
                                break;
                            case 'O': tv = OSMWriter.MultipolgonTagOuter;
                                break;
                            case 'R': tv = OSMWriter.MultipolgonTagRelation;
                                break;
                            default:
                                throw (new Exception("outputter: -osm_multipolygon_tagging requires a parameter, eg. 'R+O+I-' ( default is R+O-I- )"));
                        }
                        // + ORs the flag in and - clears it through the complement mask. Any other
                        // sign character throws.
                        if (tp[1] == '+')
                            osm_multipolygon_tagging |= tv;
                        else
                            if (tp[1] == '-')
                            osm_multipolygon_tagging &= (ushort)~tv;
                        else
                            throw (new Exception("outputter: -osm_multipolygon_tagging requires a parameter, eg. 'R+O+I-' ( default is R+O-I- )"));
                    }
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_ignorecase":
                    if (arg == null || (!arg.Equals("yes") && !arg.Equals("no")))
                        throw (new Exception("outputter: -osm_ignorecase requires 'yes' or 'no'"));
                    osm_ignorecase = arg.Equals("yes");
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_version":
                    // Only 0.5 and 0.6 pass. 0.6 sets the field to 6, and 0.5 leaves it as it is.
                    if (arg == null || (!arg.Equals("0.5") && !arg.Equals("0.6")))
                        throw (new Exception("outputter: -osm_version requires '0.5' or '0.6'"));
                    if (arg.Equals("0.6"))
                        osm_version = 6;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_allowedkeys":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_allowedkeys requires a regex argument"));
                    osm_allowedkeys = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_tagmap_file":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_tagmap_file requires a file name"));
                    osm_tagmap_file = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_tagmap_excludetags":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_tagmap_exludetags requires tag name(s) regex"));
                    osm_tagmap_exludetags = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_tagmap_zoom-appear_tags":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_tagmap_zoom-appear_tags requires tag name(s) regex"));
                    osm_tagmap_zoom_appear_tags = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_tagmap_zoom-appear_value":
                    if (arg == null)
                        throw (new Exception("outputter: -osm_tagmap_zoom-appear_value requires a tag name"));
                    osm_tagmap_zoom_appear_value = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-osm_positiveids":
                    osm_positiveids = true;
                    ret = PARSE_OK;
                    break;

                case "-shp_writeempty":
                    // seint stays 0 unless the argument is exactly POI, POLYLINE or POLYGON, and 0
                    // is treated as no match.
                    int seint = 0;
                    if (arg != null && arg.Equals("POI")) seint = MpwObject.POI_INT;
                    else if (arg != null && arg.Equals("POLYLINE")) seint = MpwObject.POLYLINE_INT;
                    else if (arg != null && arg.Equals("POLYGON")) seint = MpwObject.POLYGON_INT;
                    if (seint == 0)
                        throw (new Exception("outputter: -shp_writeempty requires one of the kind names (POI,POLYLINE or POLYGON)"));
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    shp_writeempty = seint;
                    break;

                case "-shp_writeempty_att":
                    shp_writeemptyatt = true;
                    ret = PARSE_OK;
                    break;

                case "-shp_emptyatt_nozerolength":
                    shp_emptyatt_nozerolength = true;
                    ret = PARSE_OK;
                    break;

                case "-shp_textfields":
                    // Rejects an empty string as well as null.
                    if (arg == null || arg.Length == 0)
                        throw (new Exception("outputter: -shp_textfields requires attribute (extra) name(s) regex"));
                    shp_ens = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-shp_createprj":
                    if (arg == null || (!arg.Equals("yes") && !arg.Equals("no")))
                        throw (new Exception("outputter: -shp_createprj requires 'yes' or 'no'"));
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    shp_createprj = arg.Equals("yes");
                    break;

                case "-shp_mandatory_atts":
                    if (arg == null)
                        throw (new Exception("outputter: -shp_mandatory_atts requires extra name(s separated by comma)"));
                    // Split on commas like the routing extras and passed to ShapeWriter as the
                    // mandatory attribute list.
                    shp_mand_att = arg.Split(new char[] { ',' });
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-shp_upper_fieldnames":
                    if (arg == null || (!arg.Equals("yes") && !arg.Equals("no")))
                        throw (new Exception("outputter: -shp_upper_fieldnames requires 'yes' or 'no'"));
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    shp_upperfieldnames = arg.Equals("yes");
                    break;

                case "-gpx_polygons":
                    gpx_writepolygons = true;
                    ret = PARSE_OK;
                    break;

                case "-kml":
                    kml = true;
                    ret = PARSE_OK;
                    break;

                case "-kml_name":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_name requires extra name"));
                    kml_name = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_description":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_name requires extra name"));
                    kml_description = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_styleurl":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_styleurl requires extra name"));
                    kml_styleurl = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_altitude":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_altitude requires extra name"));
                    kml_altitude = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_folder":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_folder requires the root folder name"));
                    kml_folder = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_folder_extra":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_folder_extra requires an extra name"));
                    kml_folder_extra = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_dont_write_header":
                    kml_dont_write_header = true;
                    ret = PARSE_OK;
                    break;

                case "-kml_include_style":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_include_style requires a filename"));
                    kml_include_style = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_minlodpixels":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_minlodpixels requires an extra name"));
                    kml_minlodextra = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;

                case "-kml_maxlodpixels":
                    if (arg == null)
                        throw (new Exception("outputter: -kml_maxlodpixels requires an extraname"));
                    kml_maxlodextra = arg;
                    ret = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Writes the store once and returns the object count reported by the chosen writer. count
        /// is filled only by the GPX, shapefile, .mp, binary and extra-value branches; OSM,
        /// Magellan, TopoJSON, jVectorMap, KML and routing output report 0. The checks run in a
        /// fixed order, OSM first and the -p extra path and object writers last, so -osm combined
        /// with -kml writes OSM.
        /// </summary>
        override public int Exec(mpw_store s, run_result rr)
        {
            int count = 0;
            // Local copies of the flags. The <mapbounds> case clears op and rp later without
            // touching the fields.
            bool op = this.operation;
            bool rp = this.repository;
            String ex = this.extra;
            bool bn = this.binary;
            bool wrote_any = false;
            int i;
            String[] pex = null;
            String[] pexvs = null;

            mpw_msgs.msg("outputter: outputting to file \"" + this.file + "\" ... ");

            // A comma in the -p value switches to multi-extra mode: pex lists the names, and each
            // object's values are joined with pseparator. Without a comma pex stays null, and ex
            // is looked up as one name.
            if (ex != null && ex.Contains(","))
                pex = ex.Split(new char[] { ',' });

            System.IO.Stream sout = null;

            // The shapefile writer receives the file name and creates its own files, so no stream
            // is opened for it. In every other case the writers get this FileStream.
            if (!this.shp)
                sout = new FileStream(this.file, this.append ? FileMode.Append : FileMode.Create);
            if (this.binary_osm)
            {
                // OSM output receives op and rp like the .mp writers, plus every osm_ option
                // collected by Parse.
                OSMWriter myWriter = new OSMWriter(sout, osm_typename, osm_typemapfile, osm_writerole, osm_multipolygon_tagging, osm_ignorecase, osm_version, osm_allowedkeys, osm_tagmap_file, osm_tagmap_exludetags, osm_tagmap_zoom_appear_tags, osm_tagmap_zoom_appear_value, osm_positiveids);
                myWriter.WriteStore(s, op, rp);
            }
            else
            {
                // The Magellan writer gets only the store and the stream, so op, rp and decimals
                // do not affect it.
                if (magellan)
                    MagellanWriter.mpw_write_magellan(s, sout);
                else
                    if (tjs)
                {
                    // TopoJSON uses the function's decimals and the fixed object name
                    // TopoJsonObjects.
                    TopoJsonWriter.WriteStore(sout, s, decimals, false, null, "TopoJsonObjects");
                }
                else if (jvectormap)
                {
                    JVectorMapWriter.WriteStore(sout, s, jvm_key, jvm_name, jvm_width, jvm_proj, jvm_insets);
                }
                else
                    if (kml)
                    KmlWriter.write(sout, s, kml_name, kml_description, kml_styleurl, kml_altitude, kml_folder, kml_folder_extra, !kml_dont_write_header, kml_include_style,
                                kml_minlodextra, kml_maxlodextra);
                else
                    if (routing)
                {
                    // Routing XML is always written as UTF-8, unlike the extra-value path, which
                    // uses Control.GetEncoding.
                    StreamWriter sw = new StreamWriter(sout, System.Text.Encoding.GetEncoding("utf-8"));

                    RoutingWriter.mpw_write_routetable_header(sw);

                    // write the xml addition if any
                    if (xml_addition != null)
                        sw.WriteLine(xml_addition);

                    // Polylines from the operation set come first, then polyline-kind objects from
                    // the others set whatever op and rp say, then s.restricts and the footer. The
                    // header must precede all of them.
                    for (i = 0; i < s.num_polylines; i++)
                        RoutingWriter.mpw_write_routetable(s.polylines[i], sw, decimals, routeextras, speed_routeextras, bits_routeextras, coos, edgeid, write_type_too);

                    for (i = 0; i < s.num_others; i++)
                        if (s.others[i].kind == MpwObject.POLYLINE_INT)
                            RoutingWriter.mpw_write_routetable(s.others[i], sw, decimals, routeextras, speed_routeextras, bits_routeextras, coos, edgeid, write_type_too);

                    RoutingWriter.mpw_write_routetable_restricts(sw, s.restricts);

                    RoutingWriter.mpw_write_routetable_footer(sw);

                    sw.Close();
                }
                else
                    if (ex == null)
                {
                    // The GPX and shapefile writers are not given op or rp.
                    if (this.gpx)
                    {
                        count = GpxWriter.WriteStore(sout, s, gpx_writepolygons);
                    }
                    else
                        if (this.shp)
                    {
                        // Receives the file name rather than a stream and returns its own object
                        // count.
                        count = ShapeWriter.WriteStore(file, s, shp_writeempty, shp_createprj, shp_writeemptyatt,
                            shp_mand_att, shp_upperfieldnames, shp_emptyatt_nozerolength, shp_ens);
                    }
                    else
                        if (bn == false)
                        count = mpw_mpio.mpw_write_store(s, sout, op, rp, decimals, Control.force_header, Control.suppress_header, null);
                    else
                        count = mpw_binio.mpw_binwrite_store(s, sout, op, rp);
                }
                else
                {
                    // we are simply writing out attribute extra values

                    StreamWriter sw = new StreamWriter(sout, Control.GetEncoding());

                    count = 0;

                    // The value <mapbounds> writes the merged bounds of the map instead of extra
                    // values. Bounds from the operation set (when op) and from the others set
                    // (when rp) are merged with Extend.
                    if (ex.StartsWith("<") && ex.EndsWith(">") && ex == "<mapbounds>")
                    {
                        Bounds b = new Bounds(true);
                        if (op)
                        {
                            sbyte[] cc1 = { MpwObject.POI_INT, MpwObject.POLYLINE_INT, MpwObject.POLYGON_INT };
                            foreach (sbyte kd in cc1)
                            {
                                for (i = 0; i < s.mpw_object_get_kind_number(kd); i++)
                                {
                                    MpwObject o = s.mpw_object_get_object(kd, i);
                                    b.Extend(o.bounds);
                                }
                            }
                        }
                        if (rp)
                        {
                            for (i = 0; i < s.num_others; i++)
                            {
                                MpwObject o = s.others[i];
                                b.Extend(o.bounds);
                            }
                        }
                        // Clearing op and rp stops the per-object loops below from appending
                        // extras after the bounds, so count stays 0 in this case.
                        op = rp = false;
                        // Written as minimum y, minimum x, maximum y, maximum x using ToString
                        // with the current culture. This matches the minlat,minlon,maxlat,maxlon
                        // order that the rectangle filter parses.
                        sw.Write(b.min.y.ToString() + "," +
                                        b.min.x.ToString() + "," +
                                        b.max.y.ToString() + "," +
                                        b.max.x.ToString());
                    }

                    if (op)
                    {
                        sbyte[] cc = { MpwObject.POI_INT, MpwObject.POLYLINE_INT, MpwObject.POLYGON_INT };
                        foreach (sbyte kd in cc)
                        {
                            for (i = 0; i < s.mpw_object_get_kind_number(kd); i++)
                            {
                                String exta;
                                MpwObject o = s.mpw_object_get_object(kd, i);

                                exta = null;

                                // With several names, an object is written only if at least one of
                                // them is present, and missing names become empty strings so field
                                // positions stay aligned. With ex 'Label,Type' and default
                                // separators, an object having only Label A and one having B and X
                                // give 'A;,B;X'.
                                if (pex != null)
                                {
                                    pexvs = new String[pex.Length];

                                    int ci = 0;
                                    bool ok = false;
                                    foreach (String tpex in pex)
                                    {
                                        pexvs[ci] = o.GetExtra(tpex);
                                        if (pexvs[ci++] != null)
                                            ok = true;
                                    }

                                    if (ok)
                                    {
                                        StringBuilder sb = new StringBuilder();

                                        for (int ci2 = 0; ci2 < pexvs.Length; ci2++)
                                        {
                                            if (ci2 > 0)
                                                sb.Append(pseparator);

                                            sb.Append(pexvs[ci2] == null ? "" : pexvs[ci2]);
                                        }

                                        exta = sb.ToString();
                                    }
                                }
                                else
                                    exta = o.GetExtra(ex);

                                // The object separator goes before every written value except the
                                // first. The wrote_any flag is shared by both sets, so the store-set
                                // values continue the same list without a leading separator.
                                if (exta != null)
                                {
                                    count++;
                                    sw.Write((wrote_any ? oseparator : "") + exta);
                                    wrote_any = true;
                                }
                            }
                        }
                    }

                    // Mirrors the operation-set loop for the others set, with one candidate entry
                    // per object in s.others.
                    if (rp)
                    {
                        for (i = 0; i < s.num_others; i++)
                        {
                            String exta;
                            MpwObject o = s.others[i];

                            exta = null;

                            if (pex != null)
                            {
                                pexvs = new String[pex.Length];

                                int ci = 0;
                                bool ok = false;
                                foreach (String tpex in pex)
                                {
                                    pexvs[ci] = o.GetExtra(tpex);
                                    if (pexvs[ci++] != null)
                                        ok = true;
                                }

                                if (ok)
                                {
                                    StringBuilder sb = new StringBuilder();

                                    for (int ci2 = 0; ci2 < pexvs.Length; ci2++)
                                    {
                                        if (ci2 > 0)
                                            sb.Append(pseparator);

                                        sb.Append(pexvs[ci2] == null ? "" : pexvs[ci2]);
                                    }

                                    exta = sb.ToString();
                                }
                            }
                            else
                                exta = o.GetExtra(ex);

                            if (exta != null)
                            {
                                count++;
                                sw.Write((wrote_any ? oseparator : "") + exta);
                                wrote_any = true;
                            }
                        }
                    }

                    sw.Close();
                }
            }
            // sout is null only in the shapefile case. For the other writers a StreamWriter may
            // already have closed it, and FileStream allows Close to be called again.
            if (sout != null)
                sout.Close();

            mpw_msgs.msg("done, " + count + " objects has been written out\n");

            return count;
        }
    }
}
