// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet).
using System;
using QuickGraph.Graphviz.Dot;

namespace QuickGraph.Graphviz
{
    public class FormatVertexEventArgs<TVertex> : EventArgs
    {
        private TVertex pVertex;
        private GraphvizVertex pVertexFormatter;

        public FormatVertexEventArgs(TVertex vertex, GraphvizVertex vertexFormatter)
        {
            pVertex = vertex;
            pVertexFormatter = vertexFormatter;
        }

        public TVertex Vertex { get { return pVertex; } }
        public GraphvizVertex VertexFormatter { get { return pVertexFormatter; } }
    }
}
