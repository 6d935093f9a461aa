/*
 * Runs a Windows Forms add-on troubleshooter. Its screens are HTML pages held as embedded
 * resources and shown in a docked WebBrowser, and page script calls back into the public action
 * methods because the form is the browser's scripting object. The constructor loads the question
 * page. Page1NextButtonOnClick then scans either for suspect add-ons (installed add-ons correlated
 * with Application event log entries) or for disabled ones, and loads a list page or a no-add-ons
 * page. On each DocumentCompleted the handler picked by m_CurrentPage swaps placeholder tokens for
 * generated rows, guarded by m_fNeedToReplaceText so the reload caused by the swap is not
 * processed again. DisableSelectedAddOns and EnableSelectedAddOns act on the checked add-ons and
 * show the shared summary page, while each step appends text to m_Log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;

namespace IEDiagDLL
{
    /// <summary>
    /// ComVisible is needed because the form is assigned as the WebBrowser's ObjectForScripting,
    /// which lets page script reach its public methods through window.external.
    /// </summary>
    [ComVisible(true)]
    public class TSAddOnsUI : Form
    {
        #region Enums

        /// <summary>
        /// Screens the form can show. m_CurrentPage holds one of these, and both LoadPage and
        /// DocumentCompletedEvent switch on it. SummaryOfDisabled and SummaryOfEnabled share one
        /// HTML resource and differ only in how it is filled.
        /// </summary>
        private enum PAGE_TYPE
        {
            InitialQuestions,
            ListOfAddOns,
            ListOfDisabledAddOns,
            NoAddOnsFound,
            SummaryOfDisabled,
            SummaryOfEnabled
        }

        /// <summary>
        /// Answers on the first page. Numbering starts at 1, so the int cast in
        /// Page1NextButtonOnClick maps 1 to CrashesOnOpen through 6 to IWantToReEnable.
        /// </summary>
        private enum QUESTIONTYPE
        {
            CrashesOnOpen = 1,
            CrashesOnClose,
            CrashesOnCertainPage,
            CrashesRandomly,
            CrashesImNotSure,
            IWantToReEnable
        }

        #endregion

        #region Member Variables

        /// <summary>
        /// IEConfig object passed as a reference, reflects the configuration of IE and the computer
        /// </summary>
        private IEConfig m_IEConfig;
        /// <summary>
        /// AddOnUtils object used to gather all details about ActiveX/AddOns
        /// </summary>
        private AddOnUtils m_AddOnUtils;
        /// <summary>
        /// EventLogUtils object used to enumerate and search the Event Log for Event Log entries
        /// </summary>
        private EventLogUtils m_EventLogUtils;
        /// <summary>
        /// List of AddOnDetails objects containing add-ons that IE knows about
        /// </summary>
        private List<AddOnDetails> m_AddOnsUsedByIE;
        /// <summary>
        /// List of AddOnDetails objects that have been disabled
        /// </summary>
        private List<AddOnDetails> m_DisabledAddOns;
        /// <summary>
        /// List of AddOnsDetails objects the user asked to enable
        /// </summary>
        private List<AddOnDetails> m_UserEnabledAddOns;
        /// <summary>
        /// List of SuspectedAddOn objects based on AddOns removed that correlate to verification messages in IE
        /// </summary>
        private List<SuspectedAddOn> m_SuspectedAddOns;
        /// <summary>
        /// List of SuspectedAddOns objects the user asked to disable (should always be a subset of the m_suspectedAddOns member)
        /// </summary>
        private List<SuspectedAddOn> m_UserDisabledAddOns;
        /// <summary>
        /// List of EventLogEntrySummary objects that correlate to CodeDownload URL
        /// </summary>
        private List<EventLogEntryDetails> m_evtLogEntries;
        /// <summary>
        /// StringBuilder used to cache log of events/messages
        /// </summary>
        private StringBuilder m_Log;

        /// <summary>
        /// Page whose completion processing should run; it must be set before LoadPage is called,
        /// since DocumentCompletedEvent reads it when loading finishes.
        /// </summary>
        private PAGE_TYPE m_CurrentPage;
        /// <summary>
        /// True while a freshly loaded page still holds placeholders. LoadPage sets it for pages
        /// with tokens and each Prep method clears it, so the second DocumentCompleted, raised when
        /// the filled text is assigned back, returns early instead of replacing again.
        /// </summary>
        private bool m_fNeedToReplaceText;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Fills the whole form and displays every screen; it is created in InitializeComponent, so
        /// it exists before the constructor wires it up.
        /// </summary>
        private WebBrowser objWebBrowser;

        #endregion

        #region Constructors

        /// <summary>
        /// InitializeComponent must run first because it creates objWebBrowser. The handler and
        /// scripting object are attached before the first LoadPage so the question page's
        /// completion is handled and its script can call back. All lists start empty, so later
        /// Count checks never see null.
        /// </summary>
        internal TSAddOnsUI(IEConfig ieConfig)
        {
            InitializeComponent();
            this.m_IEConfig = ieConfig;
            m_AddOnUtils = new AddOnUtils(m_IEConfig);
            m_EventLogUtils = new EventLogUtils();
            m_AddOnsUsedByIE = new List<AddOnDetails>();
            m_DisabledAddOns = new List<AddOnDetails>();
            m_UserEnabledAddOns = new List<AddOnDetails>();
            m_evtLogEntries = new List<EventLogEntryDetails>();
            m_SuspectedAddOns = new List<SuspectedAddOn>();
            m_UserDisabledAddOns = new List<SuspectedAddOn>();
            m_Log = new StringBuilder();

            objWebBrowser.DocumentCompleted += 
                new WebBrowserDocumentCompletedEventHandler(DocumentCompletedEvent);

            objWebBrowser.ScriptErrorsSuppressed = false;
            objWebBrowser.ObjectForScripting = this;

            m_fNeedToReplaceText = false;
            m_CurrentPage = PAGE_TYPE.InitialQuestions;

            LoadPage(m_CurrentPage);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the accumulated text of the user's choice, found, disabled and enabled add-ons
        /// and failures; it is the same builder the form keeps appending to.
        /// </summary>
        internal StringBuilder Log
        {
            get { return m_Log; }
        }
        #endregion

        #region Methods
        
        #region Page Loading Helper Methods

        /// <summary>
        ///     Helper function to load HTML Pages from embedded resources
        /// </summary>
        /// <param name="strResourceName">Fully Qualified Name of Resource</param>
        private void LoadPageFromResource(string strResourceName)
        {
            // The resource is looked up by its full manifest name in the calling assembly. When
            // nothing matches, the stream is null and nothing is assigned, so the browser keeps
            // showing the previous page.
            Assembly objAssembly = Assembly.GetCallingAssembly();
            Stream objStream = objAssembly.GetManifestResourceStream(strResourceName);

            if (objStream != null)
            {
                // Load the page from resource
                objWebBrowser.DocumentStream = objStream;
            }
        }

        /// <summary>
        ///     Based on pageType parameter, load a HTM page from the embedded resources
        /// </summary>
        /// <param name="pageType">Pagetype enum value determines which HTM file to load as resource</param>
        private void LoadPage(PAGE_TYPE pageType)
        {
            // Pages with placeholder tokens set m_fNeedToReplaceText before loading so their Prep
            // method fills them once; NoAddOnsFound clears it, and InitialQuestions leaves it
            // unchanged.
            switch (pageType)
            {
                case PAGE_TYPE.InitialQuestions:
                    LoadPageFromResource("IEDiagDLL.Troubleshooters.TSAddonsResources.InitialQuestions.htm");
                    break;
                case PAGE_TYPE.ListOfAddOns:
                    m_fNeedToReplaceText = true;
                    LoadPageFromResource("IEDiagDLL.Troubleshooters.TSAddonsResources.ListOfAddOns.htm");
                    break;
                case PAGE_TYPE.ListOfDisabledAddOns:
                    m_fNeedToReplaceText = true;
                    LoadPageFromResource("IEDiagDLL.Troubleshooters.TSAddonsResources.ListOfDisabledAddOns.htm");
                    break;
                case PAGE_TYPE.SummaryOfDisabled:
                case PAGE_TYPE.SummaryOfEnabled:
                    m_fNeedToReplaceText = true;
                    LoadPageFromResource("IEDiagDLL.Troubleshooters.TSAddonsResources.Summary.htm");
                    break;
                case PAGE_TYPE.NoAddOnsFound:
                    m_fNeedToReplaceText = false;
                    LoadPageFromResource("IEDiagDLL.Troubleshooters.TSAddonsResources.NoAddOnsFound.htm");
                    break;
            }
        }

        #endregion

        #region Page Evaluation/Formatting Helper Methods

        /// <summary>
        ///     Event handler for document completed of webbrowser
        ///     helps determine if it is appropriate to format page
        /// </summary>
        /// <param name="sender">Object that sent the event</param>
        /// <param name="args">Any arguments that might be sent with the event (none currently)</param>
        private void DocumentCompletedEvent(object sender, WebBrowserDocumentCompletedEventArgs args)
        {
            // Dispatches on m_CurrentPage rather than on the loaded document, so that field alone
            // decides which filler runs; NoAddOnsFound has no tokens and needs nothing.
            switch (m_CurrentPage)
            {
                case PAGE_TYPE.InitialQuestions:
                    PrepInitialQuestionsPage();
                    break;
                case PAGE_TYPE.ListOfAddOns:
                    PrepListOfAddOnsPage();
                    break;
                case PAGE_TYPE.ListOfDisabledAddOns:
                    PrepListOfDisabledAddOnsPage();
                    break;
                case PAGE_TYPE.SummaryOfDisabled:
                case PAGE_TYPE.SummaryOfEnabled:
                    PrepSummaryPage(m_CurrentPage);
                    break;
                case PAGE_TYPE.NoAddOnsFound:
                    break;
            }
        }

        /// <summary>
        ///     Modifies onscreen page for the initial questions
        /// </summary>
        /// <returns>true if successful otherwise false</returns>
        private bool PrepInitialQuestionsPage()
        {
            // The question page has no tokens to replace; this only clears the flag if set and
            // returns true on both paths.
            Debug.WriteLine("Prep@Initial: Entering PrepInitialQuestionsPage");

            if (m_fNeedToReplaceText == false)
            {
                Debug.WriteLine("Prep@Initial: Exiting PrepInitialQuestionsPage sucess");
                return true;
            }

            m_fNeedToReplaceText = false;

            Debug.WriteLine("Prep@Initial: Exiting PrepInitialQuestionsPage sucess");

            return true;
        }

        /// <summary>
        ///     Modifies onscreen page for the list of addons and URLs page
        /// </summary>
        /// <returns>true if successful otherwise false</returns>
        private bool PrepListOfAddOnsPage()
        {
            Debug.WriteLine("Prep@ListofAddOns: Entering PrepListOfAddOnsPage");

            if (m_fNeedToReplaceText == false)
            {
                Debug.WriteLine("Prep@ListofAddOns: Exiting PrepListOfAddOnsPage sucess");
                return true;
            }


            m_fNeedToReplaceText = false;

            // Both arrays are indexed by the ranking's integer value, which must be 0, 1 or 2: a
            // ranking of 2 gives a red cell reading High, and 0 a yellow cell reading Low.
            string[] strColors = { "Yellow", "#FF8000", "Red" };
            string[] strTexts = { "Low", "Med", "High" };   

            string strListOfAddOnsToDisable = "";

            // With no suspects the placeholder is left in the page; Page1NextButtonOnClick only
            // loads this page when the list is non-empty.
            if (m_SuspectedAddOns.Count > 0)
            {

                m_Log.AppendLine("------------------------------------------------------");
                m_Log.AppendLine("Found the following Suspect Add-ons:");

                // get a table of interesting add-ons
                strListOfAddOnsToDisable += "<table border=1 style='border-color:Black'>";
                strListOfAddOnsToDisable += "<tr>";
                strListOfAddOnsToDisable += "<Td>Disable</TD>";
                strListOfAddOnsToDisable += "<TD>Add-on Name</td>";
                strListOfAddOnsToDisable += "<TD>GUID</td>";
                strListOfAddOnsToDisable += "<TD>Probability</td>";
                strListOfAddOnsToDisable += "</tr>";

                foreach (SuspectedAddOn suspectedAddOn in m_SuspectedAddOns)
                {
                    // Suspects already disabled get no row and no log line, so only add-ons that
                    // can still be disabled are offered.
                    if (suspectedAddOn.AddOnDetails.Enabled)
                    {
                        m_Log.AppendLine("    Name: " + suspectedAddOn.AddOnDetails.Name + " (" + suspectedAddOn.AddOnDetails.Clsid + ")");

                        // The checkbox id embeds the add-on's Clsid, the same value
                        // DisableSelectedAddOns later passes to the page's IsChecked script.
                        strListOfAddOnsToDisable += "<tr>    <td style=\"text-align:center\">" + 
                            "<Input type=checkbox id=\"AddOn_" + suspectedAddOn.AddOnDetails.Clsid + "_DisableCheckbox\">" +
                            "</TD>    <td>" +
                            suspectedAddOn.AddOnDetails.Name + "</td>    " +
                            "<td>" + suspectedAddOn.AddOnDetails.Clsid + "</td>    " +
                            "<td style=\"background-color:"+strColors[(int)suspectedAddOn.ProbabilityRanking]+";text-align:center\">" +
                            strTexts[(int)suspectedAddOn.ProbabilityRanking] + "</td></tr>";
                        
                    }
                }
                strListOfAddOnsToDisable += "</table>";

                m_Log.AppendLine("------------------------------------------------------");

                // Update the document object with the database of Addons
                string strDocText = objWebBrowser.DocumentText.Replace(@"%%%REPLACE_WITH_LIST_OF_ADDONS%%%",
                    strListOfAddOnsToDisable);

                // Assigning DocumentText reloads the browser and raises DocumentCompleted again;
                // the flag was cleared at the top of the method, so that second call returns at
                // the early check.
                objWebBrowser.DocumentText = strDocText;

                m_fNeedToReplaceText = false;
            }

            Debug.WriteLine("Prep@ListofAddOns: Exiting PrepListOfAddOnsPage sucess");
            return true;
        }

        private bool PrepListOfDisabledAddOnsPage()
        {
            Debug.WriteLine("Prep@ListOfDisabledAddOns: Entering PrepListOfDisabledAddOnsPage");

            if (m_fNeedToReplaceText == false)
            {
                Debug.WriteLine("Prep@ListOfDisabledAddOns: Exiting PrepListOfDisabledAddOnsPage Sucess");
                return true;
            }
            
            m_fNeedToReplaceText = false;

            string strListOfAddOnsToDisable = "";

            // Only tr rows are built here, with no table element around them, unlike
            // PrepListOfAddOnsPage.
            if (m_DisabledAddOns.Count > 0)
            {

                m_Log.AppendLine("------------------------------------------------------");
                m_Log.AppendLine(" Found the following Disabled Add-ons:");

                foreach (AddOnDetails addonDetails in m_DisabledAddOns)
                {
                    // Entries still marked enabled are skipped, so the list shows only add-ons
                    // that are currently off; each row's checkbox id ends in _EnableCheckbox.
                    if (addonDetails.Enabled == false)
                    {
                        m_Log.AppendLine("     Name: " + addonDetails.Name + " (" + addonDetails.Clsid + ")");

                        strListOfAddOnsToDisable += "<tr>    <td style=\"text-align:center\">" +
                            "<Input type=checkbox id=\"AddOn_" + addonDetails.Clsid + "_EnableCheckbox\">" +
                            "</TD>    <td>" +
                            addonDetails.Name + "</td>    " +
                            "<td>" + addonDetails.Clsid + "</td>" +
                            "</tr>";

                    }
                }

                m_Log.AppendLine("------------------------------------------------------");

                // Update the document object with the database of Addons
                string strDocText = objWebBrowser.DocumentText.Replace(@"%%%REPLACE_WITH_LIST_OF_ADDONS%%%",
                    strListOfAddOnsToDisable);

                objWebBrowser.DocumentText = strDocText;

                m_fNeedToReplaceText = false;

            }

            Debug.WriteLine("Prep@ListOfDisabledAddOns: Exiting PrepListOfDisabledAddOnsPage Sucess");
            return true;
        }

        /// <summary>
        ///     Modifies onscreen page for the summary page
        /// </summary>
        /// <returns>true if successful otherwise false</returns>
        private bool PrepSummaryPage(PAGE_TYPE pageType)
        {
            Debug.WriteLine("Prep@Summary: Entering PrepSummaryPage");

            if (m_fNeedToReplaceText == false)
            {

                Debug.WriteLine("Prep@Summary: Exiting PrepSummaryPage Success");
                return true;
            }

            // One template serves both summaries; pageType picks which list of user-processed
            // add-ons fills it and which word goes into the ENABLE_DISABLED_TEXT token.
            string strListOfAddonsDisabled = "";
            string actionState = "";
            string strActionInstructions = "";
            int numAddOnsHandledByWizard = 0;

            switch (pageType)
            {
                case PAGE_TYPE.SummaryOfDisabled:
                    // The count includes every add-on the user successfully disabled, while a row
                    // is built only for those now reading as disabled, so the count can exceed the
                    // number of rows.
                    numAddOnsHandledByWizard = m_UserDisabledAddOns.Count;
                    foreach (SuspectedAddOn suspectedAddOnsDisabled in m_UserDisabledAddOns)
                    {
                        if (suspectedAddOnsDisabled.AddOnDetails.Enabled == false)
                        {
                            strListOfAddonsDisabled += "<tr>    <td>" + suspectedAddOnsDisabled.AddOnDetails.Name +
                                "</td>    <td>" + suspectedAddOnsDisabled.AddOnDetails.Clsid + "</td></tr>";
                        }
                    }
                    actionState = "disabled";
                    strActionInstructions = @"<i>If you need to re-enable this Add-on. Re-run the troubleshooter and select the Re-enable option</i>";
                    break;

                case PAGE_TYPE.SummaryOfEnabled:
                    numAddOnsHandledByWizard = m_UserEnabledAddOns.Count;
                    foreach (AddOnDetails addOnsEnabled in m_UserEnabledAddOns)
                    {
                        if (addOnsEnabled.Enabled == true)
                        {
                            strListOfAddonsDisabled += "<tr>    <td>" + addOnsEnabled.Name +
                                "</td>    <td>" + addOnsEnabled.Clsid + "</td></tr>";
                        }
                    }
                    actionState = "enabled";
                    strActionInstructions = "";
                    break;

                // Any other page type returns false before the flag is cleared;
                // DocumentCompletedEvent only calls this for the two summary types.
                default:
                    return false;
            }

            // Update the document object with the database of Addons
            if (numAddOnsHandledByWizard > 0)
            {
                // With at least one add-on handled, the list token gets the rows, the table is
                // shown and the message hidden. For example, two disabled add-ons yield two rows,
                // the word disabled and the re-enable note. The no-add-ons message token is not
                // replaced in this branch.
                string strDocText = objWebBrowser.DocumentText.Replace(@"%%%REPLACE_WITH_LIST_OF_ADDONS%%%",
                    strListOfAddonsDisabled);

                strDocText = strDocText.Replace(@"%%%TABLEOFADDONS_VISIBILITY_STATE%%%", "visible");
                strDocText = strDocText.Replace("%%%NOADDONS_WERE_AFFECTED_VISIBILITY_STATE%%%", "hidden");

                strDocText = strDocText.Replace(@"%%%ENABLE_DISABLED_TEXT%%%",
                    actionState);

                strDocText = strDocText.Replace(@"%%%REPLACE_WITH_POST_WIZARD_NOTES%%%",
                    strActionInstructions);

                objWebBrowser.DocumentText = strDocText;

                m_fNeedToReplaceText = false;
            }
            else
            {
                // With zero handled add-ons the message fills its own token and the visibility
                // tokens are swapped; the list, action word and notes tokens stay unreplaced
                // inside the hidden markup.
                strListOfAddonsDisabled = "No Add-Ons were Affected";
                string strDocText = objWebBrowser.DocumentText.Replace(@"%%%REPLACE_WITH_NO_ADDONS_AFFECTED_MESSAGE%%%",
                    strListOfAddonsDisabled);

                strDocText = strDocText.Replace(@"%%%TABLEOFADDONS_VISIBILITY_STATE%%%", "hidden");
                strDocText = strDocText.Replace("%%%NOADDONS_WERE_AFFECTED_VISIBILITY_STATE%%%", "visible");
                objWebBrowser.DocumentText = strDocText;

                m_fNeedToReplaceText = false;
            }

            m_fNeedToReplaceText = false;

            Debug.WriteLine("Prep@Summary: Exiting PrepSummaryPage Success");
            return true;
        }

        /// <summary>
        /// Sets the page before loading so the completion handler sees NoAddOnsFound, which needs
        /// no filling.
        /// </summary>
        private void ShowNoAddOnsFoundMessage()
        {
            m_CurrentPage = PAGE_TYPE.NoAddOnsFound;
            LoadPage(m_CurrentPage);
        }

        #endregion

        #region Add-Ons Data Gathering Methods
        
        /// <summary>
        ///     Helper function to enumerate the AddOns and obtain
        ///     a list of suspect add-ons.
        /// </summary>
        /// <returns>Count of suspect add-ons</returns>
        private int BuildListOfSuspectAddOns()
        {
            // Helpers and lists are rebuilt on each run so a second pass does not mix in results
            // from the previous scan; m_SuspectedAddOns is not reset here.
            m_AddOnUtils = new AddOnUtils(m_IEConfig);
            m_EventLogUtils = new EventLogUtils();
            m_AddOnsUsedByIE = new List<AddOnDetails>();
            m_evtLogEntries = new List<EventLogEntryDetails>();


            // Gets the add-ons IE has used for the configured bitness; with none found the scan
            // stops before touching the event log.
            m_AddOnsUsedByIE.AddRange(m_AddOnUtils.GetAddOnsThatHaveBeenUsedByIE(m_IEConfig.ArchitectureBitness, true));

            if (m_AddOnsUsedByIE.Count == 0)
            {
                return 0;
            }

            // Reads the Application event log through EventLogUtils and disposes the EventLog
            // right after, since only the returned entries are used.
            EventLog objLog = new EventLog("Application");

            m_evtLogEntries = m_EventLogUtils.GetEventLogEntries(objLog, true);
            objLog.Dispose();

            // Returns the add-on count, not a suspect count; the caller ignores the result and
            // tests m_SuspectedAddOns instead.
            if (m_evtLogEntries.Count == 0)
            {
                return m_AddOnsUsedByIE.Count;
            }

            // The helper receives m_SuspectedAddOns and m_Log by ref to fill with its results and
            // messages, and its return value is passed back to the caller.
            int numSuspectAddOns = m_AddOnUtils.BuildListofSuspectedAddOns(
                m_AddOnsUsedByIE,
                m_evtLogEntries,
                ref m_SuspectedAddOns,
                ref m_Log);

            return numSuspectAddOns;
        }

        /// <summary>
        /// Queries the disabled add-ons for the configured bitness and appends each to
        /// m_DisabledAddOns, which is not cleared first; returns how many this call found, 0 when
        /// none.
        /// </summary>
        private int BuildListOfDisabledAddOns()
        {
            m_AddOnUtils = new AddOnUtils(m_IEConfig);
            m_AddOnsUsedByIE = new List<AddOnDetails>();
            m_AddOnsUsedByIE.AddRange(m_AddOnUtils.GetDisabledAddOns(m_IEConfig.ArchitectureBitness));

            if (m_AddOnsUsedByIE.Count == 0)
            {
                return 0;
            }
            
            foreach (AddOnDetails ad in m_AddOnsUsedByIE)
            {
                m_DisabledAddOns.Add(ad);
            }
            
            return m_AddOnsUsedByIE.Count;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Called from page script with the chosen answer. reEnable true selects the suspect scan
        /// and false the disabled list: 3 (CrashesOnCertainPage) sets it true, while a value
        /// outside 1 to 6 matches no case, leaves it false and takes the disabled-list path.
        /// </summary>
        public void Page1NextButtonOnClick(int choice)
        {
            QUESTIONTYPE questionType = (QUESTIONTYPE)choice;
            bool reEnable = false;

            // Return TRUE if the user wants to generate a list of suspect Add-ons to disable
            // Return FALSE if the user wants to re-enable (what was disabled) ADd-ons
            switch (questionType)
            {
                case QUESTIONTYPE.CrashesImNotSure:
                case QUESTIONTYPE.CrashesOnCertainPage:
                case QUESTIONTYPE.CrashesOnClose:
                case QUESTIONTYPE.CrashesOnOpen:
                case QUESTIONTYPE.CrashesRandomly:
                    reEnable = true;
                    break;

                case QUESTIONTYPE.IWantToReEnable:
                    reEnable = false;
                    break;
            }

            m_Log.AppendLine("--------------------------------------------");
            m_Log.AppendLine("Users Choice: " + questionType.ToString());
            m_Log.AppendLine("--------------------------------------------");

            if (reEnable == true)
            {
                BuildListOfSuspectAddOns();

                // The decision uses the list count, not the scan's return value, since the scan
                // can return a nonzero add-on count with no suspects found.
                if (m_SuspectedAddOns.Count == 0)
                {
                    m_CurrentPage = PAGE_TYPE.NoAddOnsFound;
                    ShowNoAddOnsFoundMessage();
                    return;
                }

                m_CurrentPage = PAGE_TYPE.ListOfAddOns;
                LoadPage(m_CurrentPage);
            }
            else
            {
                BuildListOfDisabledAddOns();

                if (m_DisabledAddOns.Count == 0)
                {
                    m_CurrentPage = PAGE_TYPE.NoAddOnsFound;
                    ShowNoAddOnsFoundMessage();
                    return;
                }

                m_CurrentPage = PAGE_TYPE.ListOfDisabledAddOns;
                LoadPage(m_CurrentPage);
            }
        }

        /// <summary>
        /// Asks the page script for each suspect's checkbox state by Clsid and casts the result to
        /// bool, so the script must return a boolean. Only add-ons the helper reports as disabled
        /// go into m_UserDisabledAddOns, which the summary lists; failures are only logged. With no
        /// suspects it returns without changing page.
        /// </summary>
        public void DisableSelectedAddOns()
        {
            bool fQuestionResult = false;

            if (m_SuspectedAddOns.Count == 0)
            {
                return;
            }

            foreach (SuspectedAddOn suspectedAddOn in m_SuspectedAddOns)
            {
                // Determine if user selected this check box
                fQuestionResult = (bool)objWebBrowser.Document.InvokeScript(
                    "IsChecked", new object[] { suspectedAddOn.AddOnDetails.Clsid });

                // If the user checked this suspect Addon, disable.
                if (false != fQuestionResult)
                {
                    // disable the addon and if successful add to the m_UserDisalbedAddOns list 
                    if (m_AddOnUtils.DisableAddon(suspectedAddOn.AddOnDetails) == true)
                    {
                        m_Log.AppendLine("Disabled Add-on: " + suspectedAddOn.AddOnDetails.Name);
                        m_UserDisabledAddOns.Add(suspectedAddOn);
                    }
                    else
                    {
                        m_Log.AppendLine("Failed to disable Add-on: " + suspectedAddOn.AddOnDetails.Name);
                    }
                    
                }
            }

            m_CurrentPage = PAGE_TYPE.SummaryOfDisabled;
            LoadPage(m_CurrentPage);
        }

        /// <summary>
        /// Mirrors DisableSelectedAddOns for the disabled list: each checked add-on is enabled,
        /// successes go to m_UserEnabledAddOns for the enabled summary, and failures are only
        /// logged.
        /// </summary>
        public void EnableSelectedAddOns()
        {
            bool fQuestionResult = false;

            if (m_DisabledAddOns.Count == 0)
            {
                return;
            }


            foreach (AddOnDetails addOn in m_DisabledAddOns)
            {
                // Determine if user selected this check box
                fQuestionResult = (bool)objWebBrowser.Document.InvokeScript(
                    "IsChecked", new object[] { addOn.Clsid });

                // If the user checked this disabled Addon, enable.
                if (false != fQuestionResult)
                {
                    // enable the addon and if successful add to the m_UserEnabledAddOns list 
                    if (m_AddOnUtils.EnableAddon(addOn) == true)
                    {
                        m_Log.AppendLine("Enabled Add-on: " + addOn.Name);
                        m_UserEnabledAddOns.Add(addOn);
                    }
                    else
                    {
                        m_Log.AppendLine("Failed to enable Add-on: " + addOn.Name);
                    }

                }
            }

            m_CurrentPage = PAGE_TYPE.SummaryOfEnabled;
            LoadPage(m_CurrentPage);
        }

        /// <summary>
        /// Closes the form when page script calls it.
        /// </summary>
        public void ExitButtonOnClick()
        {
            this.Close();
        }

        #endregion

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        [ComVisible(false)]
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on explicit disposal, then lets the base form
            // dispose its controls, including the browser.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the browser docked to fill the client area, and gives the window its title, an
        /// 800 by 600 minimum size and no minimize or maximize buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.objWebBrowser = new WebBrowser();
            this.SuspendLayout();
            // 
            // objWebBrowser
            // 
            this.objWebBrowser.Dock = DockStyle.Fill;
            this.objWebBrowser.Location = new Point(0, 0);
            this.objWebBrowser.MinimumSize = new Size(20, 20);
            this.objWebBrowser.Name = "objWebBrowser";
            this.objWebBrowser.Size = new Size(792, 573);
            this.objWebBrowser.TabIndex = 0;
            // 
            // TSAddOnsUI
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(792, 573);
            this.Controls.Add(this.objWebBrowser);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(800, 600);
            this.Name = "TSAddOnsUI";
            this.Text = "Add-Ons Troubleshooter";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
