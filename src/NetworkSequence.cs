using System;
using System.Collections.Generic;
using System.Text;

namespace IEDiagDLL
{
    /// <summary>
    /// Abstract class for describing a network-related sequence. A sequence is a series of steps to be performed,
    /// typically beginning with checking a "symptom", then performing certain actions, then looking for the symptom again,
    /// and finally making a conclusion about whether the actions were successful or not.
    /// </summary>
    internal abstract class NetworkSequence
    {
        /// <summary>
        /// Needs to be set by the derived class if they want something better than "Unknown Network Sequence".
        /// </summary>
        protected string m_name;
        /// <summary>
        /// an optional description. Potentially useful for a UI clue.
        /// </summary>
        protected string m_description;

        /// <summary>
        /// Handles temporarily storing messages about this sequence, so that they can be displayed later.
        /// </summary>
        private StringBuilder m_log;

        /// <summary>
        /// Stays false unless the setter runs; only then does Run prompt before acting and alert
        /// with the success or failure message afterwards.
        /// </summary>
        private bool m_requiresUserConfirmation;
        /// <summary>
        /// The message to PromptOKCancel if CheckSymptomsBeforeActions() returns true.
        /// </summary>
        protected string m_confirmationMessage;
        /// <summary>
        /// The message to Alert if the actions ("ipconfig /release" for example) have not encountered any errors.
        /// </summary>
        protected string m_successMessage;
        /// <summary>
        /// The message to Alert if no changes were made by CheckSymptomsBeforeActions().
        /// </summary>
        protected string m_failureMessage;

        /// <summary>
        /// The derived class's method for checking for symptoms and returning true if present.
        /// </summary>
        /// <param name="props">The system's extracted network properties.</param>
        /// <param name="diags">The objects used for performing diagnostics.
        /// Contains choices such as disabled bits.</param>
        /// <param name="failedSequences">The sequences performed so far that did not return NotApplicable.</param>
        /// <returns>True if symptoms are present (so that RunActions() should be called), false if not.</returns>
        protected abstract bool CheckSymptomsBeforeActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences);

        /// <summary>
        /// The derived class's method for checking for symptoms and returning true if present.
        /// </summary>
        /// <param name="props">The system's extracted network properties.</param>
        /// <param name="diags">The objects used for performing diagnostics.
        /// Contains choices such as disabled bits.</param>
        /// <param name="failedSequences">The sequences performed so far that did not return NotApplicable.</param>
        /// <returns>Should be false; if we can still detect symptoms after performing actions, something has failed.</returns>
        protected abstract bool CheckSymptomsAfterActions(
            NetworkProperties props,
            NetworkDiagnostics diags, 
            List<NetworkSequence> failedSequences);

        /// <summary>
        /// Performs the sequence after CheckSymptomsBeforeActions() returned true.
        /// </summary>
        /// <returns>True if actions were executed successfully, false if not.</returns>
        protected abstract bool PerformActions();

        /// <summary>
        /// Name of the sequence. Set by the constructor.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// description of what the sequence does.
        /// </summary>
        public string Description
        {
            get { return m_description; }
        }

        /// <summary>
        /// Gets the log (highly recommended to be displayed after Run() is called).
        /// </summary>
        public string Log
        {
            get { return m_log.ToString();  }
        }

        protected bool RequiresUserConfirmation
        {
            get { return m_requiresUserConfirmation; }
            // The setter demands all three messages, whatever the new value, so a derived
            // constructor must assign them before setting this; otherwise it throws during
            // construction.
            set
            {
                if (m_confirmationMessage == null || m_confirmationMessage == "")
                {
                    throw new Exception("Attempting to set RequiresUserConfirmation to null when m_confirmationMessage is "
                        + "null or empty.");
                }

                if (m_successMessage == null || m_successMessage == "")
                {
                    throw new Exception("Attempting to set RequiresUserConfirmation to null when m_successMessage is "
                    + "null or empty.");
                }

                if (m_failureMessage == null || m_failureMessage == "")
                {
                    throw new Exception("Attempting to set RequiresUserConfirmation to null when m_failureMessage is "
                    + "null or empty.");
                }

                // The checks above also run when setting false, so even turning confirmation off
                // requires the messages to be set.
                m_requiresUserConfirmation = value;
            }
        }


        /// <summary>
        /// Base constructor that should always be called by the derived class's constructor.
        /// </summary>
        protected NetworkSequence()
        {
            m_name = "Unknown Network Sequence";
            m_description = "";
            m_log = new StringBuilder();
            // Written directly to the field, so the message checks in the setter are not applied
            // here.
            m_requiresUserConfirmation = false;
        }

        /// <summary>
        /// The full sequence is: CheckSymptomsBeforeActions();
        /// The possibilites are: Symptoms not present->sequence is NA;
        /// CheckSymptomsBeforeActions returns true->PerformActions();
        /// Actions returns false->return Error;
        /// Actions return true->CheckSymptomsAfterActions();
        /// Symptoms not present->return Successful.
        /// Symptoms still present->return Unsuccessful.
        /// </summary>
        /// <param name="props">Network properties of this computer.</param>
        /// <param name="diags">Objects used for performing diagnostics.
        /// Contains choices such as disabled bits.</param>
        /// <param name="failedSequences">List of network diagnostic sequences, some of which 
        /// should have already been performed. Example usage: if sequence "Restore Registry Values"
        /// happens before "Set Connections To Auto-Detect", it would scan failedSequences for instances
        /// of "Set Connections To Auto-Detect", and if it finds one, it can restore the registry.</param>
        /// <returns>The result of the sequence. The enums' meanings are as follows.
        /// NotApplicable: The symptoms being checked for were not present; the sequence's actions never applied to begin with.
        /// Blocked: User chose not to allow the actions to be performed, even though they were applicable.
        /// Successful: Actions applied successfully.
        /// Unsuccessful: Actions applied, but they failed to fix the problem.
        /// Error: Something unexpected happened and threw an exception; this sequence can't be performed.
        /// </returns>
        public Result Run(NetworkProperties props, NetworkDiagnostics diags, List<NetworkSequence> failedSequences)
        {
            // Each call appends to the same log, so running one instance twice leaves both runs in
            // Log.
            m_log.AppendLine("Checking symptoms...");
            m_log.AppendLine();
            bool symptomsPresentBefore;
            // Any exception from the symptom check becomes Result.Error. No alert is shown here
            // because nothing has been changed yet.
            try
            {
                symptomsPresentBefore = CheckSymptomsBeforeActions(props, diags, failedSequences);

                if (!symptomsPresentBefore)
                {
                    m_log.AppendLine();
                    m_log.AppendLine("Symptoms not present; this sequence is not applicable.");
                    return Result.NotApplicable;
                }
            }
            catch (Exception e)
            {
                m_log.AppendLine();
                m_log.AppendLine("Exception thrown while checking symptoms:");
                m_log.AppendLine(e.ToString());
                return Result.Error;
            }

            m_log.AppendLine();
            bool userConfirmed;
            // Without confirmation the actions run straight away, and no alert is shown for any
            // outcome.
            if (m_requiresUserConfirmation)
            {
                m_log.AppendLine("Symptoms present. Prompting for user confirmation...");
                userConfirmed = UserInteractionUtils.PromptOKCancel(m_confirmationMessage);

                if (!userConfirmed)
                {
                    m_log.AppendLine("User did not allow actions to be taken; this sequence was blocked.");
                    // Returned before PerformActions, so a blocked sequence has changed nothing.
                    return Result.Blocked;
                }
                else
                {
                    m_log.AppendLine("User allowed actions to be taken. Performing actions...");
                }
            }
            else
            {
                m_log.AppendLine("Symptoms present. Performing actions...");
            }

            m_log.AppendLine();
            bool actionsSuccessful;
            try
            {
                // A false return and a thrown exception both give Error, and each alerts the user
                // if confirmation was on, so derived classes may signal failure either way.
                actionsSuccessful = PerformActions();

                if (!actionsSuccessful)
                {
                    m_log.AppendLine();
                    m_log.AppendLine("There was an error while performing actions.");

                    if (m_requiresUserConfirmation)
                    {
                        UserInteractionUtils.Alert(m_failureMessage);
                    }

                    return Result.Error;
                }
            }
            catch (Exception e)
            {
                m_log.AppendLine();
                m_log.AppendLine("Exception thrown while performing actions:");
                m_log.AppendLine(e.ToString());

                if (m_requiresUserConfirmation)
                {
                    UserInteractionUtils.Alert(m_failureMessage);
                }

                return Result.Error;
            }


            m_log.AppendLine();
            m_log.AppendLine("Checking symptoms again...");
            m_log.AppendLine();

            bool symptomsPresentAfter;
            try
            {
                // The after-check receives the same props object as the before-check. Any
                // re-reading of system state is left to the derived class.
                symptomsPresentAfter = CheckSymptomsAfterActions(props, diags, failedSequences);

                if (symptomsPresentAfter)
                {
                    m_log.AppendLine();
                    m_log.AppendLine("Symptoms present still; this sequence was unsuccessful.");

                    if (m_requiresUserConfirmation)
                    {
                        UserInteractionUtils.Alert(m_failureMessage);
                    }

                    // Unsuccessful means the actions finished without error but the symptoms are
                    // still present; the enum member is spelled this way and callers must match
                    // it.
                    return Result.Unuccessful;
                }
            }
            catch (Exception e)
            {
                m_log.AppendLine();
                m_log.AppendLine("Exception thrown while checking symptoms:");
                m_log.AppendLine(e.ToString());

                if (m_requiresUserConfirmation)
                {
                    UserInteractionUtils.Alert(m_failureMessage);
                }

                return Result.Error;
            }

            m_log.AppendLine();
            m_log.AppendLine("Symptoms no longer present; this sequence was successful.");

            if (m_requiresUserConfirmation)
            {
                UserInteractionUtils.Alert(m_successMessage);
            }

            // The success alert only appears after the after-check reports no symptoms, not merely
            // after PerformActions returns true.
            return Result.Successful;
        }

        /// <summary>
        /// Appends an empty line to the log being kept.
        /// </summary>
        protected void AddToLog()
        {
            m_log.AppendLine();
        }

        /// <summary>
        /// Appends the given indented text to the log being kept.
        /// </summary>
        /// <param name="text">The text to insert, with a 2-space indentation.</param>
        protected void AddToLog(string text)
        {
            // Every line of the text gets the two-space indent, so nested output such as exception
            // traces stays aligned under its step.
            m_log.AppendLine(GeneralUtils.InsertIndent("  ", text));
        }

        /// <summary>
        /// Override of the object's ToString() function.
        /// </summary>
        /// <returns>The name of this network sequence, in quotes.</returns>
        public override string ToString()
        {
            return ("\"" + m_name + "\"");
        }

        /// <summary>
        /// Enumeration for the result of the Run() function.
        /// </summary>
        public enum Result
        {
            /// <summary>
            /// Run returns each value only on the paths described above it; NotApplicable is the
            /// only result reached before any action or prompt.
            /// </summary>
            NotApplicable, Blocked, Successful, Unuccessful, Error
        };
    }
}
