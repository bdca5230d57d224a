/*
 * Writes points of interest as a sectioned text list: one [type] header per distinct Type extra,
 * in sorted order, each followed by one "label; x; y" line per point of that type. Points lacking
 * a Type or Label extra are left out. When no point has a Type, no writer is created and the
 * stream is left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp.wiz
{
    class MagellanWriter
    {
        /**
     * We have .pois -> write them in groups by type
     */
        public static void mpw_write_magellan(mpw_store store, Stream f)
        {
            List<string> list = new List<string>();
            int i;
            bool was;
            string type;
            string label;
            int wrote_pois = 0;

            // get distinct types
            for (i = 0; i < store.num_pois; i++)
            {
                // Collects distinct Type values in first-seen order; points without one are not
                // counted.
                type = store.pois[i].GetExtra("Type");
                if (type != null)
                {
                    if (!list.Contains(type))
                    {
                        list.Add(type);
                    }
                }
            }


            if (list.Count > 0)
            {
                // Sorting here fixes the order in which sections are written.
                list.Sort();

                StreamWriter stw = new StreamWriter(f, Control.GetEncoding());

                for (i = 0; i < list.Count; i++)
                {
                    // was makes the header appear once per type, and only when a labeled point of
                    // that type exists.
                    was = false;
                    for (int j = 0; j < store.num_pois; j++)
                    {
                        type = store.pois[j].GetExtra("Type");
                        label = store.pois[j].GetExtra("Label");
                        if (label != null && type != null)
                        {
                            if (list[i].Equals(type))
                            {
                                wrote_pois++;
                                if (!was)
                                {
                                    // wrote_pois counts points across all types, so a blank line
                                    // goes before every header except the first one written.
                                    if (wrote_pois != 1)
                                        stw.Write("\n");
                                    stw.Write("[" + list[i] + "]\n");
                                    was = true;
                                }
                                stw.Write(label + "; ");
                                Point p = store.pois[j];
                                // Writes x then y with six decimals, every '.' turned into ','.
                                // For example, 14.5 and 50.1 give "14,500000; 50,100000".
                                stw.Write((p.position.x.ToString("F6") + "; " + p.position.y.ToString("F6")).Replace('.', ','));
                                stw.Write("\n");
                            }
                        }

                    }
                }
                // Closing the writer also closes f.
                stw.Close();
            }
        }
    }
}
