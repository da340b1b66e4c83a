/*
 * Pairs a state with one observed value; configurations hold lists of these, and Factor searches
 * them by state.
 */
using System;

namespace SL
{
    class Observation : IComparable<Observation>
    {
        private State pState;
        private Int32 pValue;

        public Observation(State state, int val)
        {
            pState = state;
            pValue = val;
        }

        /// <summary>
        /// Orders by state only, through the state's name, so two observations of the same state
        /// compare equal whatever their values.
        /// </summary>
        public int CompareTo(Observation x)
        {
            if (x == null)
            {
                throw new ArgumentNullException();
            }
            return this.State.CompareTo(x.State);
        }

        public State State
        {
            get { return pState; }
        }

        public string StateName
        {
            get { return pState.Name; }
        }

        public Int32 Value
        {
            get { return pValue; }
            set { pValue = value; }
        }
    }
}
