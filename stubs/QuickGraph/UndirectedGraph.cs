// Stand-in for QuickGraph 3.6 (not served by NuGet): hands on to QuikGraph 2.5.0, its successor.
namespace QuickGraph
{
    public class UndirectedGraph<TVertex, TEdge> : QuikGraph.UndirectedGraph<TVertex, TEdge>
        where TEdge : QuikGraph.IEdge<TVertex>
    {
    }
}
