/*
 * Parses an OSM XML stream into in-memory nodes, ways and relations, then turns them into point,
 * polyline and polygon objects added to the given mpw_store. Read drives the whole run. The
 * recursive processElement fills the nodes, ways and relation collections, handing child tags,
 * node refs and members to their parent through the shared current_* buffers. Multipolygon
 * relations are then pruned of members that are not known ways, the tab-separated type file is
 * loaded into typerecord entries, and CreateObjects emits objects in a fixed order of passes. The
 * used_as_* sets record which ways earlier passes consumed, so later passes skip them.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace mp.wiz {
    internal class OsmReader {

         private Stream input;
         /// <summary>
         /// Receives every object created in CreateObjects through mpw_store_add.
         /// </summary>
         private mpw_store store;
         /// <summary>
         /// When null, ReadTypeFile loads nothing and no record ever matches. Tagged nodes still
         /// become points without the extraname value, and every way not used by a multipolygon
         /// falls through to the last pass.
         /// </summary>
         private string tfile;
         /// <summary>
         /// Extra key under which a matching type record's extravalue is set on the created object.
         /// </summary>
         private string extraname;
         /// <summary>
         /// When false, the point, polyline and tag-polygon passes stop at the first matching type
         /// record. When true, each matching record yields its own object for the same element.
         /// </summary>
         private bool moreobjects;
	 /// <summary>
	 /// When set, each object gets an "id" extra built from its element kind and id, such as
	 /// "n:42", "w:7" or "r:3".
	 /// </summary>
	 private bool createid;

         /// <summary>
         /// Rules built by parse_relationtagdata. An empty list makes filterRelations fall back to
         /// a single rule that copies all relation tags.
         /// </summary>
         private List<relationtag> relationtags;
	 /// <summary>
	 /// Passed through to MergeTags: when set, a value is not appended again if it already appears
	 /// as a whole delimited item.
	 /// </summary>
	 private bool relationtagvalueonce;

        /// <summary>
        /// Chooses which member way tags a multipolygon receives on top of its relation tags.
        /// JoinAll adds every member's tags. NoJoin adds none. JoinIfRelationHasNoTags adds all
        /// members' tags only for an untagged relation. KeepFirstWayTags takes the tags of the
        /// first tagged member, outer members first, only for an untagged relation.
        /// </summary>
        public enum TagJoinMode {
            JoinAll,
            NoJoin,
            JoinIfRelationHasNoTags,
            KeepFirstWayTags
        }

        /// <summary>
        /// Rule for copying tags from a non-multipolygon relation to its member ways. keysvalues
        /// decides whether the relation qualifies, and tag_regex picks which relation keys are
        /// copied. A non-null tagname renames every copied key to that name. appendvalue with
        /// delimiter concatenates onto an existing value instead of keeping the existing one.
        /// </summary>
        public struct relationtag {
		public List<rel_tagvalue_filter> keysvalues;
		public string tag_regex;
		public bool appendvalue;
		public string tagname;
		public string delimiter;
	}

        /// <summary>
        /// One condition of a rule: some relation tag must have a key matching the key regex and a
        /// value matching the value regex. negate turns it into "no tag matches".
        /// </summary>
        public struct rel_tagvalue_filter {
		public string key;
		public string value;
		public bool negate;

		public rel_tagvalue_filter(string k, string v, bool b) {
			this.key = k;
			this.value = v;
			this.negate = b;
		}
	}

	/// <summary>
	/// Parses a rule of the form [tagname] then '=' or '+', then for '+' a delimiter section, then
	/// a separator-led list of key, value, ... and a final tag regex. It returns false on malformed
	/// input, but fields already written to rt stay written. An empty tagname leaves rt.tagname as
	/// the caller set it. Example: "=/type/route/name" keeps tagname, sets appendvalue false and
	/// delimiter "", one filter type=route and tag_regex "name".
	/// </summary>
	public static bool parse_relationtagdata(string arg, ref relationtag rt) {
		if(arg == null || arg.Length < 5)
			return false;

		// get tagname
		int i = 0;
		while(i < arg.Length) {
			if(arg[i] == '+' || arg[i] == '=')
			break;
			i++;
		}
		// No '+' or '=' anywhere means there is no mode character, so the string is rejected.
		if(i == arg.Length)
			return false;

		if(i > 0)
			rt.tagname = arg.Substring(0, i);

		rt.appendvalue = (arg[i] == '+');
		if(arg.Length == (i+1))
			return false;

		arg = arg.Substring(i+1);

		char c;
		string[] spl;

		// In append mode the first character opens the delimiter and its next occurrence closes
		// it. Example: "name+|;|type|route|name" gives tagname "name" and delimiter ";".
		if(rt.appendvalue) {
			if(arg.Length < 7)
				return false;

			c = arg[0];
			arg = arg.Substring(1);
			int j = arg.IndexOf(c);
			if(j == -1)
				return false;
			rt.delimiter = arg.Substring(0, j);
			// The closing character is kept at the front of arg, so it becomes the separator for
			// the filter list below; the list must therefore use that same character. In the
			// example, "|type|route|name" is what remains.
			arg = arg.Substring(j);
		} else
			rt.delimiter = "";

		if(arg.Length < 6)
			return false;

		// The first character is the separator and is split away. "type|route|name" splits into
		// key "type", value "route" and tag regex "name".
		c = arg[0];
		arg = arg.Substring(1);
		spl = arg.Split(c);
		// Key/value pairs followed by exactly one regex give an odd count of at least 3. Four
		// parts such as "a/b/c/d" are rejected, since the last pair would lack its regex.
		if(spl.Length < 3 || (spl.Length%2) != 1)
			return false;

		rt.keysvalues = new List<rel_tagvalue_filter>();
		for(i = 0; i < (spl.Length-1); i += 2) {
			// Empty keys or values are rejected, for example "/type//name".
			if(spl[i].Length == 0 || spl[i+1].Length == 0)
				return false;
			string k = spl[i];
			bool neg = false;
			// A key starting with "?!" becomes a negated filter. The prefix is stripped, and the
			// rest is still used as a regular expression.
			if(k.StartsWith("?!")) {
				k = k.Substring(2);
				neg = true;
			}
			rt.keysvalues.Add(new rel_tagvalue_filter(k, spl[i+1], neg));
		}

		if(spl[spl.Length-1].Length == 0)
			return false;

		// The final field is a regex over relation tag keys that MergeTags uses to select which
		// tags to copy.
		rt.tag_regex = spl[spl.Length-1];

		return true;
	}

        /// <summary>
        /// tags stays null for a node with no &lt;tag&gt; children; the point pass tests this to
        /// skip untagged nodes.
        /// </summary>
        private struct node {
            public double lat;
            public double lon;
            public Dictionary<string, string> tags;
        }

        /// <summary>
        /// refs holds node ids in document order. A way counts as closed when its first ref equals
        /// its last.
        /// </summary>
        private struct way {
            public List<long> refs;
            public Dictionary<string, string> tags;
        }

        /// <summary>
        /// role_outer is false only for role "inner"; a missing or any other role counts as outer.
        /// </summary>
        private struct member {
            public long iref;
            public bool role_outer;
            public string type;
        }

        /// <summary>
        /// id is kept so multipolygons can carry an "r:" id; members may name nodes, ways or other
        /// relations, but only way members are used.
        /// </summary>
        private struct relation {
            public List<member> members;
            public Dictionary<string, string> tags;
            public long id;
        }

        /// <summary>
        /// Keyed by element id. Dictionary.Add throws on a repeated key, so each node id and each
        /// way id must occur once in the input.
        /// </summary>
        private Dictionary<long, node> nodes = new Dictionary<long, node>();
        private Dictionary<long, way> ways = new Dictionary<long, way>();
        /// <summary>
        /// Relations tagged type=multipolygon go here; every other relation with members goes to
        /// relations.
        /// </summary>
        private List<relation> polygon_relations = new List<relation>();
        private List<relation> relations = new List<relation>();

        /// <summary>
        /// One type-file line. kind comes from the first column and extravalue from the second, and
        /// tags holds the remaining key/value pairs. tagvalue_regex makes IsMatch treat the values
        /// as regexes.
        /// </summary>
        private struct typerecord {
            public Dictionary<string, string> tags;
            public sbyte kind;
            public string extravalue;
            public bool tagvalue_regex;
        }

        private List<typerecord> types = new List<typerecord>();

        private TagJoinMode tjm = TagJoinMode.NoJoin;

        /// <summary>
        /// Highest way id read. TryJoin counts up from it, so joined ways get ids above every way
        /// read from the input.
        /// </summary>
        private long max_way_id = Int64.MinValue;
        /// <summary>
        /// Ids of the synthetic ways made by TryJoin, removed from ways once the multipolygon pass
        /// no longer needs them.
        /// </summary>
        private HashSet<long> joined_way_ids = new HashSet<long>();

        /// <summary>
        /// Buffers filled by &lt;tag&gt;, &lt;nd&gt; and &lt;member&gt; children and taken over by
        /// the enclosing element when it ends. The element keeps the instance and a fresh one
        /// replaces it, so the stored object's data is not cleared by later elements.
        /// </summary>
        private Dictionary<string, string> current_tags = new Dictionary<string, string>();
        private List<long> current_refs = new List<long>();
        private List<member> current_members = new List<member>();

        /// <summary>
        /// used_as_line is filled by the polyline pass. used_as_gon is filled by multipolygon outer
        /// members, self-tagged inner members, joined outer parts and tag polygons. used_as_inner
        /// holds inner members and joined inner parts. The final pass exports only ways found in
        /// none of them.
        /// </summary>
        private HashSet<long> used_as_line = new HashSet<long>();
        private HashSet<long> used_as_gon = new HashSet<long>();
        private HashSet<long> used_as_inner = new HashSet<long>();

        public OsmReader(Stream inp, mpw_store s, string typefile, string extraname, bool moreobj, TagJoinMode tjm, List<relationtag> relationtags, bool createid, bool relationtagvalueonce) {
            this.input = inp;
            this.store = s;
            this.tfile = typefile;
            this.extraname = extraname;
            this.moreobjects = moreobj;
            this.tjm = tjm;
            this.relationtags = relationtags;
	    this.createid = createid;
	    this.relationtagvalueonce = relationtagvalueonce;
        }

        /// <summary>
        /// Must run once per reader: it consumes and closes the stream, and CreateObjects relies on
        /// the type records loaded just before it.
        /// </summary>
        public void Read() {
            XmlReaderSettings xs = new XmlReaderSettings();
            // IgnoreWhitespace and IgnoreComments keep whitespace and comment nodes out of the
            // loops, so only elements and end elements drive the recursion.
            xs.ConformanceLevel = ConformanceLevel.Auto;
            xs.IgnoreWhitespace = true;
            xs.IgnoreComments = true;

            XmlReader xsr = XmlReader.Create(input, xs);

            mpw_msgs.msg("reading xml... ", 2);
            // process the input file
            while (xsr.Read()) {
                XmlNodeType nType = xsr.NodeType;

                switch (nType) {
                    case XmlNodeType.Element:
                        string lname = xsr.LocalName;

                        // Only <osm> is accepted at the top level. processElement consumes its
                        // whole subtree up to </osm>.
                        if ("osm".Equals(lname)) {
                            processElement(xsr, 1, lname, "document root", false, false);
                        } else
                            throw new Exception("Unknown element: " + lname);

                        break;
                }
            }

            xsr.Close();

            mpw_msgs.msg("processing polygon_relations... ", 2);
            // delete empty relations
            for (int i = polygon_relations.Count - 1; i >= 0; i--) {
                relation r = polygon_relations[i];

                // delete unknown members
                for (int j = r.members.Count - 1; j >= 0; j--) {
                    // Members that are not known way ids are removed, because TryJoin and the
                    // contour code look every member up in ways.
                    if (!ways.ContainsKey(r.members[j].iref))
                        r.members.RemoveAt(j);
                }

                // A relation left with no way members is dropped and produces no polygon.
                if (r.members.Count == 0)
                    polygon_relations.RemoveAt(i);
            }

            mpw_msgs.msg("reading type file... ", 2);
            ReadTypeFile();

            CreateObjects();
        }

        // note: always use the unmodified xsr.Read() outside of the recursion!
        private void processElement(XmlReader xsr, int d, string element, string parent_element, bool invalid, bool fakeend) {
            // Handles one element whose start tag the reader is on, at depth d (osm 1,
            // node/way/relation 2, tag/nd/member 3), recursing into children and storing the
            // gathered data at its end tag. fakeend marks an empty element such as <nd ref="1"/>,
            // which yields no EndElement node. For such an element the loop takes the end branch
            // at once, without reading.
            string ktagname = null, vtagname = null;

            long id = Int64.MinValue;
            double lat = Double.NaN, lon = Double.NaN;

            long ref_id = Int64.MinValue;
            string memtype = null;
            bool role_outer = true;

            // Unknown elements are skipped by reading until their end tag. Their children are
            // passed invalid=true, so nested subtrees are skipped too. An empty unknown element
            // returns at once, since no end tag follows it.
            if (invalid || !"osm".Equals(element) && !"node".Equals(element) && !"tag".Equals(element) && !"way".Equals(element) && !"nd".Equals(element) && !"relation".Equals(element) && !"member".Equals(element)) {
                if (xsr.IsEmptyElement) return;
                while (xsr.Read()) {
                    XmlNodeType nType = xsr.NodeType;
                    switch (nType) {
                        case XmlNodeType.Element:
                            string lname = xsr.LocalName;

                            processElement(xsr, d + 1, lname, element, true, false);
                            break;

                        case XmlNodeType.EndElement:
                            return;
                    }
                }
            }

            // Each known element must sit at its fixed depth under its fixed parent. For example,
            // a <tag> directly under <osm> is at depth 2 and throws with the reader's line number.
            if (
                    (!"osm".Equals(element) || d != 1 || !"document root".Equals(parent_element))
                    && (!"node".Equals(element) || d != 2 || !"osm".Equals(parent_element))
                    && (!"tag".Equals(element) || d != 3 || !("node".Equals(parent_element) || "way".Equals(parent_element) || "relation".Equals(parent_element)))
                    && (!"way".Equals(element) || d != 2 || !"osm".Equals(parent_element))
                    && (!"nd".Equals(element) || d != 3 || !"way".Equals(parent_element))
                    && (!"relation".Equals(element) || d != 2 || !"osm".Equals(parent_element))
                    && (!"member".Equals(element) || d != 3 || !"relation".Equals(parent_element))
                    )
                throw new Exception("element <" + element + "> is at invalid level " + d + " as a child of <" + parent_element + "> @ line " + ((IXmlLineInfo)xsr).LineNumber);

            // After the last attribute, MoveToNextAttribute leaves the reader on that attribute.
            // The next Read then moves on to the children, while an empty element uses fakeend
            // instead.
            if (xsr.HasAttributes)
                while (xsr.MoveToNextAttribute()) {
                    string aname = xsr.LocalName;
                    string aval = xsr.Value;

                    if ("tag".Equals(element)) {
                        switch (aname) {
                            case "k":
                                ktagname = aval;
                                break;
                            case "v":
                                vtagname = aval;
                                break;
                        }
                    } else if ("node".Equals(element)) {
                        switch (aname) {
                            case "id":
                                if (!ParseHelper.test_long(aval, out id))
                                    throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                                break;
                            case "lat":
                                if (!ParseHelper.test_double(aval, out lat))
                                    throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                                break;
                            case "lon":
                                if (!ParseHelper.test_double(aval, out lon))
                                    throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                                break;
                        }
                    } else if ("way".Equals(element)) {
                        if ("id".Equals(aname)) {
                            if (!ParseHelper.test_long(aval, out id))
                                throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                        }
                    } else if ("relation".Equals(element)) {
                        if ("id".Equals(aname)) {
                            if (!ParseHelper.test_long(aval, out id))
                                throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                        }
                    } else if ("nd".Equals(element)) {
                        if ("ref".Equals(aname)) {
                            if (!ParseHelper.test_long(aval, out ref_id))
                                throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                        }
                    } else if ("member".Equals(element)) {
                        switch (aname) {
                            case "type":
                                memtype = aval;
                                break;
                            case "role":
                                // Only the exact role "inner" marks a hole.
                                if ("inner".Equals(aval)) role_outer = false;
                                break;
                            case "ref":
                                if (!ParseHelper.test_long(aval, out ref_id))
                                    throw new Exception("element <" + element + "> has bad attribute value of '" + aname + "' : " + aval);
                                break;
                        }

                    }
                }

            // check mandatory attributes

            if ("tag".Equals(element)) {
                // Collected into current_tags for the enclosing element. Dictionary.Add throws if
                // one element repeats a key.
                if (ktagname != null && vtagname != null)
                    current_tags.Add(ktagname, vtagname);
                else
                    throw new Exception("element <tag> has no either 'k' or 'v' attribute");
            }

            if ("node".Equals(element)) {
                if (id == Int64.MinValue || Double.IsNaN(lat) || Double.IsNaN(lon))
                    throw new Exception("element <node> has no 'id', 'lat' or 'lon' attribute");
            }

            if ("way".Equals(element)) {
                if (id == Int64.MinValue)
                    throw new Exception("element <way> has no 'id' attribute");
            }

            if ("nd".Equals(element)) {
                if (ref_id == Int64.MinValue)
                    throw new Exception("element <nd> has no 'ref' attribute");
            }

            if ("member".Equals(element)) {
                // A ref is required only for way members. Other members without one keep
                // Int64.MinValue as iref.
                if ("way".Equals(memtype) && ref_id == Int64.MinValue)
                    throw new Exception("element <member> has no 'ref' attribute");
            }

            while (fakeend || xsr.Read()) {
                XmlNodeType nType = xsr.NodeType;

                if (fakeend) {
                    fakeend = false;
                    nType = XmlNodeType.EndElement;
                }

                switch (nType) {
                    case XmlNodeType.Element:
                        // Read before recursing, because processElement moves the reader onto
                        // attributes, where IsEmptyElement no longer describes the element.
                        bool isEmpty = xsr.IsEmptyElement;
                        string lname = xsr.LocalName;

                        processElement(xsr, d + 1, lname, element, false, isEmpty);
                        break;

                    case XmlNodeType.EndElement:

                        // store data

			if ("node".Equals(element)) {
				node n = new node();
				n.lat = lat;
				n.lon = lon;

				// The node takes ownership of the collected tags; an untagged node keeps tags
				// null.
				if (current_tags.Count > 0) {
					n.tags = current_tags;
					current_tags = new Dictionary<string, string>();
				}

				nodes.Add(id, n);
			} else if ("way".Equals(element)) {
				// A way with no <nd> children is not stored, so it can never be looked up as a
				// relation member.
				if (current_refs.Count > 0) {
					way w = new way();
                                        w.refs = current_refs;
					current_refs = new List<long>();

                                    if (current_tags.Count > 0) {
						w.tags = current_tags;
						current_tags = new Dictionary<string, string>();
                                    }

					ways.Add(id, w);
					if (id > max_way_id)
						max_way_id = id;
				}
				// The tags of a way without nodes are dropped, so the next object does not
				// receive them.
				if (current_tags.Count > 0)
					current_tags = new Dictionary<string, string>();
			} else if ("nd".Equals(element)) {
				// Refs are appended in document order, which is the vertex order of the way.
				current_refs.Add(ref_id);
			} else if ("member".Equals(element)) {
				member m;
				m.iref = ref_id;
				m.role_outer = role_outer;
				m.type = memtype;
				current_members.Add(m); 
			} else if ("relation".Equals(element)) {
				// A relation with no members is not stored; its tags are discarded below.
				if (current_members.Count > 0) {
					relation r = new relation();
					r.id = id;
					r.members = current_members;
					current_members = new List<member>();

					if (current_tags.Count > 0) {
						r.tags = current_tags;
						current_tags = new Dictionary<string, string>();
					}

					// Only a "type" tag with the exact value "multipolygon" selects the polygon
					// pass.
					if (r.tags != null && r.tags.ContainsKey("type") && r.tags["type"].Equals("multipolygon"))
						polygon_relations.Add(r);
					else
						relations.Add(r);
				}
				if (current_tags.Count > 0)
					current_tags = new Dictionary<string, string>();
			}
                        // Returning hands control back to the parent's loop, which reads on past
                        // this element.
                        return;

                    case XmlNodeType.Attribute:
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    default:
                        break;
                }
            }
        }

        // read type file
        private void ReadTypeFile() {
            // Records are kept in file order, and that order matters. With moreobjects false the
            // first matching record wins, and multipolygons always take the first matching POLYGON
            // record.
            if (tfile == null) return;

            StreamReader tsr = new StreamReader(new FileStream(tfile, FileMode.Open, FileAccess.Read), Encoding.UTF8);

            string line;

            // tr is reused for every line. Each stored copy gets its own new tags dictionary, so
            // records never share tag sets.
            typerecord tr = new typerecord();

            while ((line = tsr.ReadLine()) != null) {
                // A leading space marks a record whose tag values are regular expressions rather
                // than exact strings. Line format: kind, extra value, then key/value pairs, all
                // tab-separated. For example "<kind>\t<extra>\thighway\tprimary" gives 4 fields.
                // An odd count or fewer than 4 fields is rejected; an empty line is skipped.
                if (line.Length == 0) continue;
                if (line[0] == ' ') {
                    tr.tagvalue_regex = true;
                    line = line.Substring(1);
                } else
                    tr.tagvalue_regex = false;
                
                // Empty fields are kept, so a trailing tab adds one:
                // "<kind>\t<extra>\thighway\tprimary\t" gives 5 fields and is rejected.
                string[] spl = line.Split('\t');
                if ((spl.Length % 2) != 0 || spl.Length < 4) {
                    throw new Exception("OsmReader: invalid line: '" + line + "'");
                }

                tr.kind = MpwObject.ParseRealKind(spl[0]);
                if (tr.kind == MpwObject.ERROR_INT)
                    throw new Exception("OsmReader: invalid kind: '" + line + "'");


                tr.extravalue = spl[1];
                tr.tags = new Dictionary<string, string>();
                
                for (int i = 2; i < spl.Length; i += 2) {
                    // A key repeated on one line makes Dictionary.Add throw, so each key may
                    // appear once per record.
                    tr.tags.Add(spl[i], spl[i + 1]);
                }

                types.Add(tr);

            }

            tsr.Close();
        }

        /// <summary>
        /// True when every record tag is present on the object with a matching value; extra object
        /// tags are ignored. An empty record tag set matches everything. Regex mode is unanchored,
        /// so "primary" also matches "primary_link"; use ^ and $ for an exact match.
        /// </summary>
        private bool IsMatch(Dictionary<string, string> otags, Dictionary<string, string> trtags, bool tagvalue_regex) {
            bool ret = true;

            foreach (var pair in trtags) {
                string tvalue;
                if (!otags.TryGetValue(pair.Key, out tvalue)) {
                    ret = false;
                    break;
                }

                // A key present with a null value never matches.
                if (tvalue == null) {
                    ret = false;
                    break;
                }

                if (tagvalue_regex) {
                    if (!Regex.IsMatch(tvalue, pair.Value)) {
                        ret = false;
                        break;
                    }
                } else {
                    if (!tvalue.Equals(pair.Value)) {
                        ret = false;
                        break;
                    }
                }
            }

            return ret;
        }

        // returns relation tags
        // the caller should use the first match
        private List<relationtag> filterRelations(Dictionary<string, string> reltags) {

		// Returns every configured rule whose filters all hold for the relation's tags, in
		// configured order. CreateObjects applies each returned rule in turn.
		List<relationtag> ret = new List<relationtag>();

		if (relationtags.Count == 0) {
			// filter doesn't exist, so copy ALL relation tags
			relationtag rt;
			// The fallback rule matches any tag and copies every key under its own name without
			// appending.
			rt.keysvalues = new List<rel_tagvalue_filter>();
			rt.keysvalues.Add(new rel_tagvalue_filter(".+", ".+", false));

			rt.tag_regex = ".+";
			rt.appendvalue = false;
			rt.tagname = null;
			rt.delimiter = "";
			ret.Add(rt);
			return ret;
		}

		// for each rt
		foreach(relationtag rt in relationtags) {
			bool ok = true;
			// for each filter
			foreach (rel_tagvalue_filter kv in rt.keysvalues) {
				bool match = false;
				// for each relation tag
				foreach (var pair in reltags) {
					// check if there's a filter match
					if (Regex.IsMatch(pair.Key, kv.key) && Regex.IsMatch(pair.Value, kv.value)) {
						match = true;
						break;
					}
				}

				// With negate, filter type/route holds only when no tag has a key matching "type"
				// together with a value matching "route".
				if (kv.negate)
					match = !match;

				if (!match) {
					ok = false;
					break;
				}
			}

			if (ok)
				ret.Add(rt);
			
                }
                
                 return ret;
        }


        // iterator
        private void CreateObjects() {
            // Runs its passes in a fixed order. Relation tags are copied first, so they take part
            // in type matching. Multipolygons come before tag polygons, so their member ways are
            // marked and skipped. Leftover ways come last, after every marking pass.
            mpw_msgs.msg("inheriting tags from relations... ", 2);
            // inherit relation tags
            foreach (relation r in relations) {

                // Untagged relations have nothing to copy to their members.
                if (r.tags == null || r.tags.Count == 0) continue;

                List<relationtag> rt_ok = filterRelations(r.tags);

                if (rt_ok != null && rt_ok.Count != 0) {
			foreach(relationtag rt in rt_ok) {

                    		foreach (member m in r.members) {
                        		string memtype = m.type;

                        		// Node members receive no relation tags.
                        		if ("node".Equals(memtype)) {

                        		} else if ("way".Equals(memtype)) {
                            			// merging relation tags to way tags
                            			way w;
                            			// way is a struct, so the merged copy must be written back
                            			// into ways; otherwise the new tags would be lost.
                            			if (ways.TryGetValue(m.iref, out w)) {
                                			w.tags = MergeTags(w.tags, r.tags, rt.tag_regex, rt.tagname, rt.appendvalue, rt.delimiter);
                                			ways[m.iref] = w;
                            			}
                        		}
                    		}
                	}
                }
            }

            mpw_msgs.msg("creating points... ", 2);

             // create points
             foreach (var pair in nodes) {
                 node n = pair.Value;

                 // Untagged nodes produce no point; they only serve as way vertices.
                 if (n.tags == null || n.tags.Count == 0) continue;

                 bool done = false;
                 foreach (var rec in types) {
                     if (rec.kind != MpwObject.POI_INT) continue;
                     // Each matching POI record yields a point carrying all node tags plus the
                     // record's extravalue under extraname.
                     if (IsMatch(n.tags, rec.tags, rec.tagvalue_regex)) {
                         
                         Point p = new Point();
                         p.level = 0;
                         p.SetPosition(n.lon, n.lat);

                         foreach (var pair2 in n.tags) {
                             p.SetExtra(pair2.Key, pair2.Value);
                         }

                         p.SetExtra(extraname, rec.extravalue);
			 if (createid) p.ConcatExtra("id", "n:"+pair.Key.ToString(), ", ");

                         p.CalculateBounds();

                         store.mpw_store_add(p);
                         done = true;

                         if (!moreobjects) break;
                     }
                 }

                 // A tagged node that matched no POI record is still exported, but without the
                 // extraname value.
                 if (!done) {
                     Point p = new Point();
                     p.level = 0;
                     p.SetPosition(n.lon, n.lat);

                     foreach (var pair2 in n.tags) {
                         p.SetExtra(pair2.Key, pair2.Value);
                     }

		     if (createid) p.ConcatExtra("id", "n:"+pair.Key.ToString(), ", ");
                     p.CalculateBounds();

                     store.mpw_store_add(p);
                 }

             }

            mpw_msgs.msg("creating polylines... ", 2);

             // create lines
             foreach (var pair in ways) {     
                 way w = pair.Value;

                 // An untagged way is skipped here but may still be exported in the final pass.
                 if (w.tags == null || w.tags.Count == 0) continue;

                 foreach (var rec in types) {
                     if (rec.kind != MpwObject.POLYLINE_INT) continue;
                     if (IsMatch(w.tags, rec.tags, rec.tagvalue_regex)) {
                         
                         Polynode poly = new Polynode();
                         poly.kind = MpwObject.POLYLINE_INT;
                         poly.level = 0;

                         foreach (var pair2 in w.tags) {
                             poly.SetExtra(pair2.Key, pair2.Value);
                         }

                         poly.SetExtra(extraname, rec.extravalue);
			 if (createid) poly.ConcatExtra("id", "w:"+pair.Key.ToString(), ", ");

                         VertexList vl = new VertexList(w.refs.Count);
                         vl.level = 0;

                         foreach (long nr in w.refs) {
                             // Every ref must name a node read from the input, since the nodes
                             // indexer is used with no fallback.
                             vl.AddVertex(nodes[nr].lon, nodes[nr].lat);
                         }

                         poly.AddContour(vl);
                         poly.CalculateBounds();

                         store.mpw_store_add(poly);

                             // Marks the way so the final pass does not export it again. It can
                             // still become a polygon in the tag pass if it is closed.
                             used_as_line.Add(pair.Key);

                         if (!moreobjects) break;
                     }
                 }
             }

            mpw_msgs.msg("creating multipolygons... ", 2);
             // create multipoligons from relations
             foreach (relation r in polygon_relations) {
                 // Member ways with touching endpoints are merged first, so a ring split over
                 // several ways becomes one contour.
                 List<member> joined_outer = TryJoin(r.members);

                 Polynode poly = new Polynode(joined_outer.Count);
                 poly.kind = MpwObject.POLYGON_INT;
                 poly.level = 0;
		 if (createid) poly.ConcatExtra("id", "r:"+r.id.ToString(), ", ");

                 Dictionary<string, string> way_tags;
                 bool tagged = false, already_joined = false;
                 if (r.tags != null && r.tags.Count > 0) {
                     // A copy of the relation tags, so the joins below never alter r.tags.
                     way_tags = new Dictionary<string, string>(r.tags);
                     tagged = true;
                 } else {
                     way_tags = new Dictionary<string, string>();
                 }

                 // first iterate outer, then inner contours
                 for (int ii = 0; ii < 2; ii++) {
                     bool role_outer = ii == 0;
                     foreach (member m in joined_outer) {
                         if (role_outer != m.role_outer) continue;

                         if (role_outer) {
                             if (!used_as_gon.Contains(m.iref))
                                 used_as_gon.Add(m.iref);
                         } else {
                             if (!used_as_inner.Contains(m.iref))
                                 used_as_inner.Add(m.iref);
                         }

                         // determine whether if the way is closed
                         int refcount = ways[m.iref].refs[0] == ways[m.iref].refs[ways[m.iref].refs.Count - 1] ? ways[m.iref].refs.Count - 1 : ways[m.iref].refs.Count;

                         VertexList vl = new VertexList(refcount);
                         vl.level = 0;
                         vl.hole = !role_outer;

                         for (int i = 0; i < refcount; i++) {
                             vl.AddVertex(nodes[ways[m.iref].refs[i]].lon, nodes[ways[m.iref].refs[i]].lat);
                         }

                         poly.AddContour(vl);

                         // create a new poly with same geometry for 'inner's which are tagged per se
                         if (!role_outer && ways[m.iref].tags != null && ways[m.iref].tags.Count > 0) {
                             Polynode poly2 = new Polynode();
                             poly2.kind = MpwObject.POLYGON_INT;
                             poly2.level = 0;
			     if (createid) poly2.ConcatExtra("id", "w:"+m.iref, ", ");

                             VertexList vl2 = new VertexList(vl);
                             vl2.hole = false;

                             poly2.AddContour(vl2);

                             if (!used_as_gon.Contains(m.iref))
                                 used_as_gon.Add(m.iref);

                             foreach (var p in ways[m.iref].tags) {
                                 poly2.SetExtra(p.Key, p.Value);
                             }

                             foreach (var rec in types) {
                                 if (rec.kind != MpwObject.POLYGON_INT) continue;
                                 if (IsMatch(ways[m.iref].tags, rec.tags, rec.tagvalue_regex)) {
                                             poly2.SetExtra(extraname, rec.extravalue);
                                             break;
                                 }
                             }

                             poly2.CalculateBounds();

                             store.mpw_store_add(poly2);
                         }

                         // JoinTags keeps keys already present, so relation tags, then tags of
                         // earlier members, win over later member tags. NoJoin has no case and
                         // leaves only the relation tags.
                         switch (tjm) {
                             case TagJoinMode.JoinAll:
                                 way_tags = JoinTags(way_tags, ways[m.iref].tags);
                                 break;

                             case TagJoinMode.JoinIfRelationHasNoTags:
                                 if (!tagged)
                                     way_tags = JoinTags(way_tags, ways[m.iref].tags);
                                 break;

                             case TagJoinMode.KeepFirstWayTags:
                                 if (!already_joined && !tagged && ways[m.iref].tags != null && ways[m.iref].tags.Count > 0) {
                                     already_joined = true;
                                     way_tags = JoinTags(way_tags, ways[m.iref].tags);
                                 }
                                 break;
                         }
                     }
                 }

                 foreach (var p in way_tags) {
                     poly.SetExtra(p.Key, p.Value);
                 }

                 // Only the first matching POLYGON record is applied here, whatever moreobjects
                 // says.
                 foreach (var rec in types) {
                     if (rec.kind != MpwObject.POLYGON_INT) continue;
                     if (IsMatch(way_tags, rec.tags, rec.tagvalue_regex)) {
                         poly.SetExtra(extraname, rec.extravalue);
                         break;
                     }
                 }

                 poly.CalculateBounds();

                 store.mpw_store_add(poly);
             }

            // Removing the synthetic joined ways keeps them out of the later passes; their source
            // ways were marked used when they were joined.
            foreach (long i in joined_way_ids) {
                 ways.Remove(i);
             }

            mpw_msgs.msg("creating polygons by tags... ", 2);

             // create polygons
             foreach (var pair in ways) {
                 // skip already used relation members
                 if (used_as_gon.Contains(pair.Key)) continue;

                 way w = pair.Value;

                 if (w.tags == null || w.tags.Count == 0) continue;

                 foreach (var rec in types) {
                     if (rec.kind != MpwObject.POLYGON_INT) continue;
                     // skip open ways
                     if (w.refs[0] != w.refs[w.refs.Count - 1]) continue;

                     if (IsMatch(w.tags, rec.tags, rec.tagvalue_regex)) {
                         
                         Polynode poly = new Polynode();
                         poly.level = 0;
                         poly.kind = MpwObject.POLYGON_INT;
			 if (createid) poly.ConcatExtra("id", "w:"+pair.Key.ToString(), ", ");

                         foreach (var pair2 in w.tags) {
                             poly.SetExtra(pair2.Key, pair2.Value);
                         }

                         poly.SetExtra(extraname, rec.extravalue);

                         VertexList vl = new VertexList(w.refs.Count);
                         vl.hole = false;
                         vl.level = 0;

			 // Only closed ways reach this point, so the repeated closing vertex is always
			 // dropped.
			 int refcount =  w.refs[0] == w.refs[w.refs.Count - 1]? w.refs.Count - 1 : w.refs.Count;
                         for (int i = 0; i < refcount; i++) {
                             vl.AddVertex(nodes[w.refs[i]].lon, nodes[w.refs[i]].lat);
                         }

                         poly.AddContour(vl);
                         poly.CalculateBounds();

                         store.mpw_store_add(poly);

                         // Marked so the final pass skips the way.
                         used_as_gon.Add(pair.Key);

                         if (!moreobjects) break;
                     }
                 }
             }

            mpw_msgs.msg("processing unused ways... ", 2);

            // finally, export ways which weren't used in any objecs as polys (open or closed)
            foreach (var pair in ways) {
                // Leftovers include untagged ways and tagged ways that matched no record, but not
                // ways already used as polylines, rings or holes.
                if (used_as_line.Contains(pair.Key) || used_as_gon.Contains(pair.Key) || used_as_inner.Contains(pair.Key)) continue;

                way w = pair.Value;

                Polynode poly = new Polynode();
                poly.level = 0;
		if (createid) poly.ConcatExtra("id", "w:"+pair.Key.ToString(), ", ");

                // Kind follows closure. [5,6,7,5] becomes a polygon with 3 vertices, dropping the
                // repeated one, while [5,6,7] becomes a polyline with all 3.
                poly.kind = w.refs[0] == w.refs[w.refs.Count - 1] ? MpwObject.POLYGON_INT : MpwObject.POLYLINE_INT;
                if (w.tags != null && w.tags.Count > 0) {
                    foreach(var pair2 in w.tags) {
                        poly.SetExtra(pair2.Key, pair2.Value);
                    }
                }

                VertexList vl = new VertexList(w.refs.Count);
                if (poly.kind == MpwObject.POLYGON_INT) {
                    vl.hole = false;
                }

                vl.level = 0;

                for (int i = 0; i < (poly.kind == MpwObject.POLYGON_INT? w.refs.Count - 1 : w.refs.Count); i++) {
                    vl.AddVertex(nodes[w.refs[i]].lon, nodes[w.refs[i]].lat);
                }

                poly.AddContour(vl);
                poly.CalculateBounds();

                store.mpw_store_add(poly);
            }
        }

        // try to link ways with matching endpoints to each another
        private List<member> TryJoin(List<member> mems) {
            // Works on a copy of the member list: joinable pairs of the same role are merged into
            // synthetic ways added to this.ways, and the shortened list is returned. Outer members
            // are joined among themselves, then inner ones. Roles are never mixed.
            List<member> ways = new List<member>(mems);
            for (int ii = 0; ii < 2; ii++) {
                bool outer = ii == 0;
                bool restart;
                do {
                    restart = false;
                    for (int i = 0; i < ways.Count; i++) {
                        member mi = ways[i];
                        if (mi.role_outer != outer) continue;
                        way wi = this.ways[mi.iref];
                        for (int j = i + 1; j < ways.Count; j++) {
                            // compare i and j nodes
                            member mj = ways[j];
                            if (mj.role_outer != outer) continue;

                            way wj = this.ways[mj.iref];

                            List<long> joint = null;
                            // if one of them match, continue
                            if (wi.refs[0] == wj.refs[0] || wi.refs[wi.refs.Count - 1] == wj.refs[wj.refs.Count - 1]) {
                                joint = new List<long>(wj.refs);
                                joint.Reverse();
                            } else if (wi.refs[0] == wj.refs[wj.refs.Count - 1] || wi.refs[wi.refs.Count - 1] == wj.refs[0]) {
                                joint = new List<long>(wj.refs);
                            }

                            if (joint != null) {
                                List<long> newrefs;
                                // add j nodes to i
                                if (wi.refs[wi.refs.Count - 1] == joint[0]) {
                                    newrefs = new List<long>(wi.refs);
                                    joint.RemoveAt(0);
                                    newrefs.AddRange(joint);
                                } else {
                                    newrefs = new List<long>(wi.refs);
                                    newrefs.RemoveAt(0);
                                    joint.AddRange(newrefs);
                                    newrefs = joint;
                                }

                                // Tags of i win on shared keys.
                                Dictionary<string, string> newtags = JoinTags(wi.tags, wj.tags);

                                way w;

                                w.refs = newrefs;
                                w.tags = newtags;

                                // add the new way and assign it to the current relation
                                max_way_id++;
                                this.ways.Add(max_way_id, w);
                                joined_way_ids.Add(max_way_id);

                                // The joined parts are used up like the members of an unjoined
                                // ring, so the later passes do not export them again.
                                (outer ? used_as_gon : used_as_inner).UnionWith(new long[] { mi.iref, mj.iref });

                                member m = new member();

                                m.iref = max_way_id;
                                m.role_outer = outer;

                                //delete part 'j'
                                ways.RemoveAt(j);

                                // replace part 'i' with the joined way
                                ways[i] = m;

                                // The list changed, so scanning restarts from the beginning. Each
                                // join shortens the list by one, so the loop ends.
                                restart = true;
                                break;
                            }
                        }
                        if (restart)
                            break;
                    }
                } while (restart);
            }

            return ways;
        }

        /// <summary>
        /// Merges two tag sets with t1's values winning on shared keys. When one side is null, the
        /// other is returned as is, not copied, so the result may be the very dictionary passed in.
        /// </summary>
        private Dictionary<string, string> JoinTags(Dictionary<string, string> t1, Dictionary<string, string> t2) {
            if (t1 == null && t2 == null) return new Dictionary<string, string>();
            if (t1 == null) return t2;
            if (t2 == null) return t1;

            Dictionary<string, string> newtags = new Dictionary<string, string>(t1);

            foreach (var pair in t2) {
                if (!newtags.ContainsKey(pair.Key)) {
                    newtags.Add(pair.Key, pair.Value);
                }
            }
            return newtags;
        }

        /// <summary>
        /// Copies the relation tags (t2) whose keys match tagregex into a copy of the way tags
        /// (t1), under tagname when it is set. Example with append on, delimiter ";" and tagname
        /// "ref": way ref=A and relation ref=B give ref "A;B". Without appendvalue, an existing
        /// value is kept.
        /// </summary>
        private Dictionary<string, string> MergeTags(Dictionary<string, string> t1, Dictionary<string, string> t2, string tagregex, string tagname, bool appendvalue, string delimiter) {
            // Nothing to merge, so the way keeps its own dictionary, even when that is null.
            if (t2 == null || t2.Count == 0)
                return t1;

            Dictionary<string, string> newtags;
            if (t1 == null)
                newtags = new Dictionary<string, string>();
            else
                newtags = new Dictionary<string, string>(t1);

            foreach (var kv in t2) {
                // Unanchored: tag_regex "name" also copies "name:en".
                if (Regex.IsMatch(kv.Key, tagregex)) {
                    string tk = tagname == null ? kv.Key : tagname;
                    string cv;
                    if (!newtags.TryGetValue(tk, out cv)) {
                        newtags.Add(tk, kv.Value);
                    } else if (appendvalue) {
                        // An existing empty value is replaced rather than getting a leading
                        // delimiter.
                        if (cv != null && cv.Length > 0) {
                            bool append = true;

                            if (relationtagvalueonce) {
                                string eval = Regex.Escape(kv.Value); //not too elegent
                                string edelim = Regex.Escape(delimiter); //not too elegent
                                // Value and delimiter are escaped, so both are matched literally.
                                // With delimiter ";" and value "B", the existing values "B",
                                // "B;C", "A;B" and "A;B;C" all match, so nothing is appended.
                                string matchregex = "(^"+eval+"$)|(^"+eval+edelim+")|("+edelim+eval+"$)|("+edelim+eval+edelim+")";

                                append = !Regex.IsMatch(cv, matchregex);
                            }

                            if (append) cv = cv + delimiter + kv.Value;
                        } else
                            cv = kv.Value;
                        newtags[tk] = cv;
                    }
                }
            }

            // A way that had no tags and received none stays null, so later passes still treat it
            // as untagged.
            if (t1 == null && newtags.Count == 0)
                return null;

            return newtags;
        }
    }
}
