/*
 * Lists three kinds of edge move: add, remove or reverse an edge.
 */
namespace SL
{
    enum GreedySearchAction
    {
        Add,
        Remove,
        Reverse
    }
}
