/*
 * A List<T> whose RemoveAt runs in constant time by moving the last element into the freed slot,
 * so element order is not kept.
 */
using System;
using System.Collections.Generic;

namespace mp.wiz
{
    public class FastRemoveList<T>:List<T>
    {
        public FastRemoveList()
        {
        }

        public FastRemoveList(int cap) : base(cap)
        {
        }

        public new void RemoveAt(int index)
        {
            int last;
            last = this.Count-1;
            if (last != index)
            {
                this[index] = this[last];
            }
            base.RemoveAt(last);
            // Capacity is trimmed once the list is at most half full, e.g. 8 elements in a
            // capacity of 16.
            if (this.Count * 2 <= this.Capacity)
            {
                this.TrimExcess();
            }
        }

        public new FastRemoveList<T> GetRange(Int32 start, Int32 len)
        {
            FastRemoveList<T> ret = new FastRemoveList<T>(len);
            for (int i = start; i < start + len; i++)
                ret.Add(this[i]);
            return ret;
        }

    }

}
