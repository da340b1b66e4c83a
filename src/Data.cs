/*
 * Loads a delimited table of integer observations, groups its rows into factors, and drives either
 * a multi-threaded structure search or an interactive, hand-built network for each factor. The
 * constructor reads the file, counts distinct configurations and asks on the console which joint
 * probabilities to report, so constructing an instance blocks on user input. SearchForStructure
 * queues one empty-start task and a number of random-start tasks per factor, then worker threads
 * drain that shared queue; each worker has its own learner and log writer in the slot matching its
 * thread id. Every found structure is stored on its factor and evaluated against the chosen joint
 * probabilities, and progress is reported through the delegate given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using QuickGraph;
using QuickGraph.Algorithms;

namespace SL
{
    /// <summary>
    /// Receives the number of structures found so far over all factors and the total number of
    /// searches queued, so a caller can show a fraction such as 4 of 9.
    /// </summary>
    public delegate void ProgressDetailedDelegate(int numberOfEstimates, int numberOfEstimatesInTotal);

    /// <summary>
    /// Holds the loaded factors and runs the searches over them; one instance keeps its factor list
    /// for its lifetime, and a search shares its task queue and per-thread arrays between the
    /// worker threads it starts.
    /// </summary>
    internal class Data
    {
        /// <summary>
        /// Maps a factor name to its Factor while the file is loaded; LoadData sets it to null
        /// afterwards, so later code works only with pFactorList.
        /// </summary>
        Dictionary<string, Factor> pFactorDictionary = new Dictionary<string, Factor>();
        /// <summary>
        /// Fixed factor order taken from the dictionary values, used for task creation, progress
        /// sums and all output.
        /// </summary>
        List<Factor> pFactorList;

        int pNumberOfThreads;
        /// <summary>
        /// Random-start searches queued per factor in addition to the one empty start; validated as
        /// zero or more in SearchForStructure.
        /// </summary>
        int pNumberOfRandomsPerFactor;

        string pDelimiters;
        /// <summary>
        /// One log writer per worker thread, indexed by thread id, so threads never write to the
        /// same file; all are closed at the end of SearchForStructure.
        /// </summary>
        StreamWriter[] pStreamWriters;

        /// <summary>
        /// One learner slot per thread id; each worker replaces only its own slot before each task.
        /// </summary>
        DecomposableLearner[] pDecomposableLearners;
        Thread[] pThreads;

        /// <summary>
        /// Guards pTasks and the shared pRandom; both are touched by every worker thread.
        /// </summary>
        object pTasksLock = new object();
        /// <summary>
        /// Work queue filled by CreateTasks before any thread starts and drained by PerformSearch.
        /// </summary>
        Queue<Task> pTasks = new Queue<Task>();

        string pPath;
        /// <summary>
        /// Output folder for the current run: empty while loading, the score function name during a
        /// search, and "Manual" for a hand-built structure.
        /// </summary>
        string pPathPrefix = "";

        /// <summary>
        /// Shared seed source; workers only draw from it inside pTasksLock to get seeds for their
        /// own Random instances.
        /// </summary>
        Random pRandom;

        ScoreFunctionType pScoreFunctionType;

        ProgressDetailedDelegate pProgressDelegate;
        object pProgressLock = new object();
        /// <summary>
        /// Expected structure count, factors times (1 + random starts), set by CreateTasks and used
        /// as the progress denominator.
        /// </summary>
        int pStructuresInTotal;

        /// <summary>
        /// Validates all arguments before any state is set, then loads the file at once; LoadData
        /// prompts on the console, so this constructor does not return until the user has answered.
        /// </summary>
        public Data(string path, string delimiters, ProgressDetailedDelegate progressDelegate)
        {
            if (path == null) { throw new ArgumentNullException(); }
            if (delimiters == null) { throw new ArgumentNullException(); }
            if (progressDelegate == null) { throw new ArgumentNullException(); }
            
            pPath = path;
            pDelimiters = delimiters;
            pProgressDelegate = progressDelegate;

            // Seeds from the millisecond of the current time, which gives one of only 1000 seeds
            // (0 to 999).
            pRandom = new Random(DateTime.Now.Millisecond);

            LoadData();
        }

        public string Path { get { return pPath; } }

        /// <summary>
        /// Handed to every DecomposableLearner as its callback; it sums structures stored on all
        /// factors and reports them against the total, and the lock keeps concurrent callbacks from
        /// interleaving delegate calls.
        /// </summary>
        private void Progress()
        {
            lock (pProgressLock)
            {
                int numberOfEstimates = 0;
                foreach (Factor f in pFactorList)
	            {
                    numberOfEstimates += f.StructureCount();
	            }

                pProgressDelegate(numberOfEstimates, pStructuresInTotal);
            }
        }

        /// <summary>
        /// Reports completion by passing the total as both arguments, independent of how many
        /// structures were actually stored.
        /// </summary>
        public void ProgressDone()
        {
            lock (pProgressLock)
            {
                pProgressDelegate(pStructuresInTotal, pStructuresInTotal);
            }
        }
        
        /// <summary>
        /// Queues all empty-start tasks first, then all random-start tasks, so every factor gets
        /// its empty start before any random search is dequeued.
        /// </summary>
        private void CreateTasks()
        {
            foreach (Factor f in pFactorList)
            {
                pTasks.Enqueue(new Task("EmptyStart", f, StartingStructureType.Empty));
                // Clearing here keeps structures from a previous search from counting toward the
                // new progress and best-structure output.
                f.ClearStructures();
            }

            foreach (Factor f in pFactorList)
            {
                for (int i = 0; i < pNumberOfRandomsPerFactor; i++)
                {
                    // Names are zero-padded to two digits, e.g. Random00, Random07, and are passed
                    // on as the learner's name for the run.
                    pTasks.Enqueue(new Task(String.Format("Random{0:00}", i), f, StartingStructureType.Random));
                }

            }

            // Example: 3 factors with 2 random starts each give 3 * (1 + 2) = 9 expected
            // structures.
            pStructuresInTotal = pFactorList.Count * (1 + pNumberOfRandomsPerFactor);
        }

        /// <summary>
        /// Worker loop for one thread: it takes one task under the lock, runs the search for the
        /// chosen score type, stores and logs the result, then calls itself again to take the next
        /// task; it returns when the queue is empty. The argument must be the boxed int thread id,
        /// which picks the writer and learner slot.
        /// </summary>
        private void PerformSearch(object threadIdObject)
        {
            Task task = null;
            Random random = null;

            if (!(threadIdObject is int)) { throw new ArgumentException("object threadId is not int"); }
            int threadId = (int)threadIdObject;

            // Dequeueing and drawing the seed happen together under one lock, so two threads never
            // take the same task or use pRandom at the same time.
            lock (pTasksLock)
            {
                if (pTasks.Count > 0)
                {
                    task = pTasks.Dequeue();
                    // Random is not thread-safe: each search gets one of its own
                    random = new Random(pRandom.Next());
                }
            }

            // A null task means the queue was empty, which ends this thread's chain of calls.
            if (!(task is null))
            {

                pDecomposableLearners[threadId] = new DecomposableLearner(pScoreFunctionType, Progress, task.Factor, pStreamWriters[threadId], random, task.Name);

                // AIC and BIC use the greedy search from the task's starting structure; PC ignores
                // the starting structure, and any other score type runs no search, leaving
                // StructureFound to the learner.
                if (pScoreFunctionType == ScoreFunctionType.AIC || pScoreFunctionType == ScoreFunctionType.BIC)
                {
                    pDecomposableLearners[threadId].SearchForModelByGreed(task.StartingStructureType);
                }
                else if (pScoreFunctionType == ScoreFunctionType.PC)
                {
                    pDecomposableLearners[threadId].PC();
                }
                
                if (!(pDecomposableLearners[threadId].StructureFound is null))
                {
                    // Only non-null results are stored, so StructureCount and the best-structure
                    // list see successful searches only.
                    task.Factor.AddStructures(pDecomposableLearners[threadId].StructureFound);
                }

                if (pDecomposableLearners[threadId].StructureFound is null)
                {
                    pStreamWriters[threadId].WriteLine("\t\tNo proper structure found.");
                }
                else
                {
                    // The joint probabilities are computed from the found graph and written to
                    // this thread's own log, so no locking is needed for the writer.
                    CalculateJointProbabilities(pStreamWriters[threadId],
                                                task.Factor,
                                                pDecomposableLearners[threadId].StructureFound.Graph);
                }

                // Recursion replaces a loop here: each finished task leads straight to the next
                // dequeue attempt.
                PerformSearch(threadIdObject);
            }

        }

        /// <summary>
        /// Writes, for every configuration chosen in the constructor, the joint probability under
        /// the given graph next to its relative frequency, then prints both lists as R vectors.
        /// Relative frequency is the configuration's count over the factor's total rows; e.g. a
        /// count of 5 out of 200 rows gives 0.025, and since Configurations holds one entry per
        /// counted row, the denominator includes count-column repeats.
        /// </summary>
        private void CalculateJointProbabilities(StreamWriter streamWriter, Factor factor, BidirectionalGraph<State, Edge<State>> graph)
        {
            if (factor.JointProbabilitiesToCalculate.Count == 0)
            {
                streamWriter.WriteLine("\t\tNone joint probabilities were to be calculated.");
            }
            else
            {
                double sumP = 0, sumrf = 0;
                double joinProb, relativeFrequency;
                streamWriter.WriteLine();
                streamWriter.WriteLine("The chosen " + factor.JointProbabilitiesToCalculate.Count + " joint probabilities result with this structure in these probabilities:");
                StringBuilder rP = new StringBuilder();
                StringBuilder rf = new StringBuilder();
                rP.Append("p <- c(");
                rf.Append("rel.freq <- c(");
                foreach (Configuration conf in factor.JointProbabilitiesToCalculate)
                {
                    streamWriter.Write("\t" + ConditionalProbability(conf.Evidence));
                    joinProb = factor.JointProbability(graph, conf.Evidence);
                    sumP += joinProb;
                    streamWriter.Write(" = " + joinProb);
                    relativeFrequency = Convert.ToDouble(conf.Count) / Convert.ToDouble(factor.Configurations.Count);
                    sumrf += relativeFrequency;
                    streamWriter.WriteLine(" (relative frequency is " + conf.Count + "/" + factor.Configurations.Count + " = " + relativeFrequency + ")");
                    streamWriter.Flush();
                    // Replacing a comma with a period makes numbers printed with a comma decimal
                    // separator readable as R numeric literals.
                    rP.Append(joinProb.ToString().Replace(',', '.'));
                    rP.Append(",");
                    rf.Append(relativeFrequency.ToString().Replace(',', '.'));
                    rf.Append(",");
                }
                // Drops the trailing comma left by the loop; the list is non-empty in this branch,
                // so there is always one to remove.
                rP.Remove(rP.Length - 1, 1);
                rP.Append(")");
                rf.Remove(rf.Length - 1, 1);
                rf.Append(")");
                streamWriter.WriteLine("sum(P) = " + sumP);
                streamWriter.WriteLine("sum(relative frequency) = " + sumrf);

                streamWriter.WriteLine();
                streamWriter.WriteLine("R-code:");
                streamWriter.WriteLine(rP);
                streamWriter.WriteLine(rf);
                streamWriter.Flush();
            }
        }

        /// <summary>
        /// Formats evidence as a label such as "P( a = 1 , b = 2 )"; the counter puts separators
        /// only between entries, and an empty dictionary yields "P(  )".
        /// </summary>
        private string ConditionalProbability(Dictionary<string, int> evidence)
        {
            StringBuilder str = new StringBuilder();
            str.Append("P( ");
            int i = 0;
            foreach (KeyValuePair<string, int> kvp in evidence)
            {
                i++;
                str.Append(kvp.Key + " = " + kvp.Value);
                if (evidence.Count > i)
                {
                    str.Append(" , ");
                }
            }
            str.Append(" )");

            return str.ToString();
        }

        /// <summary>
        /// Writes a summary of the factor's distinct configurations to path/filename, optionally
        /// inside a per-factor subfolder. It walks DistinctConfigurations in their stored order and
        /// groups each run of consecutive entries with the same Count into one line.
        /// </summary>
        private void WriteStats(Factor factor, string filename, bool inSeparateFactorFolder)
        {
            string path = pPathPrefix;
            if (inSeparateFactorFolder)
            {
                path += "/" + factor.Name;

                // Folder creation errors are swallowed; if the folder is still missing, the
                // StreamWriter below fails instead.
                if (!Directory.Exists(pPathPrefix + "/" + factor.Name))
                {
                    try
                    {
                        Directory.CreateDirectory(pPathPrefix + "/" + factor.Name);
                    }
                    catch { }
                }
            }

            // The false argument overwrites any existing file, so each call starts the stats file
            // fresh.
            using (StreamWriter sw = new StreamWriter(path + "/" + filename, false))
            {
                sw.WriteLine("This factor contains " + factor.Configurations.Count + " configurations with " + factor.DistinctConfigurations.Count + " distinct ones:");
                int numberOfUniqueConfigurations = 0;
                int prevCountValue = -1;

                // Run-length grouping: with counts 5, 5, 2 in that order it writes "2
                // configurations which appears 5 times each" and then, after the loop, "1
                // configurations which appears 2 times each".
                foreach (Configuration dC in factor.DistinctConfigurations)
                {
                    if (prevCountValue == -1)
                    {
                        prevCountValue = dC.Count;
                    }
                    
                    // The first entry sets prevCountValue just above, so it always starts the
                    // first run with a count of 1.
                    if (prevCountValue == dC.Count)
                    {
                        numberOfUniqueConfigurations++;
                    }
                    else
                    {
                        sw.WriteLine("\t" + numberOfUniqueConfigurations + " configurations which appears " + prevCountValue + " times each");
                        numberOfUniqueConfigurations = 1;
                    }
                    prevCountValue = dC.Count;
                }
                // The last run is never closed inside the loop, so it is written here.
                sw.WriteLine("\t" + numberOfUniqueConfigurations + " configurations which appears " + prevCountValue + " times each");


            }

        }
        
        /// <summary>
        /// Must run after CreateTasks, because it sizes the thread arrays from the number of queued
        /// tasks. It sets the score type, creates a folder named after it, writes stats for each
        /// factor into its subfolder, and opens one info log per thread.
        /// </summary>
        private void PrepareSearchForStructure(ScoreFunctionType scoreFunctionType)
        {
            pScoreFunctionType = scoreFunctionType;

            // The folder is named after the enum value, e.g. BIC, so runs with different score
            // functions write to separate folders.
            pPathPrefix = pScoreFunctionType.ToString();
            if (!Directory.Exists(pPathPrefix))
            {
                Directory.CreateDirectory(pPathPrefix);
            }


            foreach (Factor f in pFactorList)
            {
                WriteStats(f, "stats.log", true);
            }

            // Never starts more threads than tasks; e.g. 8 requested threads with 3 tasks gives 3
            // threads, so no thread starts with nothing to do.
            if (pTasks.Count < pNumberOfThreads)
            {
                pNumberOfThreads = pTasks.Count;
            }

            pStreamWriters = new StreamWriter[pNumberOfThreads];
            pDecomposableLearners = new DecomposableLearner[pNumberOfThreads];
            pThreads = new Thread[pNumberOfThreads];

            for (int i = 0; i < pNumberOfThreads; i++)
            {
                // The false argument truncates each info-N.log from earlier runs.
                pStreamWriters[i] = new StreamWriter(pPathPrefix + "/info-" + i + ".log", false);
            }
        }

        /// <summary>
        /// Lets the user define the edges of one network, either from a file or by answering
        /// prompts, then applies the same edges to every factor and writes stats and joint
        /// probabilities for each factor into the Manual folder. Pressing C at any key prompt, or
        /// any failure while reading the edge file, returns before anything is written. Prompts go
        /// to textWriter while answers are read from the console.
        /// </summary>
        public void CreateStructureManually(TextWriter textWriter)
        {
            pPathPrefix = "Manual";

            if (!Directory.Exists(pPathPrefix))
            {
                Directory.CreateDirectory(pPathPrefix);
            }

            textWriter.WriteLine("You are now supposed to specify which destinations each states has.");

            // One graph per factor, keyed by factor name, built over that factor's own State
            // objects; edges are mirrored into each of them.
            Dictionary<string, BidirectionalGraph<State, Edge<State>>> facToGraph = new Dictionary<string, BidirectionalGraph<State, Edge<State>>>();
            foreach (Factor f in pFactorList)
            {
                BidirectionalGraph<State, Edge<State>> graph = new BidirectionalGraph<State, Edge<State>>();
                graph.AddVertexRange(f.States);
                facToGraph.Add(f.Name, graph);
            }

            BidirectionalGraph<State, Edge<State>> joinedGraph = new BidirectionalGraph<State, Edge<State>>();
            // The joined graph is built over the first factor's states; the new list holds the
            // same State objects, and it is used only to check acyclicity and draw the final
            // picture.
            List<State> joinedStates = new List<State>(pFactorList[0].States);
            joinedGraph.AddVertexRange(joinedStates);

            textWriter.WriteLine();
            textWriter.WriteLine("States available:");
            Edge<State> joinedGraphCurrentEdge;
            foreach (State s in joinedStates)
            {
                textWriter.WriteLine("\t{0}", s.Name);
            }
            textWriter.WriteLine();
            textWriter.WriteLine("If you regret, just [c]ancel!");

            ConsoleKeyInfo consoleKeyInfo;

            textWriter.WriteLine();
            List<State> stateCandidates;
            bool made = false;

            // Repeats until the key is Y or N; C cancels at once.
            do
            {
                textWriter.Write("Would you like to load the edges from a file ([y]es or [n]o)? ");
                consoleKeyInfo = Console.ReadKey(false);
                textWriter.WriteLine();

                if (consoleKeyInfo.Key == ConsoleKey.C) { textWriter.WriteLine(); textWriter.WriteLine("Cancelled!"); return; }
            }
            while (consoleKeyInfo.Key != ConsoleKey.Y && consoleKeyInfo.Key != ConsoleKey.N);

            if (consoleKeyInfo.Key == ConsoleKey.Y)
            {
                textWriter.Write("Please enter filename: ");
                string filename = Console.ReadLine();
                if (!File.Exists(filename))
                {
                    textWriter.WriteLine("File not found!");
                    return;
                }

                // Each line has the form "source: target1,target2"; spaces are removed first, so
                // "a : b, c" is read as source a with targets b and c.
                string[] data = File.ReadAllLines(filename);
                string[] parts1;
                foreach (string str in data)
                {
                    string line1 = str.Replace(" ", "");
                    parts1 = line1.Split(':');

                    // Lines without exactly one colon abort the whole load, including edges
                    // already added from earlier lines.
                    if (parts1.Length != 2)
                    {
                        textWriter.WriteLine("One colon and one colon only per line! The following line doesn't obey that:");
                        textWriter.WriteLine(str);
                        return;
                    }
                    // A source with nothing after the colon is allowed and adds no edges.
                    if (parts1[1].Length == 0)
                    {
                        continue;
                    }

                    string source = parts1[0];
                    // States are matched by exact name with an ordinal CompareTo, so case must
                    // match the header.
                    State sourceState = joinedStates.Find(delegate(State s) { return s.Name.CompareTo(source) == 0; });

                    if (sourceState is null)
                    {
                        textWriter.WriteLine("The source state \"" + source + "\" was not found.");
                        return;
                    }

                    string[] partsX = parts1[1].Split(',');
                    foreach (string target in partsX)
                    {
                        State targetState = joinedStates.Find(delegate(State s) { return s.Name.CompareTo(target) == 0; });

                        if (targetState is null)
                        {
                            textWriter.WriteLine("The target state \"" + target + "\" was not found. The line that fails:");
                            textWriter.WriteLine(str);
                            return;
                        }

                        joinedGraphCurrentEdge = new Edge<State>(sourceState, targetState);
                        joinedGraph.AddEdge(joinedGraphCurrentEdge);
                        // The edge stays in the joined graph and acyclicity is rechecked after
                        // each added edge, so the first edge that closes a cycle stops the load
                        // and names that edge.
                        if (!joinedGraph.IsDirectedAcyclicGraph())
                        {
                            textWriter.WriteLine("The edge {0} --> {1} is illigal because it introduces a cycle.", source, target);
                            return;
                        }

                        // The same edge is added to each factor's graph by looking up the states
                        // with the same names, since each factor has its own State instances.
                        foreach (Factor f in pFactorList)
                        {
                            BidirectionalGraph<State, Edge<State>> facGraph = null;
                            if (!facToGraph.TryGetValue(f.Name, out facGraph) || facGraph is null) { throw new Exception("It's no longer possible to find factor \"" + f.Name + "\""); }
                            State facSourceState = f.States.Find(delegate(State s) { return s.Name.CompareTo(source) == 0; });
                            State facTargetState = f.States.Find(delegate(State s) { return s.Name.CompareTo(target) == 0; });
                            facGraph.AddEdge(new Edge<State>(facSourceState, facTargetState));
                        }
                    }
                }
                // Marks the file load as complete so the interactive loop below is skipped.
                made = true;
            }

            // Interactive path: for each state in turn, first collects every target that can be
            // added without a cycle, then asks the user about each one.
            for (int i = 0; i < joinedStates.Count; i++)
            {
                if (made)
                {
                    break;
                }

                stateCandidates = new List<State>();

                for (int s = 0; s < joinedStates.Count; s++)
                {
                    if (i == s)
                    {
                        continue;
                    }

                    // Each candidate edge is added only to test acyclicity and removed right away,
                    // so the graph is unchanged by this probing.
                    joinedGraphCurrentEdge = new Edge<State>(joinedStates[i], joinedStates[s]);
                    joinedGraph.AddEdge(joinedGraphCurrentEdge);
                    if (joinedGraph.IsDirectedAcyclicGraph())
                    {
                        stateCandidates.Add(joinedStates[s]);
                    }
                    joinedGraph.RemoveEdge(joinedGraphCurrentEdge);
                }

                // A state with no valid target gets a message and no prompt.
                if (stateCandidates.Count == 0)
                {
                    textWriter.WriteLine("No valid edges can be made with {0} as source.", joinedStates[i].Name);
                    continue;
                }

                do
                {
                    textWriter.Write("Should {0} be source for any of {1} possible edges? ([y]es or [n]o)? ", joinedStates[i].Name, stateCandidates.Count);
                    consoleKeyInfo = Console.ReadKey(false);
                    textWriter.WriteLine();

                    if (consoleKeyInfo.Key == ConsoleKey.C) { textWriter.WriteLine(); textWriter.WriteLine("Cancelled!"); return; }
                }
                while (consoleKeyInfo.Key != ConsoleKey.Y && consoleKeyInfo.Key != ConsoleKey.N);

                if (consoleKeyInfo.Key == ConsoleKey.N)
                {
                    continue;
                }

                // else consoleKeyInfo.Key == ConsoleKey.Y
                State targetState;
                // Candidates were computed before any edge from this source was added; new edges
                // from the same source cannot form a cycle among themselves because none of the
                // candidates had a path back to it.
                foreach (State state in stateCandidates)
                {
                    targetState = state;

                    do
                    {
                        textWriter.Write("\t - should {0} --> {1} be added ([y]es or [n]o)? ", joinedStates[i].Name, targetState.Name);
                        consoleKeyInfo = Console.ReadKey(false);
                        textWriter.WriteLine();

                        if (consoleKeyInfo.Key == ConsoleKey.C) { textWriter.WriteLine(); textWriter.WriteLine("Cancelled!"); return; }
                    }
                    while (consoleKeyInfo.Key != ConsoleKey.Y && consoleKeyInfo.Key != ConsoleKey.N);

                    if (consoleKeyInfo.Key == ConsoleKey.Y)
                    {
                        joinedGraph.AddEdge(new Edge<State>(joinedStates[i], targetState));

                        foreach (Factor f in pFactorList)
                        {
                            BidirectionalGraph<State, Edge<State>> graph = null;
                            if (!facToGraph.TryGetValue(f.Name, out graph) || graph is null) { throw new Exception("It's no longer possible to find factor \"" + f.Name + "\""); }
                            // Factor states are matched to the joined-graph states with
                            // State.CompareTo rather than by name as in the file branch.
                            State sourceState = f.States.Find(delegate(State s) { return s.CompareTo(joinedStates[i]) == 0; });
                            targetState = f.States.Find(delegate(State s) { return s.CompareTo(state) == 0; });
                            graph.AddEdge(new Edge<State>(sourceState, targetState));
                        }
                    }
                }
            }

            textWriter.WriteLine();
            textWriter.WriteLine("Graph created. Starting to calculate joint probabilities.");
            textWriter.WriteLine();

            // For each factor, WriteStats first overwrites Manual/<factor>.log, then the file is
            // reopened in append mode so the joint probabilities follow the stats in the same
            // file.
            foreach (Factor f in pFactorList)
            {
                BidirectionalGraph<State, Edge<State>> graph = null;
                if (!facToGraph.TryGetValue(f.Name, out graph) || graph is null) { throw new Exception("It's no longer possible to find factor \"" + f.Name + "\""); }
                WriteStats(f, f.Name + ".log", false);
                using (StreamWriter sw = new StreamWriter(pPathPrefix + "/" + f.Name + ".log", true))
                {
                    CalculateJointProbabilities(sw, f, graph);
                }
            }

            // Only the joined graph is drawn, as "network" in the Manual folder.
            Structure.DrawDAG(joinedGraph, pPathPrefix, "network");

            textWriter.WriteLine("DONE!");
        }

        /// <summary>
        /// Performs a search for a network structure
        /// </summary>
        /// <param name="scoreFunctionType">PC, BIC or AIC</param>
        /// <param name="numberOfThreads">The number of threads to use. Each threads searches for a structure to a separate factor</param>
        /// <param name="numberOfRandomsPerFactor">The number of searches to perform per factor with a random starting point</param>
        public void SearchForStructure(ScoreFunctionType scoreFunctionType, int numberOfThreads, int numberOfRandomsPerFactor)
        {
            // Validates the counts before any task is queued; zero random starts means only the
            // empty start is run per factor.
            if (numberOfThreads <= 0) { throw new Exception("numberOfThreads must be >= 1"); }
            pNumberOfThreads = numberOfThreads;

            if (numberOfRandomsPerFactor < 0) { throw new Exception("numberOfRandomsPerThread must be >= 0"); }
            pNumberOfRandomsPerFactor = numberOfRandomsPerFactor;

            DateTime startTime = DateTime.Now;

            // The call order matters: tasks must exist before PrepareSearchForStructure sizes the
            // thread arrays from the queue length.
            CreateTasks();

            PrepareSearchForStructure(scoreFunctionType);

            // Reports the starting point, which is 0 of the total since CreateTasks cleared all
            // structures.
            Progress();

            for (int i = 0; i < pNumberOfThreads; i++)
            {
                pThreads[i] = new Thread(PerformSearch);
                // The loop index is passed as the boxed thread id that PerformSearch unpacks to
                // choose its writer and learner slot.
                pThreads[i].Start(i);
            }

            // Wait for all threads to finish
            for (int i = 0; i < pNumberOfThreads; i++)
            {
                pThreads[i].Join();
            }
            
            // After all threads have joined, each factor's stored structures are listed in score
            // order; only AIC and BIC runs get this file.
            if (scoreFunctionType == ScoreFunctionType.AIC || scoreFunctionType == ScoreFunctionType.BIC)
            {
                using (StreamWriter sw = new StreamWriter(pPathPrefix + "/best-structures.log", false))
                {
                    sw.WriteLine("Best structures:");
                    Structure[] sortedStructures;
                    foreach (Factor f in pFactorList)
                    {
                        if (f.StructureCount() > 0)
                        {
                            sw.WriteLine("\t" + f.Name);
                            // Null entries in the sorted array are skipped when writing.
                            sortedStructures = f.StructuresSortedByScore();
                            foreach (Structure s in sortedStructures)
                            {
                                if (!(s is null))
                                {
                                    sw.WriteLine("\t\t" + s.Name + " has score = " + s.Score);
                                }
                            }
                        }
                    }
                }
            }

            TimeSpan searchingDuration = (DateTime.Now - startTime);
            // The total duration goes only into the first thread's log, which always exists
            // because at least one thread was started.
            pStreamWriters[0].WriteLine();
            pStreamWriters[0].WriteLine("Duration in total = " + searchingDuration.TotalSeconds + " sec.");

            for (int i = 0; i < pNumberOfThreads; i++)
            {
                pStreamWriters[i].Close();
            }
        }

        /// <summary>
        /// Writes one HTML file per factor into pPathPrefix/&lt;factor&gt;, a folder that
        /// WriteStats creates during PrepareSearchForStructure.
        /// </summary>
        public void PrintAllContingencyTablesAsHtml()
        {
            foreach (Factor factor in pFactorList)
            {
                StringBuilder text = factor.PrintAllContingencyTablesAsHtml();
                File.WriteAllText(pPathPrefix + "/" + factor.Name + "/ContingencyTables.html", text.ToString());
            }
        }

        /// <summary>
        /// Strips surrounding double quotes, e.g. "\"age\"" becomes age; TrimStart and TrimEnd
        /// remove every leading and trailing quote, not just one, and strings not quoted on both
        /// ends are returned unchanged.
        /// </summary>
        private string ParseString(string str)
        {
            if (str is null) { throw new ArgumentNullException(); }

            if (str.StartsWith("\"") && str.EndsWith("\""))
            {
                str = str.TrimStart(new char[] { '\"' });
                str = str.TrimEnd(new char[] { '\"' });
            }

            return str;
        }

        /// <summary>
        /// Always splits on space and tab, then appends each user-given delimiter once; e.g. ";,;"
        /// gives space, tab, ';' and ','.
        /// </summary>
        private char[] GetDelimiters()
        {
            List<char> chars = new List<char>();
            chars.Add(' ');
            chars.Add('\t');
            // String.Split with these chars does not merge runs, so two spaces in a row produce an
            // empty column and change the column count.
            char[] delChars = pDelimiters.ToCharArray();
            for (int i = 0; i < delChars.Length; i++)
            {
                if (!chars.Contains(delChars[i]))
                {
                    chars.Add(delChars[i]);
                }
            }
            return chars.ToArray();
        }

        /// <summary>
        /// Classifies header columns: "!" marks a column to skip (added to the caller's ignore
        /// list), "#" the row count column, "@" the factor column, and every other column becomes a
        /// State remembering its column index. At most one "#" and one "@" are accepted, and
        /// variable names must be unique after quotes are removed; the out values stay -1 when no
        /// such column exists.
        /// </summary>
        private List<State> ParseHeader(string[] header,
                                   List<int> ignore,
                                   out int countColumn,
                                   out int factorColumn)
        {
            List<State> states = new List<State>();
            countColumn = -1;
            factorColumn = -1;

            for (int i = 0; i < header.Length; i++)
            {
                if (header[i] == "!")
                {
                    ignore.Add(i);
                }
                else if (header[i] == "#")
                {
                    if (countColumn >= 0) { throw new Exception("Only one count column (marked with #) accepted"); }
                    countColumn = i;
                }
                else if (header[i] == "@")
                {
                    if (factorColumn >= 0) { throw new Exception("Only one factor column (marked with @) accepted"); }
                    factorColumn = i;
                }
                else
                {
                    string str = ParseString(header[i]);
                    if (states.Exists(delegate(State state) { return state.Name == str; }))
                    {
                        throw new Exception("The names of the variables must be unique! The name \"" + header[i] + "\" occured several times.");
                    }
                    states.Add(new State(str, i));
                }
            }

            return states;
        }

        /// <summary>
        /// First pass over the data rows, skipping the header, that only finds factor names; every
        /// row must have as many columns as the header, and a folder is created for each new name.
        /// </summary>
        private void ParseFactors(string[] lines,
                                  char[] splitChars,
                                  int columns,
                                  int factorColumn)
        {
            string factorName;
            string[] linePartsStr;

            for (int i = 1; i < lines.LongLength; i++)
            {
                linePartsStr = lines[i].Split(splitChars);
                if (linePartsStr.Length != columns) { throw new Exception("The line \"" + lines[i] + "\" doesn't contain " + columns + " columns as the header"); }
                factorName = ParseString(linePartsStr[factorColumn]);

                if (!pFactorDictionary.ContainsKey(factorName))
                {
                    pFactorDictionary.Add(factorName, new Factor(factorName));

                    // pPathPrefix is still empty while loading, so these folders are created
                    // directly in the working directory.
                    if (!Directory.Exists(System.IO.Path.Combine(pPathPrefix, factorName)))
                    {
                        try
                        {
                            Directory.CreateDirectory(System.IO.Path.Combine(pPathPrefix, factorName));
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Gives each factor its own copy of every State, so observation counts registered while
        /// loading are kept separately per factor.
        /// </summary>
        private void FillStateInFactors(List<State> states)
        {
            foreach (State state in states)
            {
                foreach (Factor factor in pFactorList)
                {
                    factor.States.Add(new State(state.Name, state.ColumnNumber));
                }
            }
        }

        /// <summary>
        /// Reads the whole file, parses the header, builds the factors, then turns every data row
        /// into a Configuration of Observations for its factor. A row's configuration is added as
        /// many times as its count column says, or once when there is none, and each addition
        /// registers its observations on the factor's states. Distinct configurations are counted
        /// and the console dialog for joint probabilities runs last.
        /// </summary>
        private void LoadData()
        {
            char[] splitChars = GetDelimiters();

            string[] lines = File.ReadAllLines(Path);
            string[] headerParts = lines[0].Split(splitChars);
            int numberOfColumns = headerParts.Length;

            List<int> ignore = new List<int>();
            int countColumn;
            int factorColumn;
            List<State> states = ParseHeader(headerParts, ignore, out countColumn, out factorColumn);
            if (states.Count == 0) { throw new Exception("No states specified!"); }

            // Without an "@" column, all rows belong to one factor named All.
            string onlyFactorName = "All"; // used when no factors given
            Factor onlyFactor = new Factor(onlyFactorName);
            if (factorColumn < 0)
            {
                pFactorDictionary.Add(onlyFactor.Name, onlyFactor);

                if (!Directory.Exists(System.IO.Path.Combine(pPathPrefix, onlyFactorName)))
                {
                    try
                    {
                        Directory.CreateDirectory(System.IO.Path.Combine(pPathPrefix, onlyFactorName));
                    }
                    catch { }
                }
            }
            else
            {
                ParseFactors(lines, splitChars, numberOfColumns, factorColumn);
            }

            // Factor order in the list follows the dictionary's value order, and everything later
            // iterates this list.
            pFactorList = new List<Factor>(pFactorDictionary.Values);
            if (pFactorList.Count == 0) { throw new Exception("No factors available!"); }

            FillStateInFactors(states);

            string[] configurationParts;
            List<Observation> observations;
            Configuration newConfiguration;
            int numberOfCounts;

            Factor currentFactor = onlyFactor;

            // Row loop, skipping the header; with a factor column each row picks its factor by
            // name, otherwise every row goes to the single All factor.
            for (int i = 1; i < lines.LongLength; i++)
            {
                numberOfCounts = 1;
                configurationParts = lines[i].Split(splitChars);
                // Column counts were already checked by ParseFactors when a factor column exists,
                // so indexing the factor column here cannot go out of range.
                if (factorColumn >= 0)
                {
                    string currentFactorName = ParseString(configurationParts[factorColumn]);
                    if (!pFactorDictionary.TryGetValue(currentFactorName, out currentFactor)) { throw new Exception("The factor \"" + currentFactorName + "\" wasn't found in the dictionary"); }
                }

                if (configurationParts.Length != numberOfColumns) { throw new Exception("Expected " + numberOfColumns + " columns as in header, but the line \"" + lines[i] + "\" only contains " + configurationParts.Length + " columns"); }

                observations = new List<Observation>();
                for (int cN = 0; cN < numberOfColumns; cN++)
                {
                    if (ignore.Contains(cN))
                    {
                        continue;
                    }
                    else if (cN == countColumn)
                    {
                        // The count column must hold an integer; Int32.Parse throws on anything
                        // else.
                        numberOfCounts = Int32.Parse(configurationParts[cN]);
                    }
                    else if (cN == factorColumn)
                    {
                        continue;
                    }
                    else
                    {
                        // The state is looked up in the current factor's own state list by column
                        // index, so observations attach to that factor's copies.
                        State state = currentFactor.States.Find(delegate(State s) { return cN == s.ColumnNumber; });
                        if (state is null) { throw new Exception("State from column no. " + (cN) + " couldn't be found"); }
                        // Guards against two columns mapping to the same state name within one
                        // row.
                        if (observations.Exists(delegate(Observation o) { return o.State.Name == state.Name; })) { throw new Exception("An observation for state \"" + state.Name + "\" already exists in the current configuration!"); }
                        observations.Add(new Observation(state, Int32.Parse(configurationParts[cN])));
                    }
                }

                newConfiguration = new Configuration(observations);
                // Adds the same Configuration instance count times; e.g. a count of 3 passes the
                // test for 3, 2 and 1 and stops at 0, and a count of 0 or below adds the row not
                // at all.
                while (numberOfCounts-- >= 1)
                {
                    currentFactor.Configurations.Add(newConfiguration);
                    foreach (Observation o in newConfiguration.Observations)
                    {
                        o.State.RegisterObservation(o);
                    }
                }
            }

            // Loading is done; later code uses pFactorList only.
            pFactorDictionary = null;
            CalculateDistinctConfigurationsInEachFactor();
            ChoseJointProbabilitiesToCalculate();
        }

        /// <summary>
        /// Builds each factor's DistinctConfigurations by scanning its rows in order: a
        /// configuration with no equal entry yet is added and its Count incremented, otherwise the
        /// equal entry's Count is incremented. So the first occurrence of each configuration is the
        /// stored instance and ends up holding the number of rows equal to it, e.g. 3 equal rows
        /// give that entry a Count of 3.
        /// </summary>
        private void CalculateDistinctConfigurationsInEachFactor()
        {
            Configuration currentEqualConfiguration;

            foreach (Factor f in pFactorList)
            {
                foreach (Configuration c in f.Configurations)
                {
                    currentEqualConfiguration = null;

                    // The scan compares against every distinct entry with CompareTo, so the work
                    // grows with rows times distinct configurations.
                    foreach (Configuration distinctConfiguration in f.DistinctConfigurations)
                    {
                        if (c.CompareTo(distinctConfiguration) == 0)
                        {
                            currentEqualConfiguration = distinctConfiguration;
                        }
                    }

                    if (currentEqualConfiguration is null)
                    {
                        f.DistinctConfigurations.Add(c);
                        c.Count += 1;
                    }
                    else
                    {
                        currentEqualConfiguration.Count += 1;
                    }
                }
                // Sorting uses Configuration's own ordering; WriteStats relies on this order when
                // grouping equal counts.
                f.DistinctConfigurations.Sort();
            }
        }

        /// <summary>
        /// Console dialog for choosing which joint probabilities each factor reports: with one
        /// factor it goes straight to the per-factor dialog, otherwise one answer (a, d, n or s)
        /// applies to all factors, and s falls back to asking per factor.
        /// </summary>
        private void ChoseJointProbabilitiesToCalculate()
        {
            Console.WriteLine();
            Console.WriteLine("Decide which joint probabilities to calculate.");
            Console.WriteLine();

            if (pFactorList.Count == 1)
            {
                ChoseJointProbabilitiesForFactorToCalculate(pFactorList[0]);
            }
            else
            {
                string choise = "";

                do
                {
                    Console.Write("For all {0} factors then ", pFactorList.Count);
                    Console.Write("(calculate [a]ll possible, the [d]istinct, [n]one, or [s]pecify for each factor): ");
                    choise = Console.ReadLine();
                }
                while (!(choise == "a" || choise == "d" || choise == "n" || choise == "s"));

                if (choise == "n")
                {
                    return;
                }
                else if (choise == "d")
                {
                    foreach (Factor factor in pFactorList)
                    {
                        factor.JointProbabilitiesToCalculate.AddRange(factor.DistinctConfigurations);
                    }
                }
                else if (choise == "s")
                {
                    foreach (Factor factor in pFactorList)
                    {
                        ChoseJointProbabilitiesForFactorToCalculate(factor);
                    }
                }
                else if (choise == "a")
                {
                    string answer = "";
                    do
                    {
                        Console.Write("Are you absolutely sure? It might take infinitely long time! Please write yes or no: ");
                        answer = Console.ReadLine();
                    } while (!(answer == "yes" || answer == "no"));

                    if (answer == "yes")
                    {
                        foreach (Factor factor in pFactorList)
                        {
                            GetAllJointProbability(factor);
                        }
                    }
                    else
                    {
                        // Answering no to the confirmation restarts the whole dialog from the top.
                        ChoseJointProbabilitiesToCalculate();
                    }
                }
            }
        }

        /// <summary>
        /// Per-factor version of the dialog; the offered total is the product over states of their
        /// used values, e.g. states with 2, 3 and 4 used values give 24.
        /// </summary>
        private void ChoseJointProbabilitiesForFactorToCalculate(Factor f)
        {
            long numberOfAllPossibleObservations = 1;
            string choise = "";
            string answer = "";

            foreach (State state in f.States)
            {
                numberOfAllPossibleObservations *= state.NumberOfStates - state.NumberOfUnusedStates;
            }

            do
            {
                Console.Write("Factor \"{0}\" ", f.Name);
                Console.Write("(calculate [a]ll {0} possible, the {1} [d]istinct, [n]one, or [s]pecify): ", numberOfAllPossibleObservations, f.DistinctConfigurations.Count);
                choise = Console.ReadLine();
            }
            while (!(choise == "a" || choise == "d" || choise == "n" || choise == "s"));

            // Choosing n leaves the factor's list empty, which later makes
            // CalculateJointProbabilities print its "none" message.
            if (choise == "n")
            {

            }
            else if (choise == "d")
            {
                f.JointProbabilitiesToCalculate.AddRange(f.DistinctConfigurations);
            }
            else if (choise == "s")
            {
                GetSpecificJointProbability(f);
            }
            else if (choise == "a")
            {
                do
                {
                    Console.Write("Are you absolutely sure? It might take infinitely long time! Please write yes or no: ");
                    answer = Console.ReadLine();
                } while (!(answer == "yes" || answer == "no"));

                if (answer == "yes")
                {
                    GetAllJointProbability(f);
                }
                else
                {
                    // A no restarts this factor's dialog by calling itself again.
                    ChoseJointProbabilitiesForFactorToCalculate(f);
                }
            }


        }

        /// <summary>
        /// Lets the user type one value per state, repeating for as many configurations as wanted;
        /// a value is accepted only if it lies between the state's minimum and maximum and was
        /// observed at least once. Each entered configuration then takes the Count of the first
        /// equal row in the factor.
        /// </summary>
        private void GetSpecificJointProbability(Factor f)
        {
            int stateNumber;
            bool isOk;
            string answer;
            List<Configuration> confs = new List<Configuration>();
            List<Observation> obsv;
            do
            {
                obsv = new List<Observation>();

                foreach (State state in f.States)
                {
                    isOk = false;
                    do
                    {
                        Console.Write("{0} ( ", state.Name);

                        // GetStateCounts is indexed from the state's minimum value, so value i is
                        // at index i - MinObservationValue; only values with a nonzero count are
                        // listed.
                        for (int i = state.MinObservationValue; i <= state.MaxObservationValue; i++)
                        {
                            if (state.GetStateCounts[i - state.MinObservationValue] > 0)
                            {
                                Console.Write("{0} ", i);
                            }
                        }

                        Console.Write(") = ");
                        // Non-numbers, out-of-range numbers and unobserved values all repeat the
                        // prompt for this state.
                        if (!Int32.TryParse(Console.ReadLine(), out stateNumber))
                        {
                            isOk = false;
                        }
                        else if (stateNumber < state.MinObservationValue || stateNumber > state.MaxObservationValue)
                        {
                            isOk = false;
                        }
                        else if (state.GetStateCounts[stateNumber - state.MinObservationValue] == 0)
                        {
                            isOk = false;
                        }
                        else
                        {
                            isOk = true;
                        }
                    }
                    while (!isOk);

                    obsv.Add(new Observation(state, stateNumber));
                }
                confs.Add(new Configuration(obsv));

                do { Console.Write("Would you like to add another? [y]es or [n]o: "); answer = Console.ReadLine(); }
                while (!(answer == "y" || answer == "n"));
            }
            while (answer == "y");

            Configuration c2;
            foreach (Configuration c1 in confs)
            {
                // Find returns the first equal row in f.Configurations, which is the instance
                // CalculateDistinctConfigurationsInEachFactor stored as distinct, so its Count is
                // the full number of matching rows.
                c2 = f.Configurations.Find(delegate(Configuration c2_a) { return c1.CompareTo(c2_a) == 0; });

                if (!(c2 is null))
                {
                    c1.Count = c2.Count;
                }
            }

            f.JointProbabilitiesToCalculate.AddRange(confs);
        }

        /// <summary>
        /// Builds, for each state, one Observation per value from its minimum to its maximum,
        /// including values never observed, and turns each combination returned by
        /// CProd.Combinations into a Configuration. Combinations that equal an observed distinct
        /// configuration then take its Count before all are added to the list to calculate.
        /// </summary>
        private void GetAllJointProbability(Factor f)
        {
            List<List<Observation>> listListObservationState = new List<List<Observation>>();
            List<Observation> observationStates;

            foreach (State state in f.States)
            {
                observationStates = new List<Observation>();

                // Example: a state with minimum 1 and maximum 3 contributes the three observations
                // 1, 2 and 3.
                for (int i = state.MinObservationValue; i <= state.MaxObservationValue; i++)
                {
                    observationStates.Add(new Observation(state, i));
                }
                listListObservationState.Add(observationStates);
            }
            IEnumerable<IEnumerable<Observation>> combinations = CProd.Combinations(listListObservationState.ToArray());

            List<Configuration> confs = new List<Configuration>();

            foreach (IEnumerable<Observation> obsv in combinations)
            {
                observationStates = new List<Observation>();

                foreach (Observation o in obsv)
                {
                    observationStates.Add(o);
                }

                confs.Add(new Configuration(observationStates));
            }

            Configuration c2;
            // Counts are copied from the distinct configurations, which hold the totals for each
            // observed combination.
            foreach (Configuration c1 in f.DistinctConfigurations)
            {
                c2 = confs.Find(delegate(Configuration c2_a) { return c1.CompareTo(c2_a) == 0; });

                if (c2 != null)
                {
                    c2.Count = c1.Count;
                }
            }

            f.JointProbabilitiesToCalculate.AddRange(confs);

        }

        /// <summary>
        /// Prints each factor's states with how often each value was observed, reading
        /// GetStateCounts from the state's minimum value upward.
        /// </summary>
        public void PrintFactorsAndStatesWithin()
        {
            int[] countArray;
            foreach (Factor factor in pFactorList)
            {
                Console.WriteLine(factor.Name);
                foreach (State state in factor.States)
                {
                    Console.WriteLine("\t" + state.Name);
                    countArray = state.GetStateCounts;
                    for (int i = 0; i < countArray.Length; i++)
                    {
                        // The index is shifted back to the value; e.g. with a minimum of 1, index
                        // 0 prints value 1.
                        Console.WriteLine("\t\t\"" + (i + state.MinObservationValue) + "\" observed " + countArray[i] + " time(s)");
                    }
                }
            }
        }

    }
}
