/*
 * Plain struct holding three node ints, two road ints, a level and a flag.
 */
namespace mp.wiz
{
    public struct mpw_restrict
    {
        public int nodes0;
        public int nodes1;
        public int nodes2;
        public int roads0;
        public int roads1;

        public int level;
        public bool start;
    }
}
