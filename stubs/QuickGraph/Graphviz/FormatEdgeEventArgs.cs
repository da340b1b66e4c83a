// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet).
using System;
using QuickGraph.Graphviz.Dot;

namespace QuickGraph.Graphviz
{
    public class FormatEdgeEventArgs<TVertex, TEdge> : EventArgs
    {
        private GraphvizEdge pEdgeFormatter;

        public FormatEdgeEventArgs(GraphvizEdge edgeFormatter)
        {
            pEdgeFormatter = edgeFormatter;
        }

        public GraphvizEdge EdgeFormatter { get { return pEdgeFormatter; } }
    }
}
