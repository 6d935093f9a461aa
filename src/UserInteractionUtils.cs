using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Globalization;

namespace IEDiagDLL
{
    /// <summary>
    /// Utility class for interacting with the user through message boxes
    /// and dialogs.
    /// </summary>
    internal class UserInteractionUtils
    {
        /// <summary>
        /// The dialog and format map are shared by every caller and built once for the life of the
        /// process; the choice between cab and zip is fixed at that time.
        /// </summary>
        private static SaveFileDialog s_dlgSaveFile;
        private static Dictionary<int, IEDiagLogType> s_mapSaveFormatsToLogTypes;

        /// <summary>
        /// Message boxes read right to left only where the user interface culture does.
        /// </summary>
        private static readonly MessageBoxOptions s_messageBoxOptions = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
            ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0;

        /// <summary>
        /// Help prompt the user for a OK/Cancel response and return true if the 
        /// user chose OK.
        /// </summary>
        /// <param name="message">Prompt to the user.</param>
        /// <returns>True if the user selects OK, else false.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public static bool PromptOKCancel(string message)
        {
            DialogResult whatToDo = MessageBox.Show(message,
                "IEDiag", MessageBoxButtons.OKCancel,
                MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                s_messageBoxOptions);

            return whatToDo == DialogResult.OK;
        }

        /// <summary>
        /// Help prompt the user for a Yes/No response and return true if the 
        /// user chose Yes.
        /// </summary>
        /// <param name="question">Question to ask the user.</param>
        /// <returns>True if the user selects yes, else false.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public static bool PromptYesNo(string question)
        {
            DialogResult whatToDo = MessageBox.Show(question,
                "IEDiag", MessageBoxButtons.YesNo,
                MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                s_messageBoxOptions);

            return whatToDo == DialogResult.Yes;
        }

        /// <summary>
        /// Alert the user to a problem.
        /// </summary>
        /// <param name="message">Message to alert the user of.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public static void Alert(string message)
        {
            MessageBox.Show(message,
                "IEDiag", MessageBoxButtons.OK,
                MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                s_messageBoxOptions);
        }




        private static void FormShow(Object f)
        {
            ((Form)f).ShowDialog();
        }

        /// <summary>
        /// Display the form on a separate thread and return immediately.
        /// </summary>
        /// <param name="form">Form object to display.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public static void ShowFormAndReturn(Form form)
        {
            // The thread is started without setting the apartment state, and the form is shown
            // modally on it. The caller must not touch the form from its own thread after this
            // call.
            System.Threading.Thread t = new System.Threading.Thread(FormShow);
            t.Start(form);
        }

        /// <summary>
        /// Creares a format enumeration from options in a save file dialog.
        /// Initializes the dialog if necessary.
        /// </summary>
        /// <param name="initialFileName">Suggested name for the file.</param>
        /// <param name="mapSaveFormatsToLogTypes">Enumeration to map the filter
        /// selection on the save dialog to the IEDiagLogType object.</param>
        /// <returns>Prepared save file dialog.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private static SaveFileDialog CreateSaveFileDialog(
            out Dictionary<int, IEDiagLogType> mapSaveFormatsToLogTypes,
            string initialFileName)
        {
            if (s_dlgSaveFile == null)
            {
                StringBuilder formats = new StringBuilder("");
                s_mapSaveFormatsToLogTypes = new Dictionary<int, IEDiagLogType>();
                int nFormatCount = 0;

                if (CompressionUtil.IsMakeCabAvailable())
                {
                    formats.Append("Compressed XML File (*.cab)|*.cab|");
                    // The filter entries and the map indexes are added in the same order, so map
                    // key n matches filter entry n + 1; the first entry is cab or zip and the
                    // second is always raw XML.
                    s_mapSaveFormatsToLogTypes.Add(nFormatCount++, IEDiagLogType.XMLCAB);
                }
                else
                {
                    formats.Append("Zipped XML File (*.zip)|*.zip|");
                    s_mapSaveFormatsToLogTypes.Add(nFormatCount++, IEDiagLogType.XMLZip);
                }

                // The last filter entry has no trailing '|', because a trailing separator makes
                // the Filter string invalid.
                formats.Append("Raw XML File (*.xml)|*.xml");
                s_mapSaveFormatsToLogTypes.Add(nFormatCount++, IEDiagLogType.XMLRaw);

                // We only need to initialize and test this dialog once.
                s_dlgSaveFile = new SaveFileDialog();
                s_dlgSaveFile.Title = "Save Report";
                s_dlgSaveFile.Filter = formats.ToString();
                s_dlgSaveFile.FilterIndex = 1;
            }

            // The filter index last chosen is kept on the shared dialog, so the previous choice is
            // preselected next time.
            s_dlgSaveFile.FileName = initialFileName;

            mapSaveFormatsToLogTypes = s_mapSaveFormatsToLogTypes;
            return s_dlgSaveFile;
        }


        /// <summary>
        /// Creates a suggested log file name.
        /// </summary>
        /// <returns>Returns IEDiag_userName_yyyyMMdd-HHmm</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private static string CreateSuggestedLogFileName()
        {
            StringBuilder suggestedName = new StringBuilder("IEDiag");
            suggestedName.Append("_");
            // With the default format this yields names such as "IEDiag_user_20240131-0915"; the
            // time is local and has minute precision.
            suggestedName.Append(GeneralUtils.GetCurrentlyLoggedOnUserName(false));
            suggestedName.Append("_");
            suggestedName.Append(DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture));
            return suggestedName.ToString();
        }
        

        /// <summary>
        /// Invoke a save file dialog.
        /// </summary>
        /// <param name="logType">A variable to contain the proper log type in.</param>
        /// <param name="filename">The name of the file to save.</param>
        /// <returns>DialogResult, Cancel or OK.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public static DialogResult PromptForSave(out IEDiagLogType logType, 
            out string filename)
        {
            return PromptForSave(out logType, CreateSuggestedLogFileName(), out filename);
        }


        /// <summary>
        /// Invoke a save file dialog.
        /// </summary>
        /// <param name="logType">A variable to contain the proper log type in.</param>
        /// <param name="initialFileName">Initial name to display for the save file.
        /// </param>
        /// <param name="filename">The name of the file to save.</param>
        /// <returns>DialogResult, Cancel or OK.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public static DialogResult PromptForSave(out IEDiagLogType logType, 
            string initialFileName, out string filename)
        {
            Dictionary<int, IEDiagLogType> mapSaveFormatsToLogTypes = null;
            SaveFileDialog dlgSaveFile = CreateSaveFileDialog(
                out mapSaveFormatsToLogTypes, initialFileName);

            // The log type and file name are filled in whatever the result, so on Cancel they hold
            // the last values and callers must check the result first.
            DialogResult result = dlgSaveFile.ShowDialog();
            
            // Reset the log type to the one the user selected.  The filter
            // index is 1-based while the format map is 0-based.
            if (dlgSaveFile.FilterIndex > 0)
            {
                logType = mapSaveFormatsToLogTypes[dlgSaveFile.FilterIndex - 1];
            }
            else
            {
                logType = IEDiagLogType.XMLRaw;
            }

            // Just in case the user used a format not configured for the save
            // dialog, reset the log type based on what the file name they 
            // decided to save as.
            filename = dlgSaveFile.FileName;

            // XML means XML
            if (filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                logType = IEDiagLogType.XMLRaw;
            }
            else if (filename.EndsWith(".cab", StringComparison.OrdinalIgnoreCase)
                && logType != IEDiagLogType.XMLCAB)
            {
                logType = IEDiagLogType.XMLCAB;
            }
            else if (filename.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && logType != IEDiagLogType.XMLZip)
            {
                logType = IEDiagLogType.XMLZip;
            }

            return result;
        }
    }
}
