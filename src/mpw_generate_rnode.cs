/*
 * Builds a routing graph over the store's polylines. Every vertex of each polyline not of the
 * restriction type goes into a table sorted by coordinates. Positions that are line ends, or that
 * are shared by different polylines or contours, receive sequential node ids, and these are
 * attached to the contours as routing nodes ordered by vertex index. Exec then does one of two
 * things: it splits contours carrying too many routing nodes and drops the graph, or it numbers
 * roads, derives turn restrictions, marks short sections, deletes restriction lines and writes
 * graph data into extras. Parse fills the option fields that steer these stages, and the route_*
 * helpers search and mark the shared table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace mp.wiz
{
/// <summary>
/// Command object. Create yields a fresh instance, Parse fills it option by option, and Exec runs
/// the whole generation against one store. The fields hold only parsed options, while all per-run
/// state lives in Exec's locals.
/// </summary>
class mpw_generate_rnode : mpw_function
{
    /* генерация  роутингового графа */
    const string COMCHAR = "-r";
    const string COMSTRING = "-routing_graph_generation";
    const string COMNAME = "routing graph generation";
    string markclosertyp; // выявленные пары узлов со смежными nod точнее 6 м маркировать точкой с типом=markclosertyp
    string tr_typ; // обрабатывать линии tr_typ как линии запрета поворота
    bool tr_del; // удалить линии запрета поворота после обработки
    string markmissingtr; // маркировать данным типом отсутствующие запреты поворота
    bool swithzero; // использовать нуль для нумерации роутинговых узлов (по умолчанию - начиная с 1)
    /// <summary>
    /// Upper bound of routing nodes per contour, set by -C. Zero, the default, disables splitting,
    /// and any positive value makes Exec split the lines and return without keeping a graph.
    /// </summary>
    int maxrnodes;
    /// <summary>
    /// First road id handed out, set by -start_roadid_with; zero unless given.
    /// </summary>
    int roadid_start;
    /// <summary>
    /// Four extra-name stems from -put_to_extras: [0] is the road id, [1] the prefix for numbered
    /// node entries of the first contour, [2] the node list of further contours, and [3] the prefix
    /// for numbered restriction entries.
    /// </summary>
    string[] put_to_extras;
    /// <summary>
    /// Set by -destroy; Exec then only removes the existing routing nodes.
    /// </summary>
    bool destroy;

    public mpw_generate_rnode(bool add) : base(add) // true  - add, false - delete                    
    {
    }
    public mpw_generate_rnode()
    {
    }
    public override bool IsItsCommand(string s) { return (s.Equals(COMCHAR) || s.Equals(COMSTRING)); }
    public override bool IsLevelDependant() { return true; }
    /// <summary>
    /// Returns a fresh instance with every option at its default. Options arrive later through
    /// Parse calls on that instance, so parsed is reported as PARSE_OK whatever base.Create set.
    /// </summary>
    public override mpw_function Create(string sw, string arg, out int parsed, byte decs)
    {
        base.Create(sw, arg, out parsed, decs);
        mpw_generate_rnode func = new mpw_generate_rnode();
        parsed = PARSE_OK;     // no parameters by default
        return func;
    }
    public override int Parse(string sw, string arg) /* разбор очередного параметра при конструировании функции */
    {
        // Any switch not listed below returns PARSE_NOPE. Switches that read arg report
        // PARSE_ARG_CONSUMED together with PARSE_OK, while flag-only switches report just
        // PARSE_OK.
        int parsed = PARSE_NOPE;

        switch (sw)
        {
            case "-mark_sections_below_6m":
            case "-6":
                if (arg == null)
                    throw new Exception(COMNAME + ": requires poi type argument");
                this.markclosertyp = arg;
                parsed = PARSE_ARG_CONSUMED | PARSE_OK;     // there are 2 arguments
                break;
            case "-process_turn_restriction_lines":
            case "-R":
                if (arg == null)
                    throw new Exception(COMNAME + ": -R requires turn-restriction polyline-type argument");
                this.tr_typ = arg;
                parsed = PARSE_ARG_CONSUMED | PARSE_OK;     // there are 2 arguments
                break;
            case "-D":
            case "-delete turn restriction lines":
                this.tr_del = true;
                parsed = PARSE_OK;     // no parameter
                break;
            case "-insert_pois_onto_invalid_turn_restrictions":
            case "-i":
                if (arg == null)
                    throw new Exception(COMNAME + ": -i requires poi type argument");
                this.markmissingtr = arg;
                parsed = PARSE_ARG_CONSUMED | PARSE_OK;     // there are 2 arguments
                break;
            case "-cut_too_long_lines":
            case "-C":
                long l1;
                // The limit must be at least 2. The splitting loop in Exec advances by maxrnodes -
                // 1 routing nodes per section, so a value of 1 would never advance.
                if (arg == null || !ParseHelper.test_long(arg, out l1) || l1 < 2)
                    throw new Exception(COMNAME + ": -C requires an integer greater than 1");
                this.maxrnodes = (int)(l1);
                parsed = PARSE_ARG_CONSUMED | PARSE_OK; // there are 2 arguments
                break;
            case "-start_with_zero_node_id":
            case "-O":
                this.swithzero = true;
                parsed = PARSE_OK;     // no parameter
                break;
            case "-start_roadid_with":
                ulong l;
                // Parsing as unsigned rejects negative starts.
                if (arg == null || !ParseHelper.test_ulong(arg, out l))
                    throw new Exception(COMNAME + ": -start_roadid_with requires an integer greater than -1");
                this.roadid_start = (int)l;
                parsed = PARSE_ARG_CONSUMED | PARSE_OK; // there are 2 arguments
                break;
            case "-destroy":
                this.destroy = true;
                parsed = PARSE_OK;     // no parameter
                break;
            case "-put_to_extras":
                if (arg == null)
                    throw new Exception(COMNAME + ": -put_to_extras requires an argument");
                this.put_to_extras = arg.Split(',');
                // Exactly four comma-separated names are required, because Exec indexes all four.
                if (this.put_to_extras.Length != 4)
                    throw new Exception(COMNAME + ": -put_to_extras requires 4 extra name separated by commas");
                parsed = PARSE_ARG_CONSUMED | PARSE_OK; // there are 2 arguments
                break;
        }
        return parsed;
    }
    /// <summary>
    /// Runs the stages in order: the node table and ids, routing nodes on contours, optional
    /// splitting with early return, road ids, restrictions, short-section marks, restriction-line
    /// deletion, and extras. The order matters because restrictions read the sorted routing-node
    /// lists and road ids, and the extras read both.
    /// </summary>
    public override int Exec(mpw_store s, mp.wiz.run_result rr)
    {
        // With -destroy the routing nodes are removed and nothing is rebuilt. Exec returns 0 and
        // does not set routing_exists itself.
        if (destroy)
        {
            mpw_msgs.msg("routing graph generation: destroying routing graph... ");
            s.mpw_store_remove_rnodes();
            mpw_msgs.msg("done\n");
            return 0;
        }

        int res_num = 0;
        int bad_res_num = 0;
        // Filled field by field for each valid restriction before being added to s.restricts.
        mpw_restrict res = new mpw_restrict();
        // Level of the first polyline. All short-section marker points are placed on it, whatever
        // polyline they come from.
        sbyte init_level = 0;
        int marked_short_sections = 0;
        int deleted_tr_lines;
        int h, i;
        rnode node;
        int k1 = 0;
        int n1;
        int counter = 0;       
        List<route_item> r;       
        
        mpw_msgs.msg("routing graph generation: generating routing graph... ");
        // Next node id to hand out. It starts at 1 unless -O is given, so after step 1 n is one
        // past the last id used.
        int n = swithzero ? 0 : 1;
        if (s.num_polylines > 0)
            init_level = s.polylines[0].level;
        // An existing graph is dropped first so old routing nodes are not mixed with the ones
        // added below.
        if (s.routing_exists)
            s.mpw_store_remove_rnodes();
        // 1 шаг  - создание таблицы

        r = route_build_table(s);

        int total = r.Count;
        mpw_msgs.msg("table built... ");
        // Rows of one position are adjacent in the sorted table. The first unnumbered row of a run
        // gets a new id when another polyline or contour shares its point, or when it is a line
        // end; marking then copies that id to the rest of the run. Example: polyline P ends where
        // Q passes through its vertex 3. The first of the two rows gets id n and the other
        // inherits it, so Q's interior vertex becomes a node. A vertex used by one line only, away
        // from its ends, stays at -1.
        for (; counter < total; counter++)
        {
            if (r[counter].node_id != -1)   /* если данный элемент таблицы маршрутов уже обработан - пропуск полилинии */
                continue;
            bool coincide = route_exists_coinciding(r, counter);
            if (coincide || r[counter].endpoint)
            {
                route_item item = r[counter];
                item.node_id = n;
                r[counter] = item;
                if (coincide)
                    route_mark_coinciding(r, counter, n);
                n++;
            }
        }
        // 2 шаг - расстановка по полилиниям найденных ранее точек, имеющих "роутинг-статус" (сейчас это концы и пересечения)
        // рассылка по полилиниям
        counter = 0;
        // Each numbered row becomes an rnode on the contour it came from, holding the node id and
        // the vertex index. A node shared by several lines is therefore attached once per table
        // row.
        for (; counter < total; counter++)
        {
            if (r[counter].node_id == -1)
                continue;
            node.nodeid = r[counter].node_id;
            node.nodeord = r[counter].node_n;
            r[counter].owner.contour[r[counter].contour_n].AddRnode(node);
        }
        // сортировка точек маршрутизации по полилиниям
        counter = 0;
        // Routing nodes were appended in table (position) order. Each contour's list is re-sorted
        // by vertex index so that neighbouring entries are neighbouring nodes along the line;
        // splitting, restriction building and short-section marking all rely on that order.
        for (; counter < s.num_polylines; counter++)
        {
            if (tr_typ != null)
            {
                string typ = s.polylines[counter].GetExtra("Type");
                // для tr_typ линий не обрабатывать            
                if (typ != null && typ.Equals(tr_typ))
                    continue;
            }
            for (int j1 = 0; j1 < s.polylines[counter].num_contours; j1++)
                s.polylines[counter].contour[j1].SortRnodesByNodeOrd();
        }

        // начало разбивки на отрезки
        // если задан опциональный параметр
        if (this.maxrnodes > 0)
        {

            // Only polylines present before splitting are visited; new sections are added to the
            // same polyline as extra contours.
            n1 = s.num_polylines;
            int section_count = 0;

            mpw_msgs.msg(" checking too many routing nodes...");
               
            counter = 0;
            for (; counter < n1; counter++)
            {
                bool was_split = false;
                Polynode poly = s.polylines[counter];
                // num_contours is read once, so contours appended by AddContour inside this loop
                // are not examined again.
                int num_contours = poly.num_contours;
                for (k1 = 0; k1 < num_contours; k1++)
                {
                    if (poly.contour[k1].num_rnodes > this.maxrnodes)
                    {
                        int z1 = 0;
                        was_split = true;

                        // создаем новые секции по maxrnodes в каждой
                        while (z1 < poly.contour[k1].num_rnodes - 1)
                        {
                            VertexList v;
                            // Consecutive sections share their boundary node. With maxrnodes = 3
                            // and 7 routing nodes (0..6), the sections run 0-2, 2-4 and 4-6, and
                            // then z1 = 6 ends the loop; with 6 nodes the last section is 4-5.
                            // Each section copies the vertices between those nodes' vertex
                            // indexes.
                            int z2 = z1 + this.maxrnodes - 1;
                            if (z2 >= poly.contour[k1].num_rnodes)
                                z2 = poly.contour[k1].num_rnodes - 1;

                            v = poly.contour[k1].CopyGeometryPart(poly.contour[k1].rnodes[z1].nodeord, poly.contour[k1].rnodes[z2].nodeord);

                            poly.AddContour(v);
                            z1 = z1 + this.maxrnodes - 1;
                            section_count++;
                        }

                        // Удаляем эту секцию.
                        poly.contour[k1] = null;
                    }    // if
                }   // for k1

                // удаляем нуленные секции
                if (was_split)
                {
                    // Replaced contours were set to null rather than removed so that indexes
                    // stayed valid during the pass. They, and any contour without vertices, are
                    // removed here. k1 advances only past kept contours, so the same index is
                    // checked again after each RemoveContour.
                    k1 = 0;
                    while (k1 < poly.num_contours)
                    {
                        if ((poly.contour[k1] == null) || (poly.contour[k1].vertex == null))
                        {
                            poly.RemoveContour(k1);
                        }
                        else
                        {
                            k1++;
                        }
                    }
                    // Bounds are recomputed because the polyline's contour set changed.
                    s.polylines[counter].CalculateBounds(true);
                }    // if was split
            }   // for counter

            // Починим = удалим устаревший роутинг
            s.mpw_store_remove_rnodes();

            // Splitting ends the command. The routing nodes just built no longer match the new
            // contours and were removed, 0 is returned, and routing_exists is not set, so the
            // graph has to be generated by another run.
            mpw_msgs.msg(" done, # of polyline splits: " + section_count.ToString() + "\n");
            return 0;
        }   // if maxrnodes > 0

        // далее приводится остальная логика
        n1 = roadid_start;
        // Road ids are handed out in polyline order from roadid_start; restriction lines are
        // skipped and keep whatever roadid they had. Example: with start 100, the polylines [road,
        // restriction line, road] get 100, unchanged, and 101.
        counter = 0;
        for (; counter < s.num_polylines; counter++)
        {
            if (tr_typ == null)
                s.polylines[counter].roadid = (n1++);
            else
            {
                string typ = s.polylines[counter].GetExtra("Type");
                if (typ == null || !typ.Equals(tr_typ))
                    s.polylines[counter].roadid = (n1++);
            }
        }

        // 3 шаг. По делу: ссылка на запрет поворота, т.е. создание массива res
        // для res - массива ограничений поворотов - roadids
        bool process_restrict = true;
        if (tr_typ != null && process_restrict)
        {
            // For every tr polyline, the lines passing through each of its vertices are collected;
            // intersecting these sets from either end has to single out exactly one node,
            // where the restriction is then built.

            s.restricts.Clear();
            // Sorting by coordinates lets route_search_pos binary-search the table, which holds a
            // row for every non-restriction vertex, numbered or not.
            r.Sort(route_item.compare_by_position);

            for (int i1 = 0; i1 < s.num_polylines; ++i1)
            {
                string typ = s.polylines[i1].GetExtra("Type");
                if (typ != null && typ.Equals(tr_typ))
                {
                    Polynode poly = s.polylines[i1];
                    bool error = false;

                    // Required to be a single line with at least three points.
                    if ((poly.num_contours != 1) || (poly.contour[0].num_vertices < 3))
                    {
                        // Every failure below follows the same pattern: the restriction is counted
                        // as invalid and, with -i, a marker point of that type is added at the
                        // restriction line's first vertex.
                        bad_res_num++;
                        if (markmissingtr != null)
                            s.mpw_store_add(new Point(
                                poly.contour[0].vertex[0].x,
                                poly.contour[0].vertex[0].y,
                                markmissingtr,
                                poly.level));
                        continue;
                    }

                    VertexList vl = poly.contour[0];

                    // poss_n[j] maps each polyline having a vertex at the j-th restriction vertex
                    // to its first table row there. Only the first row per polyline is kept, so a
                    // polyline touching the point twice contributes one entry.
                    ArrayList poss_n = new ArrayList();
                    // Walk tr, and build a list of polyline/contour/node_ord per node.
                    for (int j = 0; j < vl.num_vertices; ++j)
                    {
                        poss_n.Add(new Dictionary<Polynode, route_item>());
                        Vertex v = vl.vertex[j];
                        // find marked points with same position
                        int k = route_search_pos(r, v);
                        // mark that this particular line is relating to this node (j)
                        if (k != -1)
                        {
                            // route_search_pos returns the first row of the run at this position,
                            // so walking forward until the coordinates change visits all rows
                            // there.
                            for (; k < total; k++)
                            {
                                if ((r[k].x != v.x) || (r[k].y != v.y))
                                    break;

                                if (!((Dictionary<Polynode, route_item>)poss_n[j]).ContainsKey(r[k].owner))
                                {
                                    ((Dictionary<Polynode, route_item>)poss_n[j]).Add(r[k].owner, r[k]);
                                }
                            }
                        }
                    }

                    // Forward and reverse intersection of the lines met along the restriction.
                    // pfirst -> from, plast -> to
                    List<Dictionary<Polynode, route_item>> fpath = new List<Dictionary<Polynode, route_item>>();
                    // initialize to keep size same as nodes
                    for (int i2 = 0; i2 < vl.num_vertices; ++i2)
                        fpath.Add(null);

                    // fpath[j] keeps the polylines found at every vertex 0..j, and rpath[j] those
                    // found at every vertex j..last. inters takes its values from poss_n[j], so
                    // the surviving rows lie at vertex j.
                    fpath[0] = new Dictionary<Polynode, route_item>((Dictionary<Polynode, route_item>)poss_n[0]);
                    for (int j = 1; j < vl.num_vertices; ++j)
                        fpath[j] = inters((Dictionary<Polynode, route_item>)poss_n[j], fpath[j - 1]);

                    // traverse in reverse
                    List<Dictionary<Polynode, route_item>> rpath = new List<Dictionary<Polynode, route_item>>();
                    // initialize to keep size same as nodes
                    for (int i2 = 0; i2 < vl.num_vertices; ++i2)
                        rpath.Add(null);

                    rpath[vl.num_vertices - 1] = new Dictionary<Polynode, route_item>((Dictionary<Polynode, route_item>)poss_n[vl.num_vertices - 1]);
                    for (int j = vl.num_vertices - 2; j >= 0; --j)
                        rpath[j] = inters((Dictionary<Polynode, route_item>)poss_n[j], rpath[j + 1]);

                    // find size of intersection
                    int[] inters_sizes = new int[vl.num_vertices];
                    // Typical case: vertex 0 lies on road A, vertex 1 on the junction of A and B,
                    // and vertex 2 on road B. Then poss_n = [{A},{A,B},{B}], fpath = [{A},{A},{}]
                    // and rpath = [{},{B},{B}], so the sizes are [0,1,0] and vertex 1 is the
                    // junction.
                    for (int j = 0; j < vl.num_vertices; ++j)
                        inters_sizes[j] = Math.Min(fpath[j].Count, rpath[j].Count);

                    // where is the eidx on known node
                    int eidx = -1;
                    // Exactly one vertex may have a non-zero size, and that size must be 1. A
                    // second non-zero vertex, or a first one with size above 1, rejects the
                    // restriction, and so does having no vertex that qualifies.
                    for (int j = 0; j < vl.num_vertices; ++j)
                    {
                        if (inters_sizes[j] == 0)
                            continue;
                        if ((eidx == -1) && (inters_sizes[j] == 1))
                        {
                            eidx = j;
                            continue;
                        }

                        error = true;
                        break;
                    }

                    if ((error == true) || (eidx == -1))
                    {
                        bad_res_num++;
                        if (markmissingtr != null)
                            s.mpw_store_add(new Point(
                                poly.contour[0].vertex[0].x,
                                poly.contour[0].vertex[0].y,
                                markmissingtr,
                                poly.level));
                        continue;
                    }

                    // Step 4. constructing restriction.

                    route_item[] tr = new route_item[3];
                    // owner0 is taken from the lines common to vertex 0 through the junction (the
                    // from side), and owner2 from those common to the junction through the last
                    // vertex (the to side). Both chosen rows lie at the junction vertex.
                    Polynode owner0 = fpath[eidx].Keys.First();
                    tr[0] = fpath[eidx][owner0];
                    Polynode owner2 = rpath[eidx].Keys.First();
                    tr[2] = rpath[eidx][owner2];
                    // The from-side and to-side rows must carry the same node id for the junction
                    // to be a single routing node.
                    if (tr[0].node_id != tr[2].node_id)
                    {
                        bad_res_num++;
                        if (markmissingtr != null)
                        {
                            // Failures from here on also tag the marker with an mp.wiz.error extra
                            // naming the check that failed.
                            Point pt = new Point(poly.contour[0].vertex[0].x, poly.contour[0].vertex[0].y, markmissingtr, poly.level);
                            s.mpw_store_add(pt);
                            pt.SetExtra("mp.wiz.error", "node ids are different");
                        }
                    }
                    else
                    {
                        // Direction on the from road: if the junction's vertex index is above the
                        // index where restriction vertex 0 lies on that road, the from side is
                        // before the junction and the previous routing node is wanted (-1);
                        // otherwise the next one (+1). owner0 is a key of poss_n[0] because
                        // fpath[eidx] is a subset of it. Example: a junction at vertex 4 with
                        // restriction vertex 0 on vertex 2 gives -1.
                        int st_or_nd = (tr[0].node_n > ((Dictionary<Polynode, route_item>)poss_n[0])[owner0].node_n) ? -1 : +1;   //+1: needed is at ord(st + 1)<=>next

                        // The junction is found by id in that contour's sorted routing-node list;
                        // its neighbour in the chosen direction becomes the restriction's first
                        // node.
                        List<rnode> mrnodes = owner0.contour[tr[0].contour_n].rnodes;
                        int rpsn = 0;
                        for (; (rpsn < mrnodes.Count) && (mrnodes[rpsn].nodeid != tr[0].node_id); rpsn++)
                        { }

                        if (rpsn == mrnodes.Count)
                        {
                            bad_res_num++;
                            if (markmissingtr != null)
                            {
                                Point pt = new Point(poly.contour[0].vertex[0].x, poly.contour[0].vertex[0].y, markmissingtr, poly.level);
                                s.mpw_store_add(pt);
                                pt.SetExtra("mp.wiz.error", "ri1.node_id is not found");
                            }
                        }
                        else
                        {
                            // Example: routing nodes with ids [5 at vertex 0, 9 at vertex 4, 12 at
                            // vertex 10] and junction id 9 give rpsn = 1, and direction -1 gives
                            // index 0, so the first node is 5. A neighbour index outside the list
                            // rejects the restriction.
                            int needed1 = rpsn + st_or_nd;
                            if ((needed1 < 0) || (needed1 >= mrnodes.Count))
                            {
                                bad_res_num++;
                                if (markmissingtr != null)
                                {
                                    Point pt = new Point(poly.contour[0].vertex[0].x, poly.contour[0].vertex[0].y, markmissingtr, poly.level);
                                    s.mpw_store_add(pt);
                                    pt.SetExtra("mp.wiz.error", "needed1 is out of range");
                                }
                            }
                            else
                            {
                                // roads0 holds the neighbour's node id, stored below as nodes0.
                                int roads0 = mrnodes[needed1].nodeid;

                                // Same rule on the to road, measured against where the last
                                // restriction vertex lies on owner2. owner2 is a key of poss_n's
                                // last entry because rpath[eidx] is a subset of it.
                                st_or_nd = (tr[2].node_n > ((Dictionary<Polynode, route_item>)poss_n[poss_n.Count - 1])[owner2].node_n) ? -1 : +1;

                                mrnodes = owner2.contour[tr[2].contour_n].rnodes;
                                rpsn = 0;
                                for (; (rpsn < mrnodes.Count) && (mrnodes[rpsn].nodeid != tr[2].node_id); rpsn++) { }

                                if (rpsn == mrnodes.Count)
                                {
                                    bad_res_num++;
                                    if (markmissingtr != null)
                                    {
                                        Point pt = new Point(poly.contour[0].vertex[0].x, poly.contour[0].vertex[0].y, markmissingtr, poly.level);
                                        s.mpw_store_add(pt);
                                        pt.SetExtra("mp.wiz.error", "ri2.node_id is not found");
                                    }
                                }
                                else
                                {
                                    int needed2 = rpsn + st_or_nd;
                                    if ((needed2 < 0) || (needed2 >= mrnodes.Count))
                                    {
                                        bad_res_num++;
                                        if (markmissingtr != null)
                                        {
                                            Point pt = new Point(poly.contour[0].vertex[0].x, poly.contour[0].vertex[0].y, markmissingtr, poly.level);
                                            s.mpw_store_add(pt);
                                            pt.SetExtra("mp.wiz.error", "needed2 is out of range");
                                        }
                                    }
                                    else
                                    {
                                        // restriction is valid
                                        int roads2 = mrnodes[needed2].nodeid;
                                        // start is true when the junction is vertex 0 of the from
                                        // road's contour.
                                        bool start = (tr[0].node_n == 0);

                                        // nodes0, nodes1 and nodes2 are the from-side neighbour,
                                        // the junction and the to-side neighbour. roads0 and
                                        // roads1 are the from and to road ids assigned above.
                                        res.level = poly.level;
                                        res.nodes0 = roads0;
                                        res.nodes1 = tr[0].node_id;
                                        res.nodes2 = roads2;
                                        res.roads0 = tr[0].owner.roadid;
                                        res.roads1 = tr[2].owner.roadid;
                                        res.start = start;
                                        s.restricts.Add(res);
                                        res_num++;
                                    }
                                }
                            }
                        }
                    }
                }   // if typ = tr_typ
            }   // for i1 
        } // if tr_typ != null && process_restrict
        // old method of computing restrictions, time tested and proven.
        else if (tr_typ != null)
        {
            s.restricts.Clear();

            res_num = 0;
            int total_nodes = 0;

            // find the number of nodes
            for (counter = 0; counter < total; ++counter)
                if (r[counter].node_id != -1)
                    total_nodes++;

            List<route_item> r0 = new List<route_item>(total_nodes);
            List<route_item> r1 = new List<route_item>(total_nodes);

            total_nodes = 0;
            for (counter = 0; counter < total; ++counter)
            {
                if (r[counter].node_id != -1)
                {
                    r0.Add(r[counter]);
                    r1.Add(r[counter]);
                    total_nodes++;
                }
            }

            r0.Sort(route_item.compare_by_position);
            r1.Sort(route_item.compare_by_object);

            counter = 0;
            for (; counter < s.num_polylines; counter++)
            {
                string typ = s.polylines[counter].GetExtra("Type");

                if (typ != null && typ.Equals(tr_typ))
                {
                    bool isplausible;
                    int j;
                    int good0, good2;
                    int s0, s2;
                    int uord0 = 0, uord2 = 0;
                    int new0 = 0, new2 = 0;

                    if ((s.polylines[counter].num_contours != 1)
                        || (s.polylines[counter].contour[0].num_vertices != 3))
                    {
                        bad_res_num++;
                        if (markmissingtr != null)
                            s.mpw_store_add(new Point(
                                    s.polylines[counter].contour[0].vertex[0].x,
                                    s.polylines[counter].contour[0].vertex[0].y,
                                    markmissingtr,
                                    s.polylines[counter].level));
                        continue;
                    }

                    VertexList rvl = s.polylines[counter].contour[0];

                    j = route_search_pos(r0, rvl.vertex[1]);
                    if (j == -1)
                    {
                        bad_res_num++;
                        if (markmissingtr != null)
                            s.mpw_store_add(new Point(
                                    s.polylines[counter].contour[0].vertex[0].x,
                                    s.polylines[counter].contour[0].vertex[0].y,
                                    markmissingtr,
                                    s.polylines[counter].level));
                        continue;
                    }

                    // got lines that can be on ether side of the given tr_typ line.
                    s0 = s2 = -1;
                    for (; j < total_nodes; j++)
                    {
                        if ((r0[j].x != rvl.vertex[1].x) || (r0[j].y != rvl.vertex[1].y)) break;

                        if (r0[j].owner.GetExtra("Type") == tr_typ)
                            continue;
                        if (s0 == -1)
                        {
                            s0 = route_look_for_point(r0[j], rvl.vertex[0]);
                            uord0 = j;
                        }
                        if (s2 == -1)
                        {
                            s2 = route_look_for_point(r0[j], rvl.vertex[2]);
                            uord2 = j;
                        }
                        if (s0 != -1 && s2 != -1) break;
                    }

                    /* несбалансированный запрет: одно плечо либо нет вовсе,
                    * либо начинается внутри линии
                    */
                    if (s0 == -1 || s2 == -1)
                    {
                        bad_res_num++;
                        if (markmissingtr != null)
                            s.mpw_store_add(new Point(
                                s.polylines[counter].contour[0].vertex[0].x,
                                s.polylines[counter].contour[0].vertex[0].y,
                                markmissingtr,
                                s.polylines[counter].level));
                        continue;   // добавлен переход к рассмотрению следующей полилинии с таким типом
                    }
                    isplausible = true;
                    good0 = route_search_rnode(r1, r0[uord0].owner, r0[uord0].contour_n, r0[uord0].node_n);
                    if (good0 != -1)
                    {
                        if (r0[uord0].node_n < s0)
                            new0 = good0 + 1;
                        else
                            new0 = good0 - 1;

                        if ((new0 >= 0) && (new0 < total_nodes) && (r1[new0].owner == r1[good0].owner) && r1[new0].contour_n == r1[good0].contour_n)
                        { }
                        else
                            isplausible = false;
                    }
                    else
                        isplausible = false;

                    if (isplausible != false)
                    {
                        good2 = route_search_rnode(r1, r0[uord2].owner, r0[uord2].contour_n, r0[uord2].node_n);
                        if (good2 != -1)
                        {
                            if (r0[uord2].node_n < s2)
                                new2 = good2 + 1;
                            else
                                new2 = good2 - 1;

                            if (new2 >= 0 && new2 < total_nodes && r1[new2].owner == r1[good2].owner && r1[new2].contour_n == r1[good2].contour_n)
                            { }
                            else
                                isplausible = false;
                        }
                        else
                            isplausible = false;
                    }
                    if (isplausible != false)
                    {
                        res.level = s.polylines[counter].level;
                        res.nodes0 = r1[new0].node_id;
                        res.nodes1 = r1[good0].node_id;
                        res.nodes2 = r1[new2].node_id;
                        res.roads0 = r1[new0].owner.roadid;
                        res.roads1 = r1[new2].owner.roadid;
                        res.start = (r1[good0].node_n == 0);
                        s.restricts.Add(res);
                        res_num++;
                    }
                    else
                    {
                        bad_res_num++;
                        if (markmissingtr != null)
                            s.mpw_store_add(new Point(
                                rvl.vertex[1].x,
                                rvl.vertex[1].y,
                                markmissingtr,
                                s.polylines[counter].level));
                    }
                }
            }
            // освобождаем память
            r0 = null;
            r1 = null;
        }
        // шаг 5. маркировка коротких участков
        if (markclosertyp != null)
        {
            counter = 0;
            for (; counter < s.num_polylines; counter++)
            {
                if (tr_typ != null)
                {
                    string typ = s.polylines[counter].GetExtra("Type");
                    // для tr_typ линий не обрабатывать
                    if (typ != null && typ.Equals(tr_typ))
                        continue;
                }
                for (int j1 = 0; j1 < s.polylines[counter].num_contours; j1++)
                {
                    // Neighbouring routing nodes of each contour are compared by the length along
                    // the line between their vertices, not the straight distance. Each pair under
                    // 6 adds two marker points and counts as one section, so a node between two
                    // short pairs is marked twice.
                    for (k1 = 0; k1 < s.polylines[counter].contour[j1].num_rnodes - 1; k1++)
                    {
                        h = s.polylines[counter].contour[j1].rnodes[k1].nodeord;
                        i = s.polylines[counter].contour[j1].rnodes[k1 + 1].nodeord;
                        if (rnode_distance(s.polylines[counter].contour[j1], h, i) < 6)
                        {
                            marked_short_sections++;
                            s.mpw_store_add(new Point(
                                        s.polylines[counter].contour[j1].vertex[h].x,
                                        s.polylines[counter].contour[j1].vertex[h].y,
                                        markclosertyp, init_level));
                            s.mpw_store_add(new Point(
                                        s.polylines[counter].contour[j1].vertex[i].x,
                                        s.polylines[counter].contour[j1].vertex[i].y,
                                        markclosertyp, init_level));
                        }
                    }
                }
            }
        }
        deleted_tr_lines = 0;
        //удаление линий запрета поворота, если есть команда удаления
        if (tr_typ != null && tr_del)
        {
            counter = 0;
            // counter advances only past kept polylines, so after each removal the same index is
            // read again.
            while (counter < s.num_polylines)
            {
                string typ = s.polylines[counter].GetExtra("Type");
                if (typ != null && typ.Equals(tr_typ))
                {
                    s.mpw_store_remove(MpwObject.POLYLINE_INT, counter);
                    deleted_tr_lines++;
                }
                else counter++;
            }
        }
        if (put_to_extras != null)
        {
            // Restrictions are grouped by their from-road id so each road can list the
            // restrictions that start on it.
            Dictionary<int, List<mpw_restrict>> restricts_by_link0 = new Dictionary<int, List<mpw_restrict>>(s.restricts.Count);
            for (int i1 = 0; i1 < s.restricts.Count; ++i1)
            {
                List<mpw_restrict> bucket = null;
                if (!restricts_by_link0.ContainsKey(s.restricts[i1].roads0))
                    restricts_by_link0.Add(s.restricts[i1].roads0, bucket = new List<mpw_restrict>());
                else
                    bucket = restricts_by_link0[s.restricts[i1].roads0];

                bucket.Add(s.restricts[i1]);
            }

            for (int i1 = 0; i1 < s.num_polylines; ++i1)
            {
                Polynode poly = s.polylines[i1];
                // Only polylines with a non-negative roadid get extras.
                if (poly.roadid < 0)
                    continue;

                // save road id
                poly.SetExtra(put_to_extras[0], poly.roadid.ToString());

                // for restrictions
                List<mpw_restrict> l;
                if (restricts_by_link0.TryGetValue(poly.roadid, out l))
                {
                    // Restriction extras are numbered from 1 per road. For example, with
                    // put_to_extras[3] = R, a road with two restrictions gets R1 and R2, each
                    // naming the to-road id, with Where set to start when the junction is the from
                    // road's vertex 0 and end otherwise.
                    int c = 1;
                    foreach (mpw_restrict mr in l)
                    {
                        poly.SetExtra(put_to_extras[3] + c.ToString(), "Turn Restriction: legal; Link ID: " + mr.roads1.ToString() + "; Where: " + (mr.start ? "start" : "end"));
                        ++c;
                    }
                }

                // for geometry
                for (int j1 = 0; j1 < poly.num_contours; j1++)
                {
                    // The first contour gets one extra per routing node, numbered from 1 and
                    // valued as vertex index, node id and an external flag. The flag is 1 only for
                    // a node at vertex 0 with st_external set, or at the last vertex with
                    // nd_external set. Example: node id 5 at vertex 0 of a contour with
                    // st_external gives 0,5,1.
                    if (j1 == 0)
                    {
                        for (int k = 0; k < poly.contour[j1].rnodes.Count; ++k)
                        {
                            poly.SetExtra(put_to_extras[1] + (k + 1).ToString(), poly.contour[j1].rnodes[k].nodeord.ToString() + ","
                                + poly.contour[j1].rnodes[k].nodeid + ","
                                + ((poly.contour[j1].rnodes[k].nodeord == 0) ? (poly.contour[j1].st_external ? 1 : 0) :
                                (poly.contour[j1].rnodes[k].nodeord == poly.contour[j1].num_vertices - 1) ? (poly.contour[j1].nd_external ? 1 : 0) : 0));
                        }
                    }
                    else
                        if (poly.contour[j1].rnodes.Count > 0)
                    {
                        // Further contours write all their nodes into one extra as bracketed
                        // groups, with ,1 appended only for external ends, for example
                        // (0,7,1),(3,8).
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        for (int k = 0; k < poly.contour[j1].rnodes.Count; ++k)
                        {
                            if (k > 0)
                                sb.Append(",");

                            sb.Append("(");
                            bool externl = (poly.contour[j1].rnodes[k].nodeord == 0) ? poly.contour[j1].st_external :
                            (poly.contour[j1].rnodes[k].nodeord == poly.contour[j1].num_vertices - 1) ? poly.contour[j1].nd_external : false;
                            sb.Append(poly.contour[j1].rnodes[k].nodeord.ToString() + "," + poly.contour[j1].rnodes[k].nodeid.ToString());
                            if (externl)
                                sb.Append(",1");

                            sb.Append(")");
                        }

                        poly.SetExtra(put_to_extras[2], sb.ToString());
                    }
                }   // for contours
            }   // for polylines
        }   // if put_to_extras

        r = null;
        // Set only on this path; the destroy and split paths return earlier.
        s.routing_exists = true;
        // The node count printed is the number of ids handed out: n when numbering started at 0, n
        // - 1 when it started at 1.
        mpw_msgs.msg(" done\n"
            + "          # of generated nodes: " + (swithzero ? n : n - 1).ToString() + ",\n"
            + "          # of added resrictions: " + res_num.ToString() + "\n"
            + "          # of marked short sections: " + marked_short_sections.ToString() + "\n"
            + "          # of deleted turn restriction lines: " + deleted_tr_lines.ToString() + "\n"
            + "          # of invalid turnrestrictions:" + bad_res_num.ToString() + "\n");

        // n - 1 is the last id handed out in either numbering mode.
        return (n - 1);

    }

    /// <summary>
    /// Intersection by key: keeps d1's entries whose polyline is also a key of d2, with d1's
    /// values. An empty d2 gives an empty result. A new dictionary is returned and neither input is
    /// changed.
    /// </summary>
    Dictionary<Polynode, route_item> inters(Dictionary<Polynode, route_item> d1, Dictionary<Polynode, route_item> d2)
    {
        Dictionary<Polynode, route_item> dd = new Dictionary<Polynode, route_item>();
        foreach (KeyValuePair<Polynode, route_item> kv in d1)
        {
            if (d2.ContainsKey(kv.Key))
                dd.Add(kv.Key, kv.Value);
        }
        return dd;
    }

    /// <summary>
    /// One table row per vertex of a non-restriction polyline; node_id stays -1 until step 1
    /// numbers the position as a routing node. Being a struct read from a List, a row must be
    /// copied out, changed and written back, as Exec and route_mark_coinciding do.
    /// </summary>
    struct route_item
    {                 /* таблица для описания маршрутов                           */
        internal double x;                          /*  координаты точки, которая может быть не всегда допустимой      */
        internal double y;
        internal bool endpoint;                       /*  1 - точка является началом или концом линии              */
        internal int node_n;                        /*  номер вершины в полилинии                                */
        internal int contour_n;                     /*  номер контура этой полилинии                             */
        internal Polynode owner;                       /*  полилиния, которой принадлежит эта вершина               */
        internal int node_id;

        /// <summary>
        /// Orders rows by x, then y, with exact double comparison, so only identical coordinates
        /// count as one position. Rows at one position compare equal, and their relative order
        /// after List.Sort is not fixed.
        /// </summary>
        public static int compare_by_position(route_item p1, route_item p2)
        {
            if (p1.x == p2.x)
                if (p1.y != p2.y)
                    return (p1.y < p2.y) ? -1 : 1;
                else
                    return 0;
            else
                return (p1.x < p2.x) ? -1 : 1;
        }

        //Order could be any, but must hold there is a total of the elements;
        public static int compare_by_object(route_item pt1, route_item pt2)
        {
            // Orders rows by owner hash code, then contour, then vertex index. This keeps the rows
            // of one contour together and in vertex order, as the binary search in
            // route_search_rnode relies on.
            if (pt1.owner.GetHashCode() < pt2.owner.GetHashCode()) return -1;
            if (pt1.owner.GetHashCode() > pt2.owner.GetHashCode()) return 1;
            if (pt1.contour_n < pt2.contour_n) return -1;
            if (pt1.contour_n > pt2.contour_n) return 1;
            if (pt1.node_n < pt2.node_n) return -1;
            if (pt1.node_n > pt2.node_n) return 1;
            return 0;
        }
    };

    /// <summary>
    /// Collects every vertex of every contour of the non-restriction polylines, flagging each
    /// contour's first and last vertex as endpoints. The rows are returned sorted by position, so
    /// equal coordinates form adjacent runs.
    /// </summary>
    List<route_item> route_build_table(mpw_store s)  /* построение таблицы точек маршрутизации */
    {
        List<route_item> table = new List<route_item>();
        for (int i = 0; i < s.num_polylines; i++)
        {
            if (tr_typ != null)
            {
                string typ = s.polylines[i].GetExtra("Type");
                // для tr_typ линий не обрабатывать            
                if (typ != null && typ.Equals(tr_typ))
                    continue;
            }

            for (int j = 0; j < s.polylines[i].num_contours; j++)
            {
                for (int k = 0; k < s.polylines[i].contour[j].num_vertices; k++)
                {
                    route_add_item(
                        table, /* ссылка на таблицу */
                        s.polylines[i].contour[j].vertex[k],    /* ссылка на вершину */
                        k == 0 || k == (s.polylines[i].contour[j].num_vertices - 1),
                        (uint)j,     /* номер контура */
                        (uint)k,     /* номер вершины */
                        s.polylines[i]);       /* полилиния */
                }
            }
        }
        table.Sort(route_item.compare_by_position);
        return table;
    }

    void route_add_item(List<route_item> p,
                        Vertex v, /* точка вершины */
                        bool e, /* endpoint = 1 если конец полилии */
                        uint c_n,  /* номер подобъекта => contour_n */
                        uint n_n,  /* node_n - номер вершины */
                        Polynode o)  /* owner => source polyline */
    {
        route_item item;
        item.node_id = -1;      /* отсутствие номера для данного элемента таблицы запрета */
        item.x = v.x;
        item.y = v.y;
        item.contour_n = (int)c_n;
        item.node_n = (int)(n_n);
        item.owner = o;
        item.endpoint = e;

        // The count before adding is kept only to report the table size if Add throws; the
        // exception is then passed on.
        int prev = p.Count;
        try
        {
            p.Add(item);
        }
        catch (Exception x)
        {
            Console.Write("route table is too big, size: ");
            Console.WriteLine(prev);
            throw x;
        }
    }

    int route_search_pos(List<route_item> r,    /* таблица ссылок */
                         Vertex v)    /* искомая точка */
    {
        // Binary search in a table sorted by compare_by_position, using the same x-then-y rule. On
        // a hit it steps back to the first row with equal coordinates, so callers can scan forward
        // over every row at that point. It returns -1 when no row matches or the table is empty.
        int rs = 0;
        int re = r.Count - 1;
        int m = re / 2;
        while ((re - rs > 0) && ((r[m].x != v.x) || (r[m].y != v.y)))
        {
            // delta -1 means the middle row sorts before v, so the search moves right; otherwise
            // it moves left.
            int delta = (r[m].x == v.x) ? ((r[m].y < v.y) ? -1 : 1) : ((r[m].x < v.x) ? -1 : 1);
            if (delta == -1)
                rs = m + 1;
            else
                re = m - 1;
            m = (rs + re) / 2;
        }
        if (r.Count > 0 && r[m].x == v.x && r[m].y == v.y)
        {
            // may have many contours stacked up on each other, find the first one in segment.
            while ((m > 0) && (r[m - 1].x == v.x) && (r[m - 1].y == v.y))
                --m;
            return m;
        }
        else
            return -1;
    }

    /* поиск маршрутного узла в таблице, отсортированной по объектам */
    int route_search_rnode(List<route_item> r,    /* таблица ссылок */
                            Polynode o,  /* полилиния */
                            int contour,
                            int node)   /* идентификаторы узла и его ячейки */
    {
        // Binary search by compare_by_object for the row of polyline o, the given contour and the
        // given vertex index. The probe row sets only those fields, since the comparison reads
        // nothing else. Returns the row index or -1.
        int result;
        int rs = 0;
        int re = r.Count - 1;
        int m = re / 2;

        route_item pt;
        pt = new route_item();
        pt.contour_n = contour;
        pt.owner = o;
        pt.node_n = node;

        result = route_item.compare_by_object(r[m], pt);

        while ((re - rs > 0) && result != 0)
        {
            if (result == -1)
                rs = m + 1;
            else
                re = m - 1;

            m = (rs + re) / 2;
            result = route_item.compare_by_object(r[m], pt);
        }
        if (result == 0)
            return m;
        else
            return -1;
    }


    bool route_exists_coinciding(List<route_item> r,    /* таблица ссылок */
                                  int i)    /* индекс проверяеиой точки */
    {
        // Returns true if any later row at the same position belongs to another polyline or
        // another contour. Scanning only later rows suffices when called on the first row of a
        // run, because any differing owner or contour in the run lies after it.
        for (int k = i + 1; k < r.Count; k++)
        {
            if ((r[i].x != r[k].x) || (r[i].y != r[k].y)) break;
            if ((r[i].owner != r[k].owner) || (r[i].contour_n != r[k].contour_n))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gives node_id to every later item at the same point, also to those of the same contour, so
    /// that a contour passing the point twice (such as a closed ring) keeps one node there.
    /// </summary>
    int route_mark_coinciding(List<route_item> r,    /* таблица ссылок */
                               int i,   /* индекс проверяеиой точки */
                               int node_id) /* номер маршрутного узла */
    {
        // Writes node_id into every later row with the same coordinates and stops at the first row
        // at a different position; it returns 0 in every case.
        for (int k = i + 1; k < r.Count; k++)
        {
            if ((r[i].x != r[k].x) || (r[i].y != r[k].y)) break;
            route_item it = r[k];
            it.node_id = node_id;
            r[k] = it;
        }
        return 0;
    }

    /* расстояние в метрах между двумя точками, заданными индексами */
    static double rnode_distance(VertexList c,
                                int n1, int n2)
    {
        // Length along the contour from vertex n1 to n2, summing the spherical distance of each
        // segment between them; it is 0 when n1 is not below n2. Example: n1 = 2 and n2 = 4 add
        // segments 2-3 and 3-4.
        double result = 0;

        for (; n1 < n2; n1++)
        {
            result += mpw_math.spheric_distance(c.vertex[n1], c.vertex[n1 + 1]);
        }
        return result;
    }

    static int route_look_for_point(route_item r,
                                    Vertex v)
    {
        // Searches the contour outward from the row's own vertex, one step back and then one
        // forward per round. It returns the nearest vertex index with v's exact coordinates, the
        // backward one first at equal distance, or -1 if none. The row's own vertex is never
        // compared.
        int thr = r.node_n - 1;
        int fwr = r.node_n + 1;
        int break_p;

        VertexList contour = r.owner.contour[r.contour_n];

        break_p = contour.num_vertices;

        // walk backward and forward till the node is found
        while (thr >= 0 || fwr < break_p)
        {
            if (thr >= 0)
            {
                if (contour.vertex[thr].x == v.x && contour.vertex[thr].y == v.y)
                    return thr;
                --thr;
            }
            if (fwr < break_p)
            {
                if (contour.vertex[fwr].x == v.x && contour.vertex[fwr].y == v.y)
                    return fwr;
                ++fwr;
            }
        }
        return -1;
    }
}
}
