// Stand-in for QuickGraph 3.6 (not served by NuGet): hands on to QuikGraph 2.5.0, its successor.
namespace QuickGraph.Algorithms
{
    public static class AlgorithmExtensions
    {
        public static bool IsDirectedAcyclicGraph<TVertex, TEdge>(this QuikGraph.IVertexListGraph<TVertex, TEdge> graph)
            where TEdge : QuikGraph.IEdge<TVertex>
        {
            return QuikGraph.Algorithms.AlgorithmExtensions.IsDirectedAcyclicGraph(graph);
        }
    }
}
