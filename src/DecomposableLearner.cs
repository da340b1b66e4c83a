/*
 * Learns a directed acyclic graph over the states of one Factor, either by greedy score-based
 * search or by the PC independence-test procedure. The greedy search starts from an empty or
 * random DAG. It repeatedly applies the single edge addition, removal or reversal with the highest
 * whole-graph score, which is the sum of the xICNodeScore values of all nodes, and stops when no
 * change raises the score. PC starts from a complete undirected skeleton and deletes edges whose
 * endpoints pass a G-test of conditional independence at the 0.05 level. It then directs the
 * surviving edges through v-structures, through propagation away from those colliders, and by
 * avoiding cycles. Both paths log to the shared StreamWriter, request drawings under the
 * score-type/factor path prefix and call the progress delegate, and StructureFound is only set
 * once SearchForModelByGreed or PC has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using QuickGraph;
using QuickGraph.Algorithms;
using QuickGraph.Algorithms.Search;
using QuickGraph.Graphviz;
using QuickGraph.Graphviz.Dot;

namespace SL
{
    /// <summary>
    /// Holds one factor's data plus the shared log writer, random source and score type, and
    /// exposes the two learning entry points that store their result in pStructureFound.
    /// </summary>
    internal class DecomposableLearner
    {
        /// <summary>
        /// Significance level for the G-test in IsDSeparated: a pair is treated as independent when
        /// the p-value is strictly greater than this.
        /// </summary>
        private const double pValueThreshold = 0.05;

        private ScoreFunctionType pScoreFunctionType;
        /// <summary>
        /// Set in the constructor to "&lt;score type&gt;/&lt;factor name&gt;" and passed to every
        /// DrawDAG and DrawUndirectedGraph call.
        /// </summary>
        private string pPathPrefix = "";
        private ProgressDelegate pProgressDelegate;
        /// <summary>
        /// Source of states, configurations, contingency tables and CMI values; validated non-null
        /// and non-empty in the constructor.
        /// </summary>
        private Factor pFactor;
        /// <summary>
        /// Stays null until SearchForModelByGreed or PC runs, and PC sets it back to null when
        /// directing the edges fails.
        /// </summary>
        private Structure pStructureFound;
        /// <summary>
        /// Receives the whole textual trace of both searches; GreedySearch and PC flush it after
        /// each accepted step so partial logs survive.
        /// </summary>
        private StreamWriter pStreamWriter;
        private int pNumberOfRandomStartingStructures = 1;
        /// <summary>
        /// Drives both the random starting structure and the coin flip PC uses for edges whose two
        /// directions are equally acceptable, so a seeded Random makes runs repeatable.
        /// </summary>
        private Random pRandom;
        private string pNamePrefix;
        /// <summary>
        /// Base-2 logarithm of the configuration count, computed once because every BIC penalty in
        /// xICNodeScore needs it.
        /// </summary>
        private double pLogN;

        /// <summary>
        /// Fails fast with ArgumentNullException for a null delegate, factor, writer or Random, and
        /// with ArgumentException when the factor has no states or no configurations; namePrefix is
        /// stored as given.
        /// </summary>
        public DecomposableLearner(
            ScoreFunctionType scoreFunctionType,
            ProgressDelegate progressDelegate, 
            Factor factor, 
            StreamWriter streamWriter, 
            Random random,
            string namePrefix)
        {
            if (progressDelegate == null)
            {
                throw new ArgumentNullException();
            }

            if (factor == null)
            {
                throw new ArgumentNullException();
            }

            // The null check on factor must come first, because these lines dereference it.
            if (factor.States.Count == 0)
            {
                throw new ArgumentException();
            }

            if (factor.Configurations.Count == 0)
            {
                throw new ArgumentException();
            }

            if (streamWriter == null)
            {
                throw new ArgumentNullException();
            }

            if (random == null)
            {
                throw new ArgumentNullException();
            }

            pScoreFunctionType = scoreFunctionType;
            pProgressDelegate = progressDelegate;
            pStreamWriter = streamWriter;
            pFactor = factor;
            // For example, 1024 configurations give pLogN = 10, so each BIC free parameter costs 5
            // in the score.
            pLogN = Math.Log(pFactor.Configurations.Count, 2);
            pRandom = random;
            pNamePrefix = namePrefix;
            // For example, a BIC run on a factor named F uses "BIC/F" as the prefix for all
            // images.
            pPathPrefix = scoreFunctionType.ToString() + "/" + pFactor.Name;
        }

        /// <summary>
        /// Passes through the factor's state list; its order decides which edges the candidate
        /// loops below generate and the order in which PC visits nodes.
        /// </summary>
        public List<State> States
        {
            get { return pFactor.States; }
        }

        public List<Configuration> Configurations
        {
            get { return pFactor.Configurations; }
        }

        public Structure StructureFound
        {
            get { return pStructureFound; }
        }

        public int NumberOfRandomStartingStructures
        {
            get { return pNumberOfRandomStartingStructures; }
            set { pNumberOfRandomStartingStructures = value; }
        }

        /// <summary>
        /// Returns the base-2 log-likelihood of x given the parent set PS, summed over cells as
        /// count*log2(count/column total), minus an AIC or BIC penalty. For score types other than
        /// AIC and BIC the raw log-likelihood is returned. Because the value depends only on x and
        /// its parents, DAGScore can add node scores together.
        /// </summary>
        private double xICNodeScore(State x, List<State> PS)
        {
            double xicScore = 0;

            // Effective number of states of x: unused states are excluded from the parameter count
            // of the penalty.
            int maxIndexToUse = x.NumberOfStates;
            int modelDegreesOfFreedom = 1;
            if (x.NumberOfUnusedStates > 0)
            {
                maxIndexToUse -= x.NumberOfUnusedStates;
            }

            // no parents
            if (PS.Count == 0)
            {
                // With no parents the likelihood comes from the marginal counts of x, and
                // modelDegreesOfFreedom stays 1. For example, counts [3,1] give
                // 3*log2(0.75)+1*log2(0.25), about -3.245.
                int[] xStateCounts = x.GetStateCounts;
                int sum = 0;

                for (int i = 0; i < xStateCounts.Length; i++)
                {
                    sum += xStateCounts[i];
                }

                for (int i = 0; i < xStateCounts.Length; i++)
                {
                    // Zero cells are skipped, which treats 0*log 0 as 0 and also means an all-zero
                    // column never divides by its zero total.
                    if (xStateCounts[i] > 0)
                    {
                        xicScore += xStateCounts[i] * Math.Log(Convert.ToDouble(xStateCounts[i]) / Convert.ToDouble(sum), 2); 
                    }
                }
            }
            else
            {
                // Number of parent configurations, counting only used states. For example, parents
                // with 3 and 2 used states give 6.
                foreach (State current in PS)
                {
                    modelDegreesOfFreedom *= (current.NumberOfStates - current.NumberOfUnusedStates);
                }

                // the joint configurations of the parents are the columns
                int[,] xAndParentsTable = pFactor.GetContingencyTable(x, PS);

                // Each column is one parent configuration; the counts are normalised by that
                // column's total, giving the conditional likelihood of x within it.
                for (int col = 0; col < xAndParentsTable.GetLength(1); col++)
                {
                    int sum = 0;

                    for (int row = 0; row < xAndParentsTable.GetLength(0); row++)
                    {
                        sum += xAndParentsTable[row, col];
                    }

                    for (int row = 0; row < xAndParentsTable.GetLength(0); row++)
                    {
                        if (xAndParentsTable[row, col] > 0)
                        {
                            xicScore += xAndParentsTable[row, col] * Math.Log(Convert.ToDouble(xAndParentsTable[row, col]) / Convert.ToDouble(sum), 2);
                        }
                    }
                }
            }

            // Penalty is (parent configurations) times (effective states of x minus 1) free
            // parameters.
            switch (pScoreFunctionType)
            {
                case ScoreFunctionType.AIC:
                    // AIC charges 1 per free parameter. For example, x with 3 used states and 6
                    // parent configurations loses 12.
                    xicScore -= modelDegreesOfFreedom * (maxIndexToUse - 1);
                    break;
                case ScoreFunctionType.BIC:
                    // BIC charges 0.5*log2(N) per parameter. With pLogN = 10, the same 12
                    // parameters cost 60.
                    xicScore -= 0.5 * pLogN * modelDegreesOfFreedom * (maxIndexToUse - 1);
                    break;
            }

            return xicScore;
        }

        /// <summary>
        /// Scores a whole graph as the sum of each state's node score, taking a state's parents as
        /// the sources of its incoming edges in S. Every state in States is scored, so S must
        /// contain them all as vertices.
        /// </summary>
        public double DAGScore(BidirectionalGraph<State, Edge<State>> S)
        {
            double score = 0;

            foreach (State x in States)
            {
                List<Edge<State>> incomingEdges = new List<Edge<State>>(S.InEdges(x));

                List<State> PI = new List<State>();

                foreach (Edge<State> e in incomingEdges)
                {
                    PI.Add(e.Source);
                }

                score += xICNodeScore(x, PI);
            }
            return score;
        }

        /// <summary>
        /// The method tries to add, one at a time, each edge in possibleEdges. For each new structure, to the current structure, 
        /// the function asserts if that structure is a DAG. If so, the score of this structure is calculated by a call to DAGScore(...). 
        /// If this is the best choice so far, the method stores this DAT and score. When no edges are possible or all possibles are tried out
        /// the method returns the DAG constructed ad the score of this DAG and the edge added to achieve it.
        /// </summary>
        /// <param name="edges"></param>
        /// <param name="possibleEdges"></param>
        /// <param name="edgeChosen"></param>
        /// <param name="score"></param>
        /// <param name="messeage"></param>
        private void TryAddEdges(List<Edge<State>> edges, 
            List<Edge<State>> possibleEdges, 
            out Edge<State> edgeChosen, 
            out double score, 
            out string messeage)
        {
            // Works on a private graph built from the edge list, so the caller's graph is
            // untouched; each candidate is added, tested and removed again, which leaves the base
            // structure the same for the next one.
            BidirectionalGraph<State, Edge<State>> graph = new BidirectionalGraph<State, Edge<State>>(false);
            graph.AddVertexRange(States);
            graph.AddEdgeRange(edges);

            edgeChosen = null;
            // double.MinValue marks "nothing acceptable found": if every candidate creates a
            // cycle, or possibleEdges is empty, edgeChosen stays null and this score loses every
            // comparison in GreedySearch.
            score = double.MinValue;
            messeage = "";

            foreach (Edge<State> e in possibleEdges)
            {
                graph.AddEdge(e);

                // Candidates that close a cycle, including the reverse of an existing edge, are
                // discarded without scoring.
                if (graph.IsDirectedAcyclicGraph())
                {
                    double scoreCandidate = DAGScore(graph);
                    
                    // Strict comparison keeps the first of several equally good candidates in list
                    // order.
                    if (scoreCandidate > score)
                    {
                        score = scoreCandidate;
                        edgeChosen = e;
                        messeage = "Added the edge " + edgeChosen.Source.Name + " --> " + edgeChosen.Target.Name;
                    }
                }

                // Undo the trial addition so the next candidate is judged against the unchanged
                // structure.
                graph.RemoveEdge(e);
            }
        }


        /// <summary>
        /// The method tries to remove, one at a time, each edge in edges. For each new structure, without the current edge, 
        /// the function asserts if that structure is a DAG. If so, the score of this structure is calculated by a call to DAGScore(...). 
        /// If this is the best choice so far, the method stores this edge and score. When no edges are tried out
        /// the method returns the DAG constructed ad the score of this DAG and the edge added to achieve it.
        /// </summary>
        private void TryRemoveEdges(List<Edge<State>> edges, 
            out Edge<State> edgeChosen, 
            out double score, 
            out string messeage)
        {
            BidirectionalGraph<State, Edge<State>> graph = new BidirectionalGraph<State, Edge<State>>(false);
            graph.AddVertexRange(States);
            graph.AddEdgeRange(edges);

            edgeChosen = null;
            score = double.MinValue;
            messeage = "";

            foreach (Edge<State> e in edges)
            {
                // Removing an edge cannot create a cycle in an acyclic graph, so for a DAG input
                // every edge gets scored here.
                graph.RemoveEdge(e);

                if (graph.IsDirectedAcyclicGraph())
                {
                    double scoreCandidate = DAGScore(graph);

                    if (scoreCandidate > score)
                    {
                        score = scoreCandidate;
                        edgeChosen = e;
                        messeage = "Removed the edge " + edgeChosen.Source.Name + " --> " + edgeChosen.Target.Name;
                    }
                }

                // Put the edge back before trying the next one, so each trial differs from the
                // base by exactly one edge.
                graph.AddEdge(e);
            }
        }

        /// <summary>
        /// The method tries to reverse, one at a time, each edge in edges. For each new reversed structure, 
        /// the function asserts if that structure is a DAG. If so, the score of this structure is calculated by a call to DAGScore(...). 
        /// If this is the best choice so far, the method stores this edge and score. When no edges are tried out
        /// the method returns the DAG constructed ad the score of this DAG and the edge added to achieve it.
        /// </summary>
        /// <param name="edges"></param>
        /// <param name="edgeChosen"></param>
        /// <param name="score"></param>
        /// <param name="messeage"></param>
        private void TryReverseEdges(List<Edge<State>> edges, out Edge<State> edgeChosen, out double score, out string messeage)
        {
            BidirectionalGraph<State, Edge<State>> graph = new BidirectionalGraph<State, Edge<State>>(false);
            graph.AddVertexRange(States);
            graph.AddEdgeRange(edges);

            edgeChosen = null;
            score = double.MinValue;
            messeage = "";
            double scoreCandidate;
            Edge<State> eReverse;

            foreach (Edge<State> eOrg in edges)
            {
                // The reversed edge is a new object; the original is removed and the reversed one
                // added, giving a single-edge reversal trial.
                eReverse = new Edge<State>(eOrg.Target, eOrg.Source);
                graph.RemoveEdge(eOrg);
                graph.AddEdge(eReverse);

                if (graph.IsDirectedAcyclicGraph())
                {
                    scoreCandidate = DAGScore(graph);

                    if (scoreCandidate > score)
                    {
                        score = scoreCandidate;
                        // The original edge, not the reversed one, is returned; GreedySearch
                        // builds its own reversed copy when it applies the change.
                        edgeChosen = eOrg;
                        messeage = "Reversed the edge " + edgeChosen.Source.Name + " --> " + edgeChosen.Target.Name;
                    }
                }

                // Restore the original direction before the next trial.
                graph.RemoveEdge(eReverse);
                graph.AddEdge(eOrg);
            }
        }

        /// <summary>
        /// Candidate additions are every ordered pair of distinct states, n*(n-1) of them. For
        /// example, 4 states give 12. Search starts from the edgeless graph with the name
        /// "NoEdges".
        /// </summary>
        public Structure GreedySearchFromEmptyStartingStructure()
        {
            List<Edge<State>> possibleEdges = new List<Edge<State>>();

            for (int i = 0; i < States.Count; i++)
            {
                for (int j = 0; j < States.Count; j++)
                {
                    if (i == j) { continue; }
                    possibleEdges.Add(new Edge<State>(States[i], States[j]));
                }
            }
            BidirectionalGraph<State, Edge<State>> graph = new BidirectionalGraph<State, Edge<State>>(false);
            graph.AddVertexRange(States);
            return GreedySearch(graph, possibleEdges, "NoEdges", false);

        }

        /// <summary>
        /// Like the empty start, but first seeds the graph with random edges. Added edges are
        /// removed from possibleEdges so that list keeps holding only edges absent from the graph.
        /// </summary>
        public Structure GreedySearchFromRandomStartingStructure(string name)
        {
            List<Edge<State>> possibleEdges = new List<Edge<State>>();

            for (int i = 0; i < States.Count; i++)
            {
                for (int j = 0; j < States.Count; j++)
                {
                    if (i == j) { continue; }
                    possibleEdges.Add(new Edge<State>(States[i], States[j]));
                }
            }
            BidirectionalGraph<State, Edge<State>> graph = new BidirectionalGraph<State, Edge<State>>(false);
            graph.AddVertexRange(States);

            // try to add a random number of random edges
            int addRandomEdges = pRandom.Next(5, 20);

            // Makes between 5 and 19 attempts (Random.Next excludes the upper bound); attempts
            // that would create a cycle are undone, so the start may hold fewer edges.
            for (int i = 0; i < addRandomEdges; i++)
            {
                // A drawn edge leaves the candidate list and only returns if it is rejected, so
                // one ordered pair is never placed twice.
                Edge<State> e = possibleEdges[pRandom.Next(0, possibleEdges.Count)];
                graph.AddEdge(e);
                possibleEdges.Remove(e);

                // For example, once A->B is in place, drawing B->A forms a two-node cycle and is
                // undone here.
                if (!graph.IsDirectedAcyclicGraph())
                {
                    graph.RemoveEdge(e);
                    possibleEdges.Add(e);
                }
            }
            return GreedySearch(graph, possibleEdges, name, false);
        }

        /// <summary>
        /// Delegates to Structure.DrawDAG with this learner's path prefix; filename carries the
        /// step name and score.
        /// </summary>
        private void DrawDAG(BidirectionalGraph<State, Edge<State>> graph, string filename)
        {
            Structure.DrawDAG(graph, pPathPrefix, filename);
        }

        private void DrawUndirectedGraph(UndirectedGraph<State, Edge<State>> graph, string filename)
        {
            Structure.DrawUndirectedGraph(graph, pPathPrefix, filename);
        }

        /// <summary>
        /// Hill-climbs from the given graph, mutating both graph and possibleEdges in place. Each
        /// round evaluates every single-edge add, remove and reverse on a snapshot of the current
        /// edges, applies the best one, and stops at the first round where the best move does not
        /// raise the score. It returns a Structure holding the graph and the last accepted score.
        /// </summary>
        private Structure GreedySearch(BidirectionalGraph<State, Edge<State>> graph, List<Edge<State>> possibleEdges, string name, bool imageEachStep)
        {
            DateTime startTime = DateTime.Now;
            TimeSpan duration;
            int iterationNo = 0;
            List<Edge<State>> edges;
            double delta = 0;

            // Starting score, the baseline the first round must beat.
            double score = DAGScore(graph);

            if (imageEachStep)
            {
                DrawDAG(graph, name + "_" + String.Format("{0:00000}",iterationNo++) + "_SCORE" + String.Format("{0:0.00}", score));
            }
            else
            {
                DrawDAG(graph, name + "_SCORE" + String.Format("{0:0.00}", score));
            }

            string messeage = "";
            pStreamWriter.WriteLine("===========================");
            pStreamWriter.WriteLine("Factor " + pFactor.Name + " - " + name);
            pStreamWriter.WriteLine("===========================");
            pStreamWriter.WriteLine("Starting structure has score = " + score);

            // The action is chosen fresh each round.
            GreedySearchAction action = GreedySearchAction.Add;

            // The loop only leaves through the break below: it breaks whenever delta <= 0, which
            // is exactly when the while condition would also fail.
            do
            {
                // Snapshot of the current edges; the three Try methods build their own graphs from
                // it and never touch graph.
                edges = new List<Edge<State>>(graph.Edges);

                double scoreStepAdd;
                double scoreStepRemove;
                double scoreStepReverse;

                Edge<State> edgeToAdd;
                Edge<State> edgeToRemove;
                Edge<State> edgeToReverse;

                string messeageAdd;
                string messeageRemove;
                string messeageReverse;

                // first try to add an edge
                TryAddEdges(edges, possibleEdges, out edgeToAdd, out scoreStepAdd, out messeageAdd);

                // try removing an edge
                TryRemoveEdges(edges, out edgeToRemove, out scoreStepRemove, out messeageRemove);

                // try reversing an edge
                TryReverseEdges(edges, out edgeToReverse, out scoreStepReverse, out messeageReverse);

                // which one to choose
                if (scoreStepAdd > scoreStepRemove)
                {
                    // Add wins only if strictly better than both others; ties between add and
                    // reverse go to reverse.
                    if (scoreStepAdd > scoreStepReverse)
                    {
                        action = GreedySearchAction.Add;
                    }
                    else
                    {
                        // both add and reverse are better than remove
                        action = GreedySearchAction.Reverse;
                    }
                }
                else if (scoreStepRemove > scoreStepReverse)
                {
                    // Reached when remove scores at least as high as add; remove is taken only if
                    // strictly better than reverse, so ties again go to reverse.
                    action = GreedySearchAction.Remove;
                }
                else
                {
                    // both add and remove are better than reverse
                    action = GreedySearchAction.Reverse;
                }

                // select delta
                switch (action)
                {
                    case GreedySearchAction.Add:
                        // score is overwritten with the candidate's score before the improvement
                        // test, so after a failed round it holds the rejected value and delta the
                        // (non-positive) difference.
                        delta = scoreStepAdd - score;
                        score = scoreStepAdd;
                        break;
                    case GreedySearchAction.Remove:
                        delta = scoreStepRemove - score;
                        score = scoreStepRemove;
                        break;
                    case GreedySearchAction.Reverse:
                        delta = scoreStepReverse - score;
                        score = scoreStepReverse;
                        break;
                    default:
                        break;
                }

                // Stop on no gain. When no move was possible at all, reverse is picked with score
                // double.MinValue, making delta hugely negative, so a null edge is never applied.
                if (delta <= 0)
                {
                    // no improvement possible
                    break;
                }

                // perform the best change
                switch (action)
                {
                    case GreedySearchAction.Add:
                        // The added edge leaves the candidate list, keeping possibleEdges limited
                        // to edges absent from the graph.
                        graph.AddEdge(edgeToAdd);
                        possibleEdges.Remove(edgeToAdd);
                        messeage = messeageAdd;
                        break;
                    case GreedySearchAction.Remove:
                        // A removed edge becomes a candidate addition again in later rounds.
                        graph.RemoveEdge(edgeToRemove);
                        possibleEdges.Add(edgeToRemove);
                        messeage = messeageRemove;
                        break;
                    case GreedySearchAction.Reverse:
                        // Apply the reversal with a new edge object pointing the other way,
                        // matching what TryReverseEdges scored.
                        Edge<State> edgeToReverseReverted = new Edge<State>(edgeToReverse.Target, edgeToReverse.Source);
                        graph.RemoveEdge(edgeToReverse);
                        graph.AddEdge(edgeToReverseReverted);
                        // The new direction is now in the graph, so any candidate with those
                        // endpoints is dropped by matching source and target; the old direction
                        // becomes a candidate instead.
                        possibleEdges.RemoveAll(e => e.Source == edgeToReverseReverted.Source && e.Target == edgeToReverseReverted.Target);
                        possibleEdges.Add(edgeToReverse);
                        messeage = messeageReverse;
                        break;
                    default:
                        break;
                }

                // One log line per accepted step, with the gain and the new total.
                pStreamWriter.WriteLine(messeage + " (delta = " + delta + ") => score = " + score);

                if (imageEachStep)
                {
                    DrawDAG(graph, name + "_NO" + String.Format("{0:00000}", iterationNo) + "_SCORE" + String.Format("{0:0.00}", score));
                }

                pStreamWriter.Flush();
                iterationNo++;
                // Called once per accepted step.
                pProgressDelegate.Invoke();
            }
            while (delta > 0);

            // At this point score holds the rejected candidate's score, and subtracting the
            // non-positive delta recovers the last accepted score. For example, accepted -100 and
            // best rejected -102 give score -102, delta -2, and -102-(-2) = -100.
            DrawDAG(graph, "final-" + name + "_SCORE" + String.Format("{0:0.00}", score - delta));
            duration = DateTime.Now - startTime;
            pStreamWriter.WriteLine("Duration = " + duration.TotalSeconds + " sec.");

            // Same corrected score as the final drawing; the graph returned is the one mutated
            // during the search.
            return new Structure(name, graph, score - delta);
        }

        /// <summary>
        /// Runs one greedy search and stores its result in pStructureFound; the random start names
        /// its output with pNamePrefix, and any other enum value leaves pStructureFound unchanged.
        /// </summary>
        public void SearchForModelByGreed(StartingStructureType startingStructureType)
        {
            switch (startingStructureType)
            {
                case StartingStructureType.Empty:
                    pStructureFound = GreedySearchFromEmptyStartingStructure();
                    break;
                case StartingStructureType.Random:

                    pStructureFound = GreedySearchFromRandomStartingStructure(pNamePrefix);

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the powerset of the passed argument
        /// </summary>
        /// <param name="S">The set of elements with no repetition</param>
        /// <returns></returns>
        private List<List<State>> Powerset(List<State> S)
        {
            List<List<State>> sets = new List<List<State>>();

            // 2^Count subsets, each index i read as a bit mask. Convert.ToInt32 throws
            // OverflowException once Count reaches 31.
            int n = Convert.ToInt32(Math.Pow(2, S.Count));

            for (int i = 0; i < n; i++)
            {
                // Binary digits are left-padded to Count, and digit j selects S[j], so the most
                // significant bit maps to S[0]. For example, with S = [a,b,c], i = 5 gives "101"
                // and {a,c}; i = 0 gives the empty set.
                string xi = Convert.ToString(i, 2);
                xi = xi.PadLeft(S.Count, '0');

                char[] bits = xi.ToCharArray();
                List<State> set = new List<State>();

                for (int j = 0; j < xi.Length; j++)
                {
                    if (bits[j] == '1')
                    {
                        set.Add(S[j]);
                    }
                }

                sets.Add(set);
            }

            return sets;
        }

        /// <summary>
        /// Same bit-mask enumeration as Powerset, but keeps only masks with exactly
        /// constraintExactNumberOfElements ones. For example, 4 elements with a constraint of 2
        /// yield 6 subsets. A constraint of 0 yields just the empty set, because "0" has no ones.
        /// </summary>
        private List<List<State>> PowersetConstrainted(List<State> S, int constraintExactNumberOfElements)
        {
            List<List<State>> sets = new List<List<State>>();

            // calculate number of iterations of dicimal representations of binary numbers (i.e. ignore zeros before MSB)
            int n = Convert.ToInt32(Math.Pow(2, S.Count));

            // iterate over all decimal numbers
            for (int i = 0; i < n; i++)
            {
                // The count of ones is read from the unpadded string, since padding adds only
                // zeros.
                string xi = Convert.ToString(i, 2);

                // if the number is more than only ones or zeros, or not the correct constraint, discard it
                if (xi.Replace("0", "").Length != constraintExactNumberOfElements) { continue; }

                // insert required leading zeros (It's easier to padd at this stage instead of before in term of the above if statement)
                xi = xi.PadLeft(S.Count, '0');

                // get the different bits (0 or 1)
                char[] bits = xi.ToCharArray();
                List<State> set = new List<State>();

                // iterate over each decimal representation of a binary number 
                for (int j = 0; j < xi.Length; j++)
                {
                    // this particular element is in the set
                    if (bits[j] == '1')
                    {
                        set.Add(S[j]);
                    }
                }

                // store the new created set
                sets.Add(set);
            }

            return sets;
        }

        /// <summary>
        /// Test for displacement (separation) between A and B given X
        /// Uses an alpha value set by user (0.05)
        /// GTest formula: 
        /// P = (n*Sum(x, Sum(y, Nxyz*log2((Nxyz/Nz)/(Nx_dot_z * N_dot_yz))))) / (n * ln(2))
        /// Implementation below reformulates the above formula but in an equlivant way
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="X"></param>
        /// <param name="DSeparatedSet"></param>
        /// <returns></returns>
        private bool IsDSeparated(State A, State B, List<State> X, List<DSeparation> DSeparatedSet)
        {
            // Decides whether A and B are independent given X. On success it also appends a
            // DSeparation(A, B, X) to the caller's list, which PC later reads when placing
            // v-structures.
            double CMI = pFactor.CMI(A, B, X);

            // G statistic, scaled by the configuration count times the CMI value for A and B given
            // X.
            double G2 = 2 * pFactor.Configurations.Count * CMI;

            // (used states of A - 1) times (used states of B - 1) times the used states of each
            // conditioning state. For example, A with 3, B with 2 and one Z with 4 give 2*1*4 = 8.
            double degreesOfFreedom =
                    Convert.ToDouble(A.NumberOfStates - A.NumberOfUnusedStates - 1) *
                    Convert.ToDouble(B.NumberOfStates - B.NumberOfUnusedStates - 1);

            foreach (State state in X)
            {
                degreesOfFreedom *= state.NumberOfStates - state.NumberOfUnusedStates;
            }

            // Upper-tail chi-square probability of G2 with that many degrees of freedom; the log
            // header gives the same value as 1-pchisq(G2, df) in R.
            double pValue = chisquaredistr.chisquarecdistribution(degreesOfFreedom, G2);

            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (State state in X)
            {
                sb.Append(state.Name);
                sb.Append(",");
            }
            // Drops the trailing comma; an empty X prints as "{}".
            if (X.Count > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }
            sb.Append("}");

            // A large p-value means independence cannot be rejected, so the pair counts as
            // separated and is recorded with a "+" in the log.
            if (pValue > pValueThreshold)
            {
                DSeparatedSet.Add(new DSeparation(A, B, X));
                pStreamWriter.WriteLine("\t+ I({0}, {1}, {2}) established with CMI = {3} and p-value = {4} (G2 = {5} and df = {6})", A.Name, B.Name, sb.ToString(), CMI, pValue, G2, degreesOfFreedom);
                return true;
            }
            else
            {
                pStreamWriter.WriteLine("\t  I({0}, {1}, {2}) rejected with CMI = {3} and p-value = {4} (G2 = {5} and df = {6})", A.Name, B.Name, sb.ToString(), CMI, pValue, G2, degreesOfFreedom);
                return false;
            }
        }

        /// <summary>
        /// Returns the vertices whose adjacent-edge count is at least numberOfNeighbors; PC uses it
        /// to decide which nodes still have enough neighbours to supply conditioning sets of the
        /// current size.
        /// </summary>
        private List<State> NodesWithAtLeastINeighbors(UndirectedGraph<State, Edge<State>> graph, int numberOfNeighbors)
        {
            List<State> nodes = new List<State>();

            foreach (State vertex in graph.Vertices)
            {
                if (graph.AdjacentDegree(vertex) >= numberOfNeighbors)
                {
                    nodes.Add(vertex);
                }
            }

            return nodes;
        }

        /// <summary>
        /// Returns true when B has any incoming edge whose source is not A. Callers add A-&gt;B
        /// first, so true means B would already have another parent meeting A head to head at B.
        /// </summary>
        private bool ConstructsVStructure(State A, State B, BidirectionalGraph<State, Edge<State>> graph)
        {
            List<Edge<State>> incomingEdges = new List<Edge<State>>(graph.InEdges(B));
            return incomingEdges.Exists(delegate(Edge<State> e)
            {
                return e.Source.CompareTo(A) != 0;
            });
        }

        /// <summary>
        /// Runs the PC procedure on the factor in order: prune a complete skeleton by conditional
        /// independence tests of growing conditioning-set size, orient colliders from the recorded
        /// separations, push orientation away from those colliders, then direct what remains by
        /// avoiding cycles. pStructureFound ends as the DAG, or null when any orientation step
        /// fails.
        /// </summary>
        public void PC()
        {
            // Cleared by any orientation conflict; once false, the final loop stops and no
            // structure is stored.
            bool status = true;

            pStreamWriter.WriteLine("===========================");
            pStreamWriter.WriteLine("Factor " + pFactor.Name);
            pStreamWriter.WriteLine("===========================");
            pStreamWriter.WriteLine("P-value threshold used: " + pValueThreshold);
            pStreamWriter.WriteLine("P-value can be calculated in R by using 1-pchisq(G2, df)");

            // Separations that passed the test, with their conditioning sets; read later when
            // orienting v-structures.
            List<DSeparation> DSeparatedSet = new List<DSeparation>();
            // Every (pair, conditioning set) already tested, kept so a pair is not retested at the
            // same level when visited from its other endpoint.
            List<DSeparation> testedForDSeparatedSet = new List<DSeparation>();

            // Create the (fully connected) skeleton
            UndirectedGraph<State, Edge<State>> skeleton = new UndirectedGraph<State, Edge<State>>();

            // The skeleton contains every state, even those that end up isolated.
            foreach (State vertex in States)
            {
                skeleton.AddVertex(vertex);
            }

            // Each unordered pair once, oriented from the lower to the higher index: n*(n-1)/2
            // edges. For example, 5 states give 10.
            for (int i = 0; i < States.Count; i++)
            {
                for (int j = i + 1; j < States.Count; j++)
                {
                    skeleton.AddEdge(new Edge<State>(States[i], States[j]));
                }
            }

            // STEP 2
            int numberOfAdjacents = 0;

            // Level i starts at 0, testing conditioning sets of size i among nodes that have at
            // least i+1 neighbours.
            List<State> nodesWithAtLeastINeighbors = NodesWithAtLeastINeighbors(skeleton, numberOfAdjacents + 1);

            // Ends at the first level where no node has enough neighbours to leave i others after
            // excluding one.
            while (nodesWithAtLeastINeighbors.Count > 0)
            {
                DrawUndirectedGraph(skeleton, "skeleton-" + String.Format("{0:00000}", numberOfAdjacents));

                pStreamWriter.WriteLine("i = {0}", numberOfAdjacents, nodesWithAtLeastINeighbors.Count, skeleton.EdgeCount);
                pStreamWriter.WriteLine("Number of vertices with at least i+1 = {0} neighbors is {1}", numberOfAdjacents + 1, nodesWithAtLeastINeighbors.Count);
                pStreamWriter.WriteLine("Number of edges left = {0}",skeleton.EdgeCount);

                // The node list is fixed at the start of the level, so edges removed during it
                // only take effect at the next level.
                foreach (State A in nodesWithAtLeastINeighbors)
                {
                    List<Edge<State>> incident_edges = new List<Edge<State>>(skeleton.AdjacentEdges(A));
                    List<State> adjacent_A = new List<State>();

                    // Skeleton edges may point either way, so the neighbour is whichever endpoint
                    // is not A.
                    foreach (Edge<State> edge in incident_edges)
                    {
                        if (A.CompareTo(edge.Source) != 0)
                        {
                            adjacent_A.Add(edge.Source);
                        }

                        if (A.CompareTo(edge.Target) != 0)
                        {
                            adjacent_A.Add(edge.Target);
                        }
                    }

                    foreach (State B in adjacent_A)
                    {
                        // Candidates for the conditioning set: A's neighbours without B, taken
                        // from the list built once for A.
                        List<State> S_MINUS_adjacent_A_MINUS_B = new List<State>(adjacent_A);
                        S_MINUS_adjacent_A_MINUS_B.Remove(B);
                        
                        // All subsets of exactly size i. For example, at i = 1 with neighbours {B,
                        // C, D}, the sets are {C} and {D}.
                        List<List<State>> powerset = PowersetConstrainted(S_MINUS_adjacent_A_MINUS_B, numberOfAdjacents);

                        foreach (List<State> subset in powerset)
                        {
                            if (subset.Count != numberOfAdjacents)
                            {
                                continue;
                            }

                            // Matches a previous test of the same pair in either order with the
                            // same size and members, so a test made from B's side is not repeated
                            // from A's side.
                            if (testedForDSeparatedSet.Exists(delegate(DSeparation sep)
                            {
                                return
                                    sep.DependsOn.Count == numberOfAdjacents &&
                                    sep.Independant.Contains(A) &&
                                    sep.Independant.Contains(B) &&
                                    subset.TrueForAll(delegate(State z) { return sep.DependsOn.Contains(z); });
                            }))
                            {
                                continue;
                            }
                            else
                            {
                                testedForDSeparatedSet.Add(new DSeparation(A, B, subset));
                            }

                            // MI_AB_C just checks if A and B are independent given a subset from all the others
                            if (IsDSeparated(A, B, subset, DSeparatedSet))
                            {
                                // remove the edges
                                Edge<State> e1 = incident_edges.Find(delegate(Edge<State> e)
                                {
                                    return e.Source.CompareTo(B) == 0;
                                });

                                Edge<State> e2 = incident_edges.Find(delegate(Edge<State> e)
                                {
                                    return e.Target.CompareTo(B) == 0;
                                });

                                // The skeleton edge may point A->B or B->A, so whichever
                                // orientation is found is removed; failure to remove either means
                                // the edge was not in the skeleton and aborts PC.
                                if (e1 == null || !skeleton.RemoveEdge(e1))
                                {
                                    if (e2 == null || !skeleton.RemoveEdge(e2))
                                    {
                                        throw new Exception("Factor " + pFactor.Name + ": Could not remove neither e1 nor e2 from " + A.Name + " === " + B.Name);
                                    }
                                }

                                pStreamWriter.Flush();
                                pProgressDelegate.Invoke();
                                // One separating set is enough to drop the edge, so no further
                                // subsets are tested for this pair.
                                break;
                            }
                        }
                        
                        pStreamWriter.Flush();
                        pProgressDelegate.Invoke();
                    }
                }

                // Repeatedly expects i neighbours instead of i+1
                numberOfAdjacents++;
                // Advance to the next conditioning-set size and recompute eligible nodes on the
                // pruned skeleton.
                nodesWithAtLeastINeighbors = NodesWithAtLeastINeighbors(skeleton, numberOfAdjacents + 1);
            }

            pStreamWriter.WriteLine("For i = {0} no vertices are having at least i+1 neighbors", numberOfAdjacents, nodesWithAtLeastINeighbors.Count, skeleton.EdgeCount);
            pStreamWriter.WriteLine("Number of edges in the undirected skeleton = {0}", skeleton.EdgeCount);
            DrawUndirectedGraph(skeleton, "skeleton-final");

            // STEP 3

            // this set of edges will need to be DIRECTED!
            List<Edge<State>> edgesLeftToDirect = new List<Edge<State>>(skeleton.Edges);

            // this graph will contain the eventual directed edges
            pStreamWriter.WriteLine();
            // All edges that survived pruning start out undirected; each orientation below removes
            // its entry in either orientation.
            pStreamWriter.WriteLine("Trying to direct the {0} edges...", edgesLeftToDirect.Count);
            // Built with parallel edges disallowed; all orientations go into this graph, which
            // dagPC wraps.
            BidirectionalGraph<State, Edge<State>> dag = new BidirectionalGraph<State, Edge<State>>(false);
            dag.AddVertexRange(States);
            // Score is a placeholder, since PC is not score-based.
            Structure dagPC = new Structure("PC", dag, double.MinValue); // since no score based search is used for PC, score is irrelevant as far as PC is concerned

            // contain the set of states where v-structures have been inserted
            List<State> statesWhereVStructureWereInserted = new List<State>();

            pStreamWriter.WriteLine();
            pStreamWriter.WriteLine("Direcing edges by introducing faithful v-structures.");
            // From here numberOfAdjacents is only a running counter that keeps image filenames
            // distinct.
            foreach (State X in States)
            {
                numberOfAdjacents++;
                List<Edge<State>> incident_edges = new List<Edge<State>>(skeleton.AdjacentEdges(X));
                List<State> adjacent_X = new List<State>();

                foreach (Edge<State> edge in incident_edges)
                {
                    if (X.CompareTo(edge.Source) != 0)
                    {
                        adjacent_X.Add(edge.Source);
                    }

                    if (X.CompareTo(edge.Target) != 0)
                    {
                        adjacent_X.Add(edge.Target);
                    }
                }

                pStreamWriter.WriteLine("\tState " + X.Name + " has " + adjacent_X.Count + " neighbor(s) by means of undirected edges");

                // Each unordered pair of X's skeleton neighbours is checked once.
                for (int i = 0; i < adjacent_X.Count; i++)
                {
                    for (int j = i + 1; j < adjacent_X.Count; j++)
                    {
                        pStreamWriter.Write("\t\tDoes {0} === {1} exists? ", adjacent_X[i].Name, adjacent_X[j].Name);

                        // Adjacent neighbours cannot form a collider at X, so the pair is skipped.
                        if (skeleton.ContainsEdge(adjacent_X[i], adjacent_X[j]))
                        {
                            pStreamWriter.WriteLine("Yes - continues.");
                            continue;
                        }

                        pStreamWriter.WriteLine("No.");

                        pStreamWriter.Write("\t\t\tDoes a I({0}, {1}, X) with {2} not in X exists? ", adjacent_X[i].Name, adjacent_X[j].Name, X.Name);

                        // Collider rule: the two neighbours were separated without X in the
                        // separating set. If no recorded separation of the pair contains X, both
                        // point into X.
                        if (!DSeparatedSet.Exists(delegate(DSeparation sep)
                        {
                            return
                                sep.Independant.Contains(adjacent_X[i]) &&
                                sep.Independant.Contains(adjacent_X[j]) &&
                                sep.DependsOn.Contains(X);
                        }))
                        {
                            // yes - add a faithful v-structure
                            pStreamWriter.Write("Yes - adding v-structure {0} --> {1} <-- {2}. ", adjacent_X[i].Name, X.Name, adjacent_X[j].Name);
                            // Both arrows into X are added, and each matching undirected edge is
                            // removed in either orientation.
                            dag.AddEdge(new Edge<State>(adjacent_X[i], X));
                            edgesLeftToDirect.RemoveAll(delegate(Edge<State> e)
                            {
                                return e.Source.CompareTo(X) == 0 && e.Target.CompareTo(adjacent_X[i]) == 0 || e.Target.CompareTo(X) == 0 && e.Source.CompareTo(adjacent_X[i]) == 0;
                            });                         
                       
                            dag.AddEdge(new Edge<State>(adjacent_X[j], X));
                            edgesLeftToDirect.RemoveAll(delegate(Edge<State> e)
                            {
                                return e.Source.CompareTo(X) == 0 && e.Target.CompareTo(adjacent_X[j]) == 0 || e.Target.CompareTo(X) == 0 && e.Source.CompareTo(adjacent_X[j]) == 0;
                            });

                            // X may be recorded once per collider found at it; the next step
                            // propagates orientation away from these nodes.
                            statesWhereVStructureWereInserted.Add(X);
                            pStreamWriter.WriteLine("{0} edges left to direct...", edgesLeftToDirect.Count);

                            DrawDAG(dag, "DAG-" + String.Format("{0:00000}", numberOfAdjacents) + "-" + i + "-" + j);
                        }
                        else
                        {
                            pStreamWriter.WriteLine("No."); 
                        }

                        // if no v-structure, then nothing here. just check next
                    }
                }
            }

            pStreamWriter.WriteLine("Done.");
            pStreamWriter.WriteLine();

            // step 5
            pStreamWriter.WriteLine("Direcing edges without introducing new v-structures.");
            pStreamWriter.WriteLine("\tUndirected edges left:");
            if (edgesLeftToDirect.Count == 0)
            {
                pStreamWriter.WriteLine("\t\tNone...");
            }
            foreach (Edge<State> edge in edgesLeftToDirect)
            {
                pStreamWriter.WriteLine("\t\t" + edge.Source.Name + " === " + edge.Target.Name);
            }
            pStreamWriter.WriteLine("\tCandidates for v-structures because they have parents already:");
            if (statesWhereVStructureWereInserted.Count == 0)
            {
                pStreamWriter.WriteLine("\t\tNone...");
            }
            foreach (State node in statesWhereVStructureWereInserted)
            {
                pStreamWriter.WriteLine("\t\t" + node.Name);
            }

            // Any still-undirected edge at a collider X is pointed away from it, X->Y, so that Y
            // does not become a new head-to-head meeting.
            foreach (State X in statesWhereVStructureWereInserted)
            {
                numberOfAdjacents++;
                List<State> adjacent = new List<State>();
                Edge<State> s;

                // Neighbours are read from the remaining undirected edges, so edges already
                // oriented are not reconsidered.
                foreach (Edge<State> edge in edgesLeftToDirect)
                {
                    if (X.CompareTo(edge.Source) == 0)
                    {
                        adjacent.Add(edge.Target);
                    }

                    if (X.CompareTo(edge.Target) == 0)
                    {
                        adjacent.Add(edge.Source);
                    }
                }

                pStreamWriter.WriteLine("\tState " + X.Name + " has " + adjacent.Count + " neighbor(s) by means of undirected edges");

                foreach (State Y in adjacent)
                {
                    // X->Y is added tentatively and kept only if it neither closes a cycle nor
                    // gives Y a second parent.
                    s = new Edge<State>(X, Y);

                    dag.AddEdge(s);

                    // A cyclic result is undone without clearing status, leaving the edge
                    // undirected for the final step.
                    if (!dag.IsDirectedAcyclicGraph())
                    {
                        pStreamWriter.Write("\t\t{0} --> {1} should have been added to avoid new v-structures, but since it makes the graph cyclic, it's ignored. ", X.Name, Y.Name);
                        dag.RemoveEdge(s);
                    }
                    else if (ConstructsVStructure(X, Y, dag))
                    {
                        // Y already has another parent, so X->Y would add a collider; the edge is
                        // undone and the run marked failed.
                        pStreamWriter.Write("\t\t{0} --> {1} should have been added to avoid new v-structures, but that direction establishes a v-structure, too. ", X.Name, Y.Name);
                        dag.RemoveEdge(s);
                        status = false;
                    }
                    else
                    {
                        // Accepted: the undirected entry for X and Y is removed in either
                        // orientation and the DAG is redrawn.
                        pStreamWriter.Write("\t\t{0} --> {1} is introduced to avoid new v-structures. ", X.Name, Y.Name);
                        edgesLeftToDirect.RemoveAll(delegate(Edge<State> e)
                        {
                            return e.Source.CompareTo(X) == 0 && e.Target.CompareTo(Y) == 0 || e.Target.CompareTo(X) == 0 && e.Source.CompareTo(Y) == 0;
                        });
                        DrawDAG(dag, "DAG-" + String.Format("{0:00000}", numberOfAdjacents));
                    }

                    pStreamWriter.WriteLine("{0} edges left to direct...", edgesLeftToDirect.Count);
                }
            }

            pStreamWriter.WriteLine("Done.");
            pStreamWriter.WriteLine();

            if (edgesLeftToDirect.Count == 0)
            {
                pStreamWriter.WriteLine("No undirected edges left!");
            }
            else
            {
                pStreamWriter.WriteLine("Direcing edges by avoiding cycles.");
            }

            Edge<State> edgeCandidate1, edgeCandidate2;
            bool graphCandidate1HasCycle, graphCandidate2HasCycle, graphCandidate1HasVStruct, graphCandidate2HasVStruct;

            // Each remaining undirected edge is directed on its own, by testing both directions
            // against the current DAG.
            foreach (Edge<State> edge in edgesLeftToDirect)
            {
                numberOfAdjacents++;
                pStreamWriter.WriteLine("\t" + edge.Source.Name + " === " + edge.Target.Name);

                edgeCandidate1 = new Edge<State>(edge.Source, edge.Target);
                edgeCandidate2 = new Edge<State>(edge.Target, edge.Source);

                // Each direction is added, checked for a cycle and for Y gaining another parent,
                // then removed again, so both are judged against the same graph.
                dag.AddEdge(edgeCandidate1);
                graphCandidate1HasCycle = !dag.IsDirectedAcyclicGraph();
                graphCandidate1HasVStruct = ConstructsVStructure(edgeCandidate1.Source, edgeCandidate1.Target, dag);
                dag.RemoveEdge(edgeCandidate1);

                dag.AddEdge(edgeCandidate2);
                graphCandidate2HasCycle = !dag.IsDirectedAcyclicGraph();
                graphCandidate2HasVStruct = ConstructsVStructure(edgeCandidate2.Source, edgeCandidate2.Target, dag);
                dag.RemoveEdge(edgeCandidate2);

                // Neither direction is possible without a cycle, so the run is marked failed.
                if (graphCandidate1HasCycle && graphCandidate2HasCycle)
                {
                    pStreamWriter.WriteLine();
                    pStreamWriter.WriteLine("\t\tERROR: Both directions introduces cycle!");
                    pStreamWriter.WriteLine();
                    status = false;
                }
                else if (!graphCandidate1HasCycle && !graphCandidate2HasCycle)
                {
                    pStreamWriter.WriteLine("\t\tNeither directions introduce cycle. First check if they introduces a v-structure: ");

                    // With no cycle either way, avoiding a new collider decides; if both
                    // directions create one, the run fails.
                    if (graphCandidate1HasVStruct && graphCandidate2HasVStruct)
                    {
                        pStreamWriter.WriteLine();
                        pStreamWriter.WriteLine("\t\t\tERROR: Both directions introduces v-structure!");
                        pStreamWriter.WriteLine();
                        status = false;
                    }

                    else if (graphCandidate1HasVStruct)
                    {
                        dag.AddEdge(edgeCandidate2);
                        pStreamWriter.WriteLine("\t\t\t{0} --> {1} chosen because it doesn't introduce a v-structure like {1} --> {0} does", edgeCandidate2.Source.Name, edgeCandidate2.Target.Name);
                    }

                    else if (graphCandidate2HasVStruct)
                    {
                        dag.AddEdge(edgeCandidate1);
                        pStreamWriter.WriteLine("\t\t\t{0} --> {1} chosen because it doesn't introduce a v-structure like {1} --> {0} does", edgeCandidate1.Source.Name, edgeCandidate1.Target.Name);
                    }

                    else
                    {
                        pStreamWriter.WriteLine("\t\t\tNeither directions introduce a v-structure. Which one should be used??? Random approach...");

                        // Neither direction creates a cycle or a collider, so the choice comes
                        // from pRandom with equal odds.
                        if (pRandom.NextDouble() < 0.5)
                        {
                            dag.AddEdge(edgeCandidate1);
                            pStreamWriter.WriteLine("\t\t\t\t{0} --> {1} chosen randomly", edgeCandidate1.Source.Name, edgeCandidate1.Target.Name);
                        }
                        else
                        {
                            dag.AddEdge(edgeCandidate2);
                            pStreamWriter.WriteLine("\t\t\t\t{0} --> {1} chosen randomly", edgeCandidate2.Source.Name, edgeCandidate2.Target.Name);
                        }
                    }
                }
                else if (graphCandidate1HasCycle)
                {
                    // Exactly one direction forms a cycle, so the other is taken regardless of its
                    // collider flag.
                    dag.AddEdge(edgeCandidate2);
                    pStreamWriter.WriteLine("\t\t{0} --> {1} introduces a cycle, {1} --> {0} doesn't", edgeCandidate1.Source.Name, edgeCandidate1.Target.Name);
                }
                else
                {
                    dag.AddEdge(edgeCandidate1);
                    pStreamWriter.WriteLine("\t\t{0} --> {1} introduces a cycle, {1} --> {0} doesn't", edgeCandidate2.Source.Name, edgeCandidate2.Target.Name);
                }

                // Stops after the first failed edge; if an earlier step already cleared status,
                // this happens right after the first remaining edge.
                if (status)
                {
                    DrawDAG(dag, "DAG-" + String.Format("{0:00000}", numberOfAdjacents));
                }
                else
                {
                    break;
                }
            }

            // Only a run with no conflicts publishes the DAG; otherwise callers see a null
            // StructureFound.
            if (status)
            {
                DrawDAG(dag, "DAG-final");
                pStructureFound = dagPC;
            }
            else
            {
                pStructureFound = null;
            }
        }
    }
}
