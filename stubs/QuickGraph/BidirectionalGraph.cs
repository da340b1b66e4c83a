// Stand-in for QuickGraph 3.6 (not served by NuGet): hands on to QuikGraph 2.5.0, its successor.
namespace QuickGraph
{
    public class BidirectionalGraph<TVertex, TEdge> : QuikGraph.BidirectionalGraph<TVertex, TEdge>
        where TEdge : QuikGraph.IEdge<TVertex>
    {
        public BidirectionalGraph()
        {
        }

        public BidirectionalGraph(bool allowParallelEdges)
            : base(allowParallelEdges)
        {
        }
    }
}
