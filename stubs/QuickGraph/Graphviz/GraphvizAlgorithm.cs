// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet): writes the graph as DOT text.
using System;
using System.Collections.Generic;
using System.Text;
using QuickGraph.Graphviz.Dot;

namespace QuickGraph.Graphviz
{
    public class GraphvizAlgorithm<TVertex, TEdge>
        where TEdge : QuikGraph.IEdge<TVertex>
    {
        private QuikGraph.IEdgeListGraph<TVertex, TEdge> pGraph;

        public GraphvizAlgorithm(QuikGraph.IEdgeListGraph<TVertex, TEdge> graph)
        {
            pGraph = graph;
        }

        public event EventHandler<FormatVertexEventArgs<TVertex>> FormatVertex;
        public event EventHandler<FormatEdgeEventArgs<TVertex, TEdge>> FormatEdge;

        public void Generate(FileDotEngine dotEngine, string outputFileName)
        {
            Dictionary<TVertex, int> ids = new Dictionary<TVertex, int>();
            StringBuilder dot = new StringBuilder();
            dot.AppendLine("digraph G {");

            foreach (TVertex vertex in pGraph.Vertices)
            {
                ids.Add(vertex, ids.Count);
                GraphvizVertex vertexFormatter = new GraphvizVertex();
                if (FormatVertex != null)
                {
                    FormatVertex(this, new FormatVertexEventArgs<TVertex>(vertex, vertexFormatter));
                }
                dot.Append(ids[vertex]);
                if (vertexFormatter.Label != null)
                {
                    dot.Append(" [label=\"" + vertexFormatter.Label.Replace("\"", "\\\"") + "\"]");
                }
                dot.AppendLine(";");
            }

            foreach (TEdge edge in pGraph.Edges)
            {
                GraphvizEdge edgeFormatter = new GraphvizEdge();
                if (FormatEdge != null)
                {
                    // These event args carry only the formatter and not the edge, unlike
                    // QuickGraph's, which also hold the edge.
                    FormatEdge(this, new FormatEdgeEventArgs<TVertex, TEdge>(edgeFormatter));
                }
                dot.Append(ids[edge.Source] + " -> " + ids[edge.Target]);
                // Only the label and a None direction are written, and other formatter settings
                // are ignored, unlike QuickGraph.
                if (edgeFormatter.Dir == GraphvizEdgeDirection.None)
                {
                    dot.Append(" [dir=none]");
                }
                dot.AppendLine(";");
            }

            dot.AppendLine("}");
            dotEngine.Run(dot.ToString(), outputFileName);
        }
    }
}
