/*
 * Keeps objects in separate lists by kind: points, polylines and polygons form the operation set,
 * and others holds the rest. The store also keeps the headers, restricts and three presence flags.
 * Adding and removing dispatch on the object's kind. Removal goes through FastRemoveList.RemoveAt,
 * so the last object of that list takes over the removed index. The *_safe members lock on the
 * store itself while the plain ones take no lock. split_by_levels moves objects out into one store
 * per level, and join_store appends another store's contents back.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
    /* Holds objects. Operation set and store set are different fields
     * of the same structure. Header can be placed in either.
    *  The struct also stores informations about the file itself. 
    *  In each struct there can be no more than one mpw_store_t structure for
    *  one level. */
    public class mpw_store
    {

        FastRemoveList<Point> Ppois;
        FastRemoveList<Polynode> Ppolylines;
        FastRemoveList<Polynode> Ppolygons;
        FastRemoveList<MpwObject> Pothers;
        /// <summary>
        /// ToString reports header with the operation set and header_filtered with the store set.
        /// </summary>
        public MpwObject header;
        public MpwObject header_filtered;
        public List<mpw_restrict> restricts;
        /// <summary>
        /// Each flag is cleared by its matching remove method, copied to every level store by
        /// split_by_levels, and OR-ed in by join_store.
        /// </summary>
        public bool routing_exists;
        public bool externalinfo_exists;
        public bool dontdropskey_exists;

        public FastRemoveList<Point> pois { get { return Ppois; } set { Ppois = value; } }
        public FastRemoveList<Polynode> polylines { get { return Ppolylines; } set { Ppolylines = value; } }
        public FastRemoveList<Polynode> polygons { get { return Ppolygons; } set { Ppolygons = value; } }
        public FastRemoveList<MpwObject> others { get { return Pothers; } set { Pothers = value; } }


        public int num_pois { get { return Ppois.Count; } }
        public int num_polylines { get { return Ppolylines.Count; } }
        public int num_polygons { get { return Ppolygons.Count; } }
        public int num_others { get { return Pothers.Count; } }

        /// <summary>
        /// Reads under lock(this), so a count taken here can be stale by the time it is used if
        /// another thread adds or removes meanwhile.
        /// </summary>
        public int num_pois_safe { get { lock (this) { return Ppois.Count; } } }
        public int num_polylines_safe { get { lock (this) { return Ppolylines.Count; } } }
        public int num_polygons_safe { get { lock (this) { return Ppolygons.Count; } } }
        public int num_others_safe { get { lock (this) { return Pothers.Count; } } }

        /// <summary>
        /// Index reads under the same lock as mpw_store_add_safe and mpw_store_remove_safe; an
        /// out-of-range index still throws.
        /// </summary>
        public Point get_point_safe(int i) { lock (this) { return pois[i]; } }
        public Polynode get_polyline_safe(int i) { lock (this) { return polylines[i]; } }
        public Polynode get_polygon_safe(int i) { lock (this) { return polygons[i]; } }


        public int num_restricts { get { return restricts.Count; } }

        /// <summary>
        /// Bounds of one kind, grown from Bounds(true) by every object of that kind. For
        /// KIND_POLYNODE or an unknown kind the count is 0, so the start value is returned.
        /// </summary>
        public Bounds bounds(int kind)
        {
            int n = mpw_object_get_kind_number(kind);
            Bounds ret = new Bounds(true);
            for (int i = 0; i < n; i++)
            {
                MpwObject o = mpw_object_get_object(kind, i);
                ret.Extend(o.bounds);
            }
            return ret;
        }
        /// <summary>
        /// Covers the kinds listed in MpwObject.REAL_KINDS; bounds_others gives the others list
        /// separately.
        /// </summary>
        public Bounds bounds()
        {
            Bounds ret = new Bounds(true);
            foreach (int i in MpwObject.REAL_KINDS)
            {
                ret.Extend(bounds(i));
            }
            return ret;
        }
        public Bounds bounds_others()
        {
            Bounds ret = new Bounds(true);
            for (int i = 0; i < others.Count; i++)
            {
                ret.Extend(others[i].bounds);
            }
            return ret;
        }

        public mpw_store()
        {
            Ppois = new FastRemoveList<Point>();
            Ppolylines = new FastRemoveList<Polynode>();
            Ppolygons = new FastRemoveList<Polynode>();
            Pothers = new FastRemoveList<MpwObject>();

            header = null;
            header_filtered = null;

            restricts = new List<mpw_restrict>();

            routing_exists = false;
            dontdropskey_exists = false;
            externalinfo_exists = false;
        }

        public void mpw_store_add_safe(MpwObject o)
        {
            lock(this) { mpw_store_add(o); }
        }

        /// <summary>
        /// Only point, polyline and polygon kinds are accepted; any other kind throws, and such
        /// objects go through mpw_store_add_other instead. The casts throw if the object's type
        /// does not match its kind.
        /// </summary>
        public void mpw_store_add(MpwObject o)
        {
            switch (o.kind)
            {
                case MpwObject.POI_INT:
                    Ppois.Add((Point)o);
                    break;
                case MpwObject.POLYLINE_INT:
                    Ppolylines.Add((Polynode)o);
                    break;
                case MpwObject.POLYGON_INT:
                    Ppolygons.Add((Polynode)o);
                    break;
                default:
                    throw new System.Exception("mpw_store_add: unknown kind:" + o.kind);
            }
        }

        public MpwObject mpw_store_remove_safe(sbyte kind, int i)
        {
            lock (this) { return mpw_store_remove(kind, i); };
        }

        /// <summary>
        /// Returns null for an unknown kind or for an index at or past the end. On success the
        /// removed object is returned, and the list's former last object now sits at index i. A
        /// loop that removes as it goes must therefore re-check index i instead of advancing.
        /// </summary>
        public MpwObject mpw_store_remove(sbyte kind, int i)
        {
            MpwObject ret = null;
            switch (kind)
            {
                case MpwObject.POI_INT:
                    if (Ppois.Count <= i)
                    {
                        return null;
                    }
                    ret = Ppois[i];
                    Ppois.RemoveAt(i);
                    break;
                case MpwObject.POLYLINE_INT:
                    if (Ppolylines.Count <= i)
                    {
                        return null;
                    }
                    ret = Ppolylines[i];
                    Ppolylines.RemoveAt(i);
                    break;
                case MpwObject.POLYGON_INT:
                    if (Ppolygons.Count <= i)
                    {
                        return null;
                    }
                    ret = Ppolygons[i];
                    Ppolygons.RemoveAt(i);
                    break;
                default:
                    break;
            }
            return ret;
        }

        public void mpw_store_add_other(MpwObject o)
        {
            Pothers.Add(o);
        }

        /// <summary>
        /// Out-of-range indices are ignored; as in mpw_store_remove, the last object moves into
        /// index i.
        /// </summary>
        public void mpw_store_remove_other(int i)
        {
            if (Pothers.Count <= i)
            {
                return;
            }
            Pothers.RemoveAt(i);
        }

        /// <summary>
        /// Clears restricts and calls RemoveRnodes on polylines only; points and polygons are not
        /// visited.
        /// </summary>
        public void mpw_store_remove_rnodes()
        {
            restricts.Clear();
            restricts.TrimExcess();
            foreach (Polynode p in polylines)
            {
                p.RemoveRnodes();
            }
            routing_exists = false;
        }

        /// <summary>
        /// As with routing, only polylines are visited before the flag is cleared.
        /// </summary>
        public void mpw_store_remove_externals()
        {
            foreach (Polynode p in polylines)
            {
                p.RemoveExternals();
            }
            externalinfo_exists = false;
        }

        public void mpw_store_remove_dontdrops()
        {
            foreach (Polynode p in polylines)
            {
                p.RemoveDontdrops();
            }
            dontdropskey_exists = false;
        }

        /// <summary>
        /// Clears one main list without trimming its capacity; any other kind, OTHER_INT included,
        /// does nothing.
        /// </summary>
        public void mpw_store_free_kind(int k)
        {
            if (k == MpwObject.POI_INT)
            {
                Ppois.Clear();
            }
            else if (k == MpwObject.POLYLINE_INT)
            {
                Ppolylines.Clear();
            }
            else if (k == MpwObject.POLYGON_INT)
            {
                Ppolygons.Clear();
            }
        }

        /// <summary>
        /// Empties and trims the three main lists and drops both headers, but leaves others and
        /// restricts.
        /// </summary>
        public void mpw_store_free_containers()
        {
            Ppois.Clear();
            Ppois.TrimExcess();
            Ppolylines.Clear();
            Ppolylines.TrimExcess();
            Ppolygons.Clear();
            Ppolygons.TrimExcess();

            header = null;
            header_filtered = null;
        }

        /// <summary>
        /// Nulls each slot, then clears and trims the three lists; headers, others and restricts
        /// stay.
        /// </summary>
        public void mpw_store_free_operation_set()
        {
            for (int i = 0; i < num_pois; i++)
            {
                Ppois[i] = null;
            }
            for (int i = 0; i < num_polylines; i++)
            {
                Ppolylines[i] = null;
            }
            for (int i = 0; i < num_polygons; i++)
            {
                Ppolygons[i] = null;
            }

            Ppois.Clear();
            Ppois.TrimExcess();
            Ppolylines.Clear();
            Ppolylines.TrimExcess();
            Ppolygons.Clear();
            Ppolygons.TrimExcess();

        }

        /// <summary>
        /// Frees the operation set, then others and restricts; the headers survive, and
        /// mpw_store_free adds dropping them.
        /// </summary>
        public void mpw_store_only_free()
        {
            mpw_store_free_operation_set();

            for (int i = 0; i < num_pois; i++)
            {
                Pothers[i] = null;
            }
            Pothers.Clear();
            Pothers.TrimExcess();

            restricts.Clear();
            restricts.TrimExcess();

        }

        public void mpw_store_free()
        {
            mpw_store_only_free();

            header = null;
            header_filtered = null;

        }

        /// <summary>
        /// Takes the level of the first object found, searching points, then polylines, then
        /// polygons. Returns true at the first object on another level. An empty store gives false.
        /// </summary>
        public bool mpw_store_has_more_levels()
        {
            int i;
            int l = -1;

            if (num_pois > 0)
            {
                l = Ppois[0].level;
            }
            else if (num_polylines > 0)
            {
                l = Ppolylines[0].level;
            }
            else if (num_polygons > 0)
            {
                l = Ppolygons[0].level;
            }
            if (l == -1)
            {
                return false;
            }

            for (i = 0; i < num_pois; i++)
            {
                if (Ppois[i].level != l) return true;
            }
            for (i = 0; i < num_polylines; i++)
            {
                if (Ppolylines[i].level != l) return true;
            }
            for (i = 0; i < num_polygons; i++)
            {
                if (Ppolygons[i].level != l) return true;
            }
            return false;
        }

        /// <summary>
        /// Puts each object into the store for its level, creating that store on first use; the
        /// objects stay in this list until the caller clears it.
        /// </summary>
        void mpw_store_split_by_levels<T>(FastRemoveList<T> list, Dictionary<sbyte, mpw_store> stores) where T:MpwObject
        {

            foreach (T m in list)
            {
                mpw_store s = null;
                stores.TryGetValue(m.level, out s);
                if (s == null)
                {
                    s = new mpw_store();
                    stores.Add(m.level, s);
                }
                s.mpw_store_add(m);
            }
        }

        /// <summary>
        /// Moves the three main lists out by level and leaves them empty; others and the headers
        /// stay here. A restrict goes to the store for its level if the dictionary holds one after
        /// the objects are placed; otherwise it stays here. The three flags are copied to every
        /// store in the dictionary, including stores it held before the call.
        /// </summary>
        public void mpw_store_split_by_levels(Dictionary<sbyte, mpw_store> stores)
        {
            mpw_store_split_by_levels<Point>(Ppois, stores);
            Ppois.Clear();

            mpw_store_split_by_levels(Ppolylines, stores);
            Ppolylines.Clear();

            mpw_store_split_by_levels(Ppolygons, stores);
            Ppolygons.Clear();

            // routing data goes with the level it belongs to, and comes back with the join
            List<mpw_restrict> kept = new List<mpw_restrict>();
            foreach (mpw_restrict r in restricts)
            {
                mpw_store ls;
                if (stores.TryGetValue((sbyte)r.level, out ls))
                {
                    ls.restricts.Add(r);
                }
                else
                {
                    kept.Add(r);
                }
            }
            restricts = kept;
            foreach (mpw_store ls in stores.Values)
            {
                ls.routing_exists = routing_exists;
                ls.externalinfo_exists = externalinfo_exists;
                ls.dontdropskey_exists = dontdropskey_exists;
            }
        }

        /// <summary>
        /// Raises capacity once to the combined count, so the appends below do not reallocate
        /// repeatedly.
        /// </summary>
        void mpw_store_join_store<T>(FastRemoveList<T> list, FastRemoveList<T> other) where T:MpwObject
        {
            if (list.Count + other.Count > list.Capacity)
            {
                list.Capacity = list.Count + other.Count;
            }

            foreach(T m in other)
            {
                list.Add(m);
            }
        }

        /// <summary>
        /// Appends all four lists and the restricts of other and ORs its flags in. other itself is
        /// not emptied, so both stores then hold the same objects.
        /// </summary>
        public void mpw_store_join_store(mpw_store other)
        {
            mpw_store_join_store<Point>(Ppois, other.Ppois);
            mpw_store_join_store<Polynode>(Ppolylines, other.Ppolylines);
            mpw_store_join_store<Polynode>(Ppolygons, other.Ppolygons);
            mpw_store_join_store<MpwObject>(Pothers, other.Pothers);

            restricts.AddRange(other.restricts);
            routing_exists |= other.routing_exists;
            externalinfo_exists |= other.externalinfo_exists;
            dontdropskey_exists |= other.dontdropskey_exists;
        }

        /// <summary>
        /// Empties the three main lists but keeps their capacity, as well as others, restricts,
        /// headers and flags.
        /// </summary>
        public void mpw_store_remove_objects()
        {
            Ppois.Clear();
            Ppolylines.Clear();
            Ppolygons.Clear();
        }

        public override string ToString()
        {
            return "   |operation set: points:" + num_pois + ", polylines:" +
                           num_polylines + ", polygons:" + num_polygons + "  " +
                           ((header != null) ? "(+header)" : "") + "\n   |store set:" +
                           num_others + " objects  " + ((header_filtered != null) ?
                                                          "(+header)" : "") + "\n";
        }
        /// <summary>
        /// Smallest distance from p over all main objects, or Double.MaxValue for an empty store.
        /// Polygon results compete by absolute value, and the result takes the sign of the polygon
        /// that set the current minimum. Example: a polyline at 5 and a polygon at -3 give -3,
        /// while a point at 2 and the same polygon give 2.
        /// </summary>
        public double Distance(Vertex p)
        {
            int i;
            double sign = 1;
            double r;
            double ret = Double.MaxValue;
            for (i = 0; i < pois.Count; i++)
            {
                ret = Math.Min(ret, pois[i].Distance(p, false));
            }
            for (i = 0; i < polylines.Count; i++)
            {
                ret = Math.Min(ret, polylines[i].Distance(p, false));
            }
            for (i = 0; i < polygons.Count; i++)
            {
                r = polygons[i].Distance(p, false);
                if (ret > Math.Abs(r))
                {
                    ret = Math.Abs(r);
                    if (r < 0)
                    {
                        sign = -1;
                    }
                    else sign = 1;
                }
            }

            return sign * ret;
        }

        /// <summary>
        /// Count of objects of one kind; KIND_POLYNODE and unknown kinds give 0.
        /// </summary>
        public int mpw_object_get_kind_number(int kind)
        {
            int n=0;

            switch (kind)
            {
                case MpwObject.POI_INT:
                    n = pois.Count;
                    break;
                case MpwObject.POLYLINE_INT:
                    n = polylines.Count;
                    break;
                case MpwObject.POLYGON_INT:
                    n = polygons.Count;
                    break;
                case MpwObject.OTHER_INT:
                    n = others.Count;
                    break;
                case MpwObject.KIND_POLYNODE:
                    break;
                default:
                    break;
            }
            return n;
        }

        /// <summary>
        /// Returns null for KIND_POLYNODE and unknown kinds; a bad index throws. The sbyte overload
        /// below behaves the same and is chosen when the caller passes an sbyte.
        /// </summary>
        public MpwObject mpw_object_get_object(int kind, int index)
        {
            MpwObject ret = null;

            switch (kind)
            {
                case MpwObject.POI_INT:
                    ret = pois[index];
                    break;
                case MpwObject.POLYLINE_INT:
                    ret = polylines[index];
                    break;
                case MpwObject.POLYGON_INT:
                    ret = polygons[index];
                    break;
                case MpwObject.OTHER_INT:
                    ret = others[index];
                    break;
                case MpwObject.KIND_POLYNODE:
                    break;
                default:
                    break;

            }
            return ret;

        }
        /// <summary>
        /// Only the three main kinds are handled; any other kind is ignored, and the casts throw if
        /// o's type does not match the kind.
        /// </summary>
        public void mpw_object_set_object(sbyte kind, int index, MpwObject o)
        {

            switch (kind)
            {
                case MpwObject.POI_INT:
                    pois[index] = (Point)o;
                    break;
                case MpwObject.POLYLINE_INT:
                    polylines[index] = (Polynode)o;
                    break;
                case MpwObject.POLYGON_INT:
                    polygons[index] = (Polynode)o;
                    break;
                case MpwObject.KIND_POLYNODE:
                    break;
                default:
                    break;

            }
        }
        public MpwObject mpw_object_get_object(sbyte kind, int index)
        {
            MpwObject ret = null;

            switch (kind)
            {
                case MpwObject.POI_INT:
                    ret = pois[index];
                    break;
                case MpwObject.POLYLINE_INT:
                    ret = polylines[index];
                    break;
                case MpwObject.POLYGON_INT:
                    ret = polygons[index];
                    break;
                case MpwObject.OTHER_INT:
                    ret = others[index];
                    break;
                case MpwObject.KIND_POLYNODE:
                    break;
                default:
                    break;

            }
            return ret;

        }
        /// <summary>
        /// Sends the same text as ToString through mpw_msgs.msg.
        /// </summary>
        public void msg()
        {
            mpw_msgs.msg("   |operation set: points:" + num_pois + ", polylines:" +
                           num_polylines + ", polygons:" + num_polygons + "  " +
                           ((header != null) ? "(+header)" : "") + "\n   |store set:" +
                           num_others + " objects  " + ((header_filtered != null) ?
                                                          "(+header)" : "") + "\n");

        }

    }
}
