/*
 * Enumerates four set operations: difference, intersection, exclusive-or and union.
 */
namespace mp.wiz
{
    public enum GpcOperation { Difference, Intersection, XOr, Union };
}
