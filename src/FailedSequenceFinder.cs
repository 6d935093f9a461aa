using System;
using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// Provides search-by-need for an enumerable of NetworkSequences.
    /// Although a single instance is all that is needed to locate
    /// any NetworkSequence, only instances configured for that
    /// particular NetworkSequence will be returned.
    /// </summary>
    internal class FailedSequenceFinder
    {
        /// <summary>
        /// Read-only set of sequences searcher is configured to find.
        /// </summary>
        public NetworkSequence[] SequencesToCheckFor
        {
            get { return m_sequencesToCheckFor; }
        }

        /// <summary>
        /// Configures the finder to be able to search for the sequence
        /// passed into sequenceToCheckFor. sequenceToCheckFor must not
        /// be null.
        /// </summary>
        public FailedSequenceFinder(NetworkSequence sequenceToCheckFor)
            : this(new NetworkSequence[] { sequenceToCheckFor })
        {
        }

        /// <summary>
        /// Configures the finder to be able to search for sequences in the set
        /// passed into sequencesToCheckFor. sequencesToCheckFor must not be
        /// null or contain any null elements.
        /// </summary>
        public FailedSequenceFinder(NetworkSequence[] sequencesToCheckFor)
        {
            // Only a single-element array holding null is caught here. Null elements in longer
            // arrays are not rejected.
            if (sequencesToCheckFor == null ||
                (sequencesToCheckFor.Length == 1 &&
                 sequencesToCheckFor[0] == null))
            {
                const string msg = "sequencesToCheckFor must not be null " + 
                                   "or contain any null elements.";
                throw new ArgumentNullException(msg);
            }

            // An empty array is rejected because a finder that can match nothing is useless.
            if (sequencesToCheckFor.Length == 0)
            {
                throw new ArgumentException("sequencesToCheckFor must not be empty.");
            }

            m_sequencesToCheckFor = sequencesToCheckFor;
        }
        
        /// <summary>
        /// Iterate over failedSequences, and if one is found in the
        /// configured list of sequences to check for, return it. Returns null 
        /// if no configured sequences are in failedSequences
        /// </summary>
        public NetworkSequence CheckForFailedSequence(IEnumerable<NetworkSequence> failedSequences)
        {
            foreach (NetworkSequence failedSequence in failedSequences)
            {
                foreach (NetworkSequence sequenceToCheckFor in m_sequencesToCheckFor)
                {
                    if (failedSequence.Equals(sequenceToCheckFor))
                    {
                        return failedSequence;
                    }
                }
            }

            return null;
        }

        private NetworkSequence[] m_sequencesToCheckFor;
    }
}
