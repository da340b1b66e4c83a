/*
 * Holds a dataset of configurations over a set of states and estimates statistics from it by
 * counting: contingency tables between states, the joint probability of full evidence under a
 * directed graph whose in-edges give each state's parents, and the conditional mutual information
 * of two states given others. Every estimate rescans Configurations and finds observations by
 * state name through State.CompareTo, so each configuration must carry an observation for every
 * state involved. It also keeps a lock-guarded list of candidate structures that callers add to,
 * clear and read back by descending score. Two report methods render contingency tables as HTML or
 * plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuickGraph;

namespace SL
{
    class Factor
    {
        private String pName;

        /// <summary>
        /// The states the data covers; JointProbability walks this list, and the HTML report pairs
        /// its entries in this order.
        /// </summary>
        private List<State> pStates = new List<State>();

        /// <summary>
        /// One entry per data row; every counting method below scans this whole list on each call.
        /// </summary>
        private List<Configuration> pConfigurations = new List<Configuration>();
        private List<Configuration> pDistinctConfigurations = new List<Configuration>();

        /// <summary>
        /// Guards pStructures only; States, Configurations and the other lists are handed out
        /// without any locking.
        /// </summary>
        private Object pStructuresLock = new Object();
        private List<Structure> pStructures = new List<Structure>();

        private List<Configuration> pJointProbabilitiesToCalculate = new List<Configuration>();

        public Factor(String name)
        {
            if (name == null)
            {
                throw new ArgumentNullException();
            }
            // A null name is rejected above, so Name is never null.
            pName = name;
        }

        public int StructureCount()
        {
            int count = 0;
            lock (pStructuresLock)
            {
                count = pStructures.Count;
            }
            return count;
        }

        public String Name
        {
            get { return pName; }
        }

        public void AddStructures(Structure structure) {
            // Every access to pStructures takes pStructuresLock, so adding, clearing, counting and
            // sorting never interleave.
            lock (pStructuresLock)
            {
                pStructures.Add(structure);
            }
        }

        public void ClearStructures() {
            lock (pStructuresLock)
            {
                pStructures.Clear();
            }
        }

        public Structure[] StructuresSortedByScore()
        {
            // The comparison is negated, so the stored list itself is left sorted by descending
            // Score, highest first; the returned array is a copy taken under the lock, so later
            // additions do not change it.
            lock (pStructuresLock)
            {
                //Default sort order of sort is ascending
                pStructures.Sort((a, b) => a.Score.CompareTo(b.Score) * -1);
                return pStructures.ToArray();
            }
        }


        public List<State> States {get {return pStates;}}
        /// <summary>
        /// These are the live lists, not copies; rows added to Configurations are seen by every
        /// method on its next call.
        /// </summary>
        public List<Configuration> Configurations { get { return pConfigurations; } }
        public List<Configuration> DistinctConfigurations { get { return pDistinctConfigurations; } }
        public List<Configuration> JointProbabilitiesToCalculate { get { return pJointProbabilitiesToCalculate; } }



        /// <summary>
        /// Counts how often each pair of values of the two states occurs together; rows index
        /// state1 and columns index state2, each by value minus that state's MinObservationValue,
        /// so for a state seen with values 1 to 3, value 2 lands at index 1.
        /// </summary>
        public Int32[,] GetContingencyTable(State state1, State state2)
        {
            Int32[,] result = new Int32[state1.NumberOfStates, state2.NumberOfStates];
            for (int i = 0; i < state1.NumberOfStates; i++)
            {
                for (int j = 0; j < state2.NumberOfStates; j++)
                {
                    result[i, j] = 0;
                }
            }

            Observation observationOfState1;
            Observation observationOfState2;

            foreach (Configuration c in Configurations)
            {
                Predicate<Observation> pred1 = a => a.State.CompareTo(state1) == 0;
                Predicate<Observation> pred2 = a => a.State.CompareTo(state2) == 0;
                // Find returns null when a configuration lacks an observation of the state, and
                // reading Value then throws, so every configuration must hold both states; a value
                // outside a state's Min..Max range falls outside the array and also throws.
                observationOfState1 = c.Observations.Find(pred1);
                observationOfState2 = c.Observations.Find(pred2);
                result[observationOfState1.Value - state1.MinObservationValue, observationOfState2.Value - state2.MinObservationValue]++;
            }
            return result;
        }

        /// <summary>
        /// Same counting, but the columns enumerate every joint assignment of states2, so the
        /// column count is the product of their NumberOfStates; with an empty list there is one
        /// column and the table reduces to state1's value counts.
        /// </summary>
        public Int32[,] GetContingencyTable(State state1, List<State> states2)
        {
            int columns = 1;
            foreach (State state2 in states2)
            {
                columns *= state2.NumberOfStates;
            }
            Int32[,] result = new Int32[state1.NumberOfStates, columns];

            foreach (Configuration c in Configurations)
            {
                // the column is the joint configuration of states2, each value a digit of its own number of states
                int col = 0;
                foreach (State state2 in states2)
                {
                    // Mixed-radix encoding with the first state most significant: for states2 of
                    // sizes 2 and 3 with offsets 1 and 2, col = (0*2+1)*3+2 = 5 out of 6 columns.
                    col = col * state2.NumberOfStates + c.Observations.Find(a => a.State.CompareTo(state2) == 0).Value - state2.MinObservationValue;
                }
                result[c.Observations.Find(a => a.State.CompareTo(state1) == 0).Value - state1.MinObservationValue, col]++;
            }
            return result;
        }

        /// <summary>
        /// Multiplies, over every state in States, the fraction of configurations where the state
        /// takes its evidence value among those where its parents take theirs; evidence is keyed by
        /// state name and must give a value for every state and parent. A missing value, a value
        /// never observed, or a parent combination absent from the data prints a message and
        /// returns 0.
        /// </summary>
        public Double JointProbability(BidirectionalGraph<State, Edge<State>> graph, Dictionary<String, Int32> evidence) {
            Double result = 1;
            List<Edge<State>> inEdges;

            foreach (State state in this.pStates)
            {
                Int32 value = 0;
                if (!evidence.TryGetValue(state.Name, out value))
                {
                    System.Console.WriteLine("Evidence for " + state.Name + " not given");
                    return 0;
                }
                // The bounds tests come first, and || stops at the first true one, so
                // GetStateCounts is only indexed for values inside the state's range; a value in
                // range but with count 0 is rejected too.
                if ((state.MinObservationValue > value) || (state.MaxObservationValue < value) || (state.GetStateCounts[value - state.MinObservationValue] == 0))
                {
                    System.Console.WriteLine("Evidence for " + state.Name + " was " + value + " but that value was never observed");
                    return 0;
                }
                List<State> parents = new List<State>();
                // Parents are the sources of the state's incoming edges; a state with none is
                // weighed by its plain frequency over all configurations, since every
                // configuration then passes the parent check.
                inEdges = new List<Edge<State>>(graph.InEdges(state));
                foreach (Edge<State> e in inEdges)
                    parents.Add(e.Source);


                Int32[] parentValues = new Int32[parents.Count];
                for (int i = 0; i < parents.Count; i++)
                {
                    // Parent evidence is kept as raw values and compared below with raw
                    // observation values, with no offset applied.
                    if (!evidence.TryGetValue(parents[i].Name, out parentValues[i]))
                    {
                        System.Console.WriteLine("Evidence for the parent " + parents[i].Name + " of " + state.Name + " not given");
                        return 0;
                    }
                }


                // the condictional percentage of occurance given the evidence for all the parents
                Int32[] percentageWithEvidence = new Int32[state.NumberOfStates];
                for (int i = 0; i < percentageWithEvidence.Length; i++)
                {
                    percentageWithEvidence[i] = 0;
                }
                // Keeps only configurations whose parent observations all match the evidence and
                // tallies the state's value in them by offset from MinObservationValue.
                foreach (Configuration c in Configurations)
                {
                    Boolean nothingWrong = true;
                    for (int i = 0; i < parents.Count; i++) { 
                        Predicate<Observation> pred1 = a => a.State.CompareTo(parents[i]) == 0;
                        Observation o = c.Observations.Find(pred1);
                        if (o.Value != parentValues[i])
                        {
                            nothingWrong = false;
                            break;
                        }
                    }
                    if (nothingWrong)
                    {
                        Predicate<Observation> pred2 = a => a.State.CompareTo(state) == 0;
                        Observation o = c.Observations.Find(pred2);
                        percentageWithEvidence[o.Value - state.MinObservationValue]++;
                    }
                }
                Int32 sum = 0;
                for (int i = 0; i < percentageWithEvidence.Length; i++)
                    sum += percentageWithEvidence[i];
                if (sum == 0)
                {
                    System.Console.WriteLine("The combination of evidence is not found in the data");
                    return 0;
                }



                // Example: if 4 configurations match the parents and the state takes its evidence
                // value in 3 of them, the running product is multiplied by 3/4 = 0.75.
                result *= Convert.ToDouble(percentageWithEvidence[value - state.MinObservationValue]) / Convert.ToDouble(sum);
            }
            return result;
        }

        ////// Stuff for calculating mutual information

        //count the single count occurances
        private double SingleCount(State S, int s, List<Configuration> Configurations)
        {

            // Returns the fraction of the given configurations holding an observation of S with
            // value s, an estimate of P(S = s); an empty list yields 0 instead of dividing by
            // zero. The parameter hides the Configurations property, so the conditioned callers
            // can pass a filtered subset.
            if (Configurations.Count == 0)
            {
                return 0;
            }
            int count = 0;

            foreach (Configuration c in Configurations)
            {
                if (c.Observations.Exists(o => ((o.Value == s) && (o.State.CompareTo(S) == 0))))
                {
                    count++;
                }
            }
            return Convert.ToDouble(count) / Convert.ToDouble(Configurations.Count);
        }
        private double SingleCount(State S, int s)
        {
            // Unconditioned form: the fraction is taken over the whole dataset.
            return SingleCount(S, s, Configurations);
        }

        // whether the configuration holds each of the observations
        private bool HoldsAll(Configuration c, IEnumerable<Observation> observations)
        {
            // An empty observation set holds in every configuration, since All is true on an empty
            // sequence.
            return observations.All(x => c.Observations.Exists(o => ((o.Value == x.Value) && (o.State.CompareTo(x.State) == 0))));
        }

        /// <summary>
        /// Estimates P(S = s | cs) by restricting to configurations that hold every observation in
        /// cs and taking the fraction there; if none match, the result is 0.
        /// </summary>
        private double SingleCountConditioned(State S, int s, IEnumerable<Observation> cs)
        {
            List<Configuration> newConfigurations = new List<Configuration>();

            foreach (Configuration c in Configurations)
            {
                if (HoldsAll(c, cs))
                {
                    newConfigurations.Add(c);
                }
            }
            return SingleCount(S, s, newConfigurations);
        }

        /// <summary>
        /// Estimates P(S1 = s1, S2 = s2 | cs) the same way, returning 0 when no configuration
        /// matches cs.
        /// </summary>
        private double DoubleCountConditioned(State S1, int s1, State S2, int s2, IEnumerable<Observation> cs)
        {
            List<Configuration> newConfigurations = new List<Configuration>();

            foreach (Configuration c in Configurations)
            {
                if (HoldsAll(c, cs))
                {
                    newConfigurations.Add(c);
                }
            }
            if (newConfigurations.Count == 0)
            {
                return 0;
            }
            int count = 0;
            foreach (Configuration c in newConfigurations)
            {
                if (c.Observations.Exists(o => ((o.Value == s1) && (o.State.CompareTo(S1) == 0))) &&
                    c.Observations.Exists(o => ((o.Value == s2) && (o.State.CompareTo(S2) == 0))))
                {
                    count++;
                }
            }
            return Convert.ToDouble(count) / Convert.ToDouble(newConfigurations.Count);
        }

        /// <summary>
        /// Estimates the joint P(S1 = s1, S2 = s2) over all configurations; the empty check after
        /// the loop still prevents a 0/0 division, as the loop does nothing on an empty list.
        /// </summary>
        private double DoubleCount(State S1, int s1, State S2, int s2)
        {
            int count = 0;
            foreach (Configuration c in Configurations)
            {
                if (c.Observations.Exists(o => ((o.Value == s1) && (o.State.CompareTo(S1) == 0))) &&
                    c.Observations.Exists(o => ((o.Value == s2) && (o.State.CompareTo(S2) == 0))))
                {
                    count++;
                }
            }

            if (Configurations.Count == 0)
            {
                return 0;
            }

            return Convert.ToDouble(count) / (Convert.ToDouble(Configurations.Count));
        }

        /// <summary>
        /// Returns the mutual information of A and B in natural-log units, since Math.Log is used,
        /// conditioned on the states in Xs when that list is non-empty. Terms with a zero
        /// probability are skipped, which follows the convention that 0 log 0 counts as 0 and
        /// avoids dividing by zero; every value from each state's Min to Max is tried, and values
        /// never observed drop out this way.
        /// </summary>
        public double CMI(State A, State B, List<State> Xs)
        {
            double result = 0;


            if (Xs.Count == 0)
            {
                for (int a = A.MinObservationValue; a <= A.MaxObservationValue; a++)
                {
                    double Pa = SingleCount(A, a);
                    if (Pa == 0)
                        continue;
                    for (int b = B.MinObservationValue; b <= B.MaxObservationValue; b++)
                    {
                        double Pb = SingleCount(B, b);
                        if (Pb == 0)
                            continue;
                        double Pab = DoubleCount(A, a, B, b);
                        if (Pab == 0)
                            continue;
                        // Example: Pab = 0.5 with Pa = Pb = 0.5 adds 0.5 * ln(0.5 / 0.25) = 0.5 *
                        // ln 2, about 0.347.
                        result += Pab * Math.Log(Pab / (Pa * Pb));
                    }
                }
            }

            double Pac;
            double Pbc;
            double Pabc;
            double Pc;
            double tempResult;
            // Each X contributes one Observation per value from its MinObservationValue across
            // NumberOfStates values; the result sums, over each assignment cs, the share of
            // configurations matching cs times the mutual information of A and B within those
            // configurations.
            if (Xs.Count > 0)
            {
                // each joint configuration of the states conditioned on
                foreach (IEnumerable<Observation> cs in CProd.Combinations(Xs.Select(C => Enumerable.Range(C.MinObservationValue, C.NumberOfStates).Select(c => new Observation(C, c))).ToArray()))
                {
                    // Each assignment rescans the whole dataset for every (a, b) pair, so the cost
                    // grows with the product of the conditioning states' sizes, A's and B's sizes
                    // and the number of configurations.
                    tempResult = 0;
                    for (int a = A.MinObservationValue; a <= A.MaxObservationValue; a++)
                    {
                        Pac = SingleCountConditioned(A, a, cs);
                        if (Pac == 0)
                            continue;
                        for (int b = B.MinObservationValue; b <= B.MaxObservationValue; b++)
                        {
                            Pbc = SingleCountConditioned(B, b, cs);
                            if (Pbc == 0)
                                continue;
                            Pabc = DoubleCountConditioned(A, a, B, b, cs);
                            if (Pabc == 0)
                                continue;
                            tempResult += Pabc * Math.Log(Pabc / (Pac * Pbc));
                        }
                    }
                    // Pc is the fraction of all configurations matching cs; an assignment seen
                    // nowhere contributes 0, because its tempResult also stays 0.
                    Pc = Convert.ToDouble(Configurations.FindAll(conf => HoldsAll(conf, cs)).Count) / Convert.ToDouble(Configurations.Count);
                    result += Pc * tempResult;
                }
            }


            return result;
        }

        /// <summary>
        /// Builds one HTML page with an index of links followed by a table of counts for every
        /// unordered pair of states, taken in States order with the lower index first. Anchors are
        /// named first-second, so both halves of the index point at the ids the tables use; the
        /// last state gets no index line or heading of its own, since its pairs all appear under
        /// earlier states.
        /// </summary>
        public StringBuilder PrintAllContingencyTablesAsHtml()
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">");
            result.AppendLine("<html><head>");
            result.AppendLine("<title>Pairwise Contingency Tables</title>");
            result.AppendLine("</head><body>");


            result.AppendLine("<h3>Index</h3>");
            for (int i = 0; i < States.Count - 1; i++)
            {
                result.AppendLine("<a href=\"#" + States[i].Name + "\">" + States[i].Name + "</a> vs.: {");
                // Links to pairs where this state comes second, so the anchor id puts the earlier
                // state first.
                for (int j = 0; j < i; j++)
                {
                    if (j > 0) result.Append(", ");
                    result.AppendLine("<a href=\"#" + States[j].Name + "-" + States[i].Name + "\">" + States[j].Name + "</a>");
                }
                for (int j = i + 1; j < States.Count; j++)
                {
                    // A separator is needed before the first link here only when the previous loop
                    // already wrote one, which happens whenever i > 0; for i = 0 the comma starts
                    // at the second link.
                    if (i > 0 || j > i + 1) result.Append(", ");
                    result.AppendLine("<a href=\"#" + States[i].Name + "-" + States[j].Name + "\">" + States[j].Name + "</a>");
                }
                result.AppendLine("}<br />");
            }

            for (int i = 0; i < States.Count - 1; i++)
            {
                result.AppendLine("<a id=\"" + States[i].Name + "\"><h3>" + States[i].Name + "</h3>");
                for (int j = i + 1; j < States.Count; j++)
                {
                    result.AppendLine("<a id=\"" + States[i].Name + "-" + States[j].Name + "\">");
                    result.AppendLine("<table border=\"1\">");
                    // Rows are States[i]'s values and columns States[j]'s, each labelled by
                    // MinObservationValue plus the offset.
                    Int32[,] cT = GetContingencyTable(States[i], States[j]);
                    result.AppendLine("<tr>");
                    result.Append("<td></td><td colspan=\"" + cT.GetLength(1) + "\"><b>"); 
                    result.Append(States[j].Name + "</b></td>");
                    result.AppendLine("<tr><td></td>");
                    for(int k = 0; k < States[j].NumberOfStates; k++){
                        result.AppendLine("<td><b>" + (States[j].MinObservationValue + k)+ "</b></td>");
                    }
                    result.AppendLine("</tr>");
                    for (int k = 0; k < cT.GetLength(0); k++)
                    {
                        result.AppendLine("<tr>");
                        result.AppendLine("<td><b>" + (States[i].MinObservationValue + k) + "</b></td>");
                        for (int q = 0; q < cT.GetLength(1); q++)
                            result.AppendLine("<td>" + cT[k,q] + "</td>");
                        result.AppendLine("</tr>");
                    }
                    result.AppendLine("</table><br /><br />");
                }
                result.AppendLine("</a>");
            }

            result.AppendLine("</body></html>");
            return result;
        }
        /// <summary>
        /// Plain-text form of one table: a header of state2's values, then one row per state1 value
        /// with its counts, each padded to width two so small counts line up.
        /// </summary>
        public StringBuilder PrintContingencyTable(State state1, State state2)
        {
            StringBuilder result = new StringBuilder();

            Int32[,] contingencyTable = GetContingencyTable(state1, state2);

            result.Append("       ");
            for (int obsv = 0; obsv < state2.NumberOfStates; obsv++)
            {
                result.Append(String.Format("{0,2} ", state2.MinObservationValue+obsv));
            }
            result.AppendLine("");
            result.AppendLine("----------------------");
            for (int row = 0; row < contingencyTable.GetLength(0); row++)
            {
                result.Append(String.Format("{0,2} | ", state1.MinObservationValue+row));
                for (int col = 0; col < contingencyTable.GetLength(1); col++)
                {
                    result.Append(String.Format("{0,2} ", contingencyTable[row, col]));
                }
                result.AppendLine("");
            }
            return result;
        }
    }
}
