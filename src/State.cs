/*
 * Represents one variable of the data: a named column that collects its observations and derives
 * from them, lazily and once, the smallest and largest value seen, the size of that value range
 * and a count per value. All observations must be registered before any of these figures is first
 * read, because the cached results are not recomputed when more observations arrive.
 */
using System;
using System.Collections.Generic;

namespace SL
{
    class State : IComparable<State>
    {
        private List<Observation> pObservations = new List<Observation>();
        private Int32 pMaxObservationValue = Int32.MinValue;
        private Int32 pMinObservationValue = Int32.MaxValue;
        private Int32 pValue;

        /// <summary>
        /// Identity is the name alone; Factor finds observations through this comparison, so two
        /// State objects with equal names stand for the same variable.
        /// </summary>
        public int CompareTo(State x)
        {
            if (x == null)
            {
                throw new ArgumentNullException();
            }
            return Name.CompareTo(x.Name);
        }

        private Int32 pColumnNumber;
        private String pName;
        

        public State(String name, Int32 columnNumber)
        {
            if (name == null)
            {
                throw new ArgumentNullException();
            }
            pName = name;
            pColumnNumber = columnNumber;
        }

        /// <summary>
        /// The column number defaults to 0.
        /// </summary>
        public State(String name) : this(name, 0) { }

        public String Name
        {
            get { return pName; }
        }
        public Int32 Value
        {
            get { return pValue; }
            set { pValue = value; }
        }
        public Int32 ColumnNumber
        {
            get { return pColumnNumber; }
        }


        public void RegisterObservation(Observation observation)
        {
            pObservations.Add(observation);
        }
        public List<Observation> Observations
        {
            get { return pObservations; }
        }


        private bool pNumberOfStatesCalculated = false;
        private int pNumberOfStates;
        /// <summary>
        /// Example: values 2, 5 and 3 give minimum 2, maximum 5 and four states, since the count
        /// spans the whole range including the unseen 4. With no observations the count is 0 and
        /// the bounds keep Int32.MaxValue and Int32.MinValue.
        /// </summary>
        private void CalcNumberOfStates()
        {
            Int32 minObserv = Int32.MaxValue, maxObserv = Int32.MinValue;

            foreach (Observation o in pObservations)
            {
                if (o.Value > maxObserv)
                    maxObserv = o.Value;
                if (o.Value < minObserv)
                    minObserv = o.Value;
            }

            pMaxObservationValue = maxObserv;
            pMinObservationValue = minObserv;
            pNumberOfStates = (pObservations.Count == 0) ? 0 : maxObserv - minObserv + 1;
            pNumberOfStatesCalculated = true;
        }

        private bool pNumberOfUnusedStatesCalculated = false;
        private int pNumberOfUnusedStates;
        /// <summary>
        /// Counts values inside the range that were never observed; for the values 2, 5 and 3 that
        /// is one, for the value 4.
        /// </summary>
        private void CalcUnusedNumberOfStates()
        {
            pNumberOfUnusedStates = 0;
            Int32[] counts = GetStateCounts;
            for (int i = 0; i < NumberOfStates; i++)
            {
                if (counts[i] == 0)
                    pNumberOfUnusedStates++;
            }
        }


        public Int32 MaxObservationValue
        {
            get
            {
                if (!pNumberOfStatesCalculated) CalcNumberOfStates();
                return pMaxObservationValue;
            }
        }
        public Int32 MinObservationValue
        {
            get
            {
                if (!pNumberOfStatesCalculated) CalcNumberOfStates();
                return pMinObservationValue;
            }
        }
        public Int32 NumberOfStates
        {
            get
            {
                if (!pNumberOfStatesCalculated) CalcNumberOfStates();
                return pNumberOfStates;
            }
        }
        public int NumberOfUnusedStates
        {
            get
            {
                if (!pNumberOfUnusedStatesCalculated) CalcUnusedNumberOfStates();
                return pNumberOfUnusedStates;
            }
        }


        private bool pStateCountsCalculated = false;
        private Int32[] pStateCounts;
        private void CalculateStateCounts()
        {
            // Slot i holds how many observations equal MinObservationValue + i, so for values 2, 5
            // and 3 the array is [1, 1, 0, 1]; each slot rescans every observation.
            Int32[] result = new Int32[NumberOfStates];
            for(int i = 0; i < NumberOfStates; i++)
            {
                result[i] = Observations.FindAll(a => a.Value == i + MinObservationValue).Count;
            }
            pStateCounts = result;
            pStateCountsCalculated = true;
        }
        /// <summary>
        /// Returns the cached array itself, so changes a caller makes to it show up in later reads.
        /// </summary>
        public Int32[] GetStateCounts
        {
            get
            {
                if (!pStateCountsCalculated) CalculateStateCounts();
                return pStateCounts;
            }
        }


    }
}
