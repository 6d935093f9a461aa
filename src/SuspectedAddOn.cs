using System;
using System.Collections.Generic;

namespace IEDiagDLL
{

    /// <summary>
    /// An add-on under suspicion, together with the event log entries tied to it and a ranking of
    /// how likely it is to be the cause.
    /// </summary>
    class SuspectedAddOn
    {
        // AddOnDetails of the add-on/Browser Helper Object that we suspect
        private AddOnDetails m_AddOnDetails;
        // All event log entries associated with this add-on.
        private List<EventLogEntryDetails> m_EventLogEntries;
        // Specifies how likely it is in our minds that this add-on is causing problems (from low to high).
        // The default is the lowest probability "Low" representing a miniscule probability that this is a problem.
        // We wish to find a SuspectedAddOn with the highest ProbabilityRanking
        public enum PROBABILITY_RANKING
        {
            /// <summary>
            /// The declaration order sets the numeric order, Low &lt; Medium &lt; High. Low is the
            /// default value of a new instance.
            /// </summary>
            Low,
            Medium,
            High
        }
        private PROBABILITY_RANKING m_ProbabilityRanking;

        // Properties
        public SuspectedAddOn.PROBABILITY_RANKING ProbabilityRanking
        {
            get { return m_ProbabilityRanking; }
            set { m_ProbabilityRanking = value; }
        }

        public AddOnDetails AddOnDetails
        {
            get { return m_AddOnDetails; }
        }

        public List<EventLogEntryDetails> EventLogEntries
        {
            get { return m_EventLogEntries; }
        }

        /// <summary>
        /// The event log entry list starts empty and only grows through AddEventLogEntry.
        /// </summary>
        public SuspectedAddOn(AddOnDetails AddOnDetails)
        {
            m_AddOnDetails = AddOnDetails;
            m_EventLogEntries = new List<EventLogEntryDetails>();
        }

        public void AddEventLogEntry(EventLogEntryDetails evtLogEntry)
        {
            m_EventLogEntries.Add(evtLogEntry);
        }
    }
}
