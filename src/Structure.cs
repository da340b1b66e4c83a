/*
 * Bundles a directed graph over states with a name and a score, and offers static helpers that
 * write a graph as a Graphviz dot file under pathPrefix/dot and then start the circo layout
 * program to render it as a PNG in pathPrefix. Factor collects these structures and orders them by
 * Score.
 */
using System;
using QuickGraph;
using QuickGraph.Graphviz;
using System.Diagnostics;
using QuickGraph.Graphviz.Dot;
using System.IO;

namespace SL
{
    class Structure
    {
        private BidirectionalGraph<State, Edge<State>> pGraph;
        public BidirectionalGraph<State, Edge<State>> Graph { 
            get { return pGraph; } 
            set { pGraph = value; } 
        }

        private double pScore; // higher score, better structure
        public double Score 
        { 
            get { return pScore; } 
            set { pScore = value; } 
        }

        private String pName;
        public String Name
        {
            get { return pName; }
            set { pName = value; }
        }

        public Structure()
        {
            pGraph = new BidirectionalGraph<State, Edge<State>>();
        }
        /// <summary>
        /// Null graphs are rejected here and in the three-argument constructor; the parameterless
        /// one starts with an empty graph.
        /// </summary>
        public Structure(BidirectionalGraph<State, Edge<State>> graph)
        {
            if (graph == null)
            {
                throw new ArgumentNullException();
            }
            pGraph = graph;
        }
        public Structure(String name, BidirectionalGraph<State, Edge<State>> graph, double score)
        {
            if (graph == null)
            {
                throw new ArgumentNullException();
            }
            pName = name;
            pGraph = graph;
            pScore = score;
        }



        /*
         *  Graph Drawing methods
         * */
        private static void FormatVertex(object sender, FormatVertexEventArgs<State> e)
        {
            // Labels each vertex with its state's name.
            e.VertexFormatter.Label = e.Vertex.Name;
        }
        private static void FormatEdge(object sender, FormatEdgeEventArgs<State, Edge<State>> e)
        {
            // Draws edges without arrowheads; only DrawUndirectedGraph hooks this handler.
            e.EdgeFormatter.Dir = GraphvizEdgeDirection.None;
        }
        /// <summary>
        /// The dot directory is created only when missing, and a failure there is ignored; any
        /// later error, from writing the dot file or starting circo, is caught and printed instead
        /// of thrown. circo is started without waiting, so the PNG may not exist yet when this
        /// returns.
        /// </summary>
        public static void DrawDAG(BidirectionalGraph<State, Edge<State>> graph, String pathPrefix, String filename)
        {
            try
            {
                if (!Directory.Exists(pathPrefix + "/dot"))
                    try { Directory.CreateDirectory(pathPrefix + "/dot"); }
                    catch { }
                GraphvizAlgorithm<State, Edge<State>> graphviz =
                    new GraphvizAlgorithm<State, Edge<State>>(graph);
                graphviz.FormatVertex += FormatVertex;
                graphviz.Generate(new FileDotEngine(), pathPrefix  + "/dot/" + filename);
                // circo reads pathPrefix/dot/filename.dot and writes pathPrefix/filename.png, so
                // the Generate call's output must end up at that .dot path.
                Process.Start("circo", "-Tpng -o \"" + pathPrefix + "/" + filename + ".png\" \"" + pathPrefix + "/dot/" + filename + ".dot\"");
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
        }

        public static void DrawUndirectedGraph(UndirectedGraph<State, Edge<State>> graph, String pathPrefix, String filename)
        {
            try
            {
                if (!Directory.Exists(pathPrefix + "/dot"))
                    try { Directory.CreateDirectory(pathPrefix + "/dot"); }
                    catch { }
                GraphvizAlgorithm<State, Edge<State>> graphviz =
                    new GraphvizAlgorithm<State, Edge<State>>(graph);
                graphviz.FormatVertex += FormatVertex;
                // Unlike DrawDAG, edges are also formatted here, with no direction, so the drawing
                // shows the graph as undirected.
                graphviz.FormatEdge += FormatEdge;
                graphviz.Generate(new FileDotEngine(), pathPrefix  + "/dot/" + filename);
                Process.Start("circo", "-Tpng -o \"" + pathPrefix + "/" + filename + ".png\" \"" + pathPrefix + "/dot/" + filename + ".dot\"");
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
        }

    }
}
