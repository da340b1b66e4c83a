// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet).
namespace QuickGraph.Graphviz.Dot
{
    public class GraphvizVertex
    {
        private string pLabel;

        public string Label
        {
            get { return pLabel; }
            set { pLabel = value; }
        }
    }
}
