// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet).
namespace QuickGraph.Graphviz.Dot
{
    public class GraphvizEdge
    {
        private GraphvizEdgeDirection pDir;

        public GraphvizEdgeDirection Dir
        {
            get { return pDir; }
            set { pDir = value; }
        }
    }
}
