// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet).
namespace QuickGraph.Graphviz.Dot
{
    public enum GraphvizEdgeDirection
    {
        Forward,
        None
    }
}
