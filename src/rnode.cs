/*
 * Routing node pair whose ordering uses nodeord only, ignoring nodeid.
 */
using System;

namespace mp.wiz
{
	public struct rnode : System.IComparable
	{
		public int nodeid, nodeord;

		public int CompareTo(object obj)
		{
			rnode other = (rnode)obj;
			if (this.nodeord < other.nodeord)
			{
				return -1;
			}
			if (this.nodeord > other.nodeord)
			{
				return 1;
			}
			return 0;
		}
	}
}
