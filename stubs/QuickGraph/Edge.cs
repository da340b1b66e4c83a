// Stand-in for QuickGraph 3.6 (not served by NuGet): hands on to QuikGraph 2.5.0, its successor.
namespace QuickGraph
{
    public class Edge<TVertex> : QuikGraph.Edge<TVertex>
    {
        public Edge(TVertex source, TVertex target)
            : base(source, target)
        {
        }
    }
}
