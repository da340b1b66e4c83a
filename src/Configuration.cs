/*
 * Holds one group of observations plus a settable count, with an ordering over groups and a lazily
 * built evidence map. CompareTo matches observations across two instances by state name. Evidence
 * turns the observation list into a state-name-to-value dictionary the first time it is read, and
 * returns that same dictionary afterwards.
 */
using System;
using System.Collections.Generic;

namespace SL
{
	class Configuration : IComparable<Configuration>
	{
		Dictionary<string, int> pEvidence = new Dictionary<string, int>();
		List<Observation> pObservations;
		int pCount;
		bool pEvidenceCalculated;
		object pEvidenceLock = new object ();

		public Configuration (List<Observation> observations)
		{
			pObservations = observations;
			pCount = 0;
		}

		/// <summary>
		/// Ordering: identical values give 0. Otherwise, with equal Count, the first differing
		/// state's values decide. Otherwise the higher Count sorts first, so Count 5 against 3
		/// returns -1. Empty lists compare equal.
		/// </summary>
		public int CompareTo (Configuration x)
		{
			if (x == null) {
				throw new ArgumentNullException ();
			}

			if (x.Observations.Count != Observations.Count) {
				throw new ArgumentException ("x.Observations.Count != this.Observations.Count");
			}
			
			Observation ox = null;
			bool allEquals = true;
			foreach (Observation o in Observations) {
				// A state name absent from x throws. When values differ, the loop stops and ox
				// keeps that state for the tie-break below.
				ox = x.Observations.Find (delegate (Observation obj) {return o.StateName == obj.StateName;});
				if (ox == null) {
					throw new ArgumentException (o.StateName + " not found in x");
				}
				
				if (ox.Value != o.Value) {
					allEquals = false;
					break;
				}
			}
		
			if (allEquals) {
				return 0;
			} else if (Count == x.Count) {
				return Observations.Find (delegate (Observation obj) {return obj.StateName == ox.StateName;}).Value.CompareTo (ox.Value);
			} else {
				return (Count < x.Count) ? 1 : -1;
			}
		}

		public List<Observation> Observations {
			get {
				return pObservations;
			}
		}

		private void CalculateEvidence ()
		{
			// Uses Add, so a state name appearing twice in Observations throws ArgumentException.
			foreach (Observation o in Observations) {
				pEvidence.Add (o.StateName, o.Value);
			}
			pEvidenceCalculated = true;
		}

		public Dictionary<string, int> Evidence {
			get {
				// The lock makes concurrent first reads build the dictionary once; the dictionary
				// is returned outside the lock.
				lock (pEvidenceLock) {
					if (!pEvidenceCalculated) {
						CalculateEvidence ();
					}
				}
				return pEvidence;
			}
		}

		public int Count {
			get {
				return pCount;
			}
			set {
				pCount = value;
			}
		}
	}
}
