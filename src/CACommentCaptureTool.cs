/*
 * Adds a comments questionnaire to the capture page without starting any capture of its own. It
 * supplies an HTML fragment read from an embedded resource and reports only a SolicitedData
 * section. That section is built from the answer element that CACaptureUI assigns when Done is
 * clicked.
 */
using System;
using System.IO;
using System.Xml;

using System.Reflection;


namespace IEDiagDLL
{
    /// <summary>
    /// CommentCapture Tool
    /// -- Provide UI for comments
    /// </summary>
    internal class CACommentCaptureTool: CaptureTool
    {
        public CACommentCaptureTool()
            : base()
        {
            // A fixed identifier that is set for every instance.
            m_Guid = new Guid("{8E1CB67B-FE73-4be7-BB00-C5EC6701103D}");
            // The Name is also the id of the page element that receives this fragment.
            m_strName = "Comment Capture";
            m_bIsHidden = true;
            this.Answers = null;
        }
        internal override string getHTMLfragment()
        {
            // Returns null when the resource is not in the calling assembly.
            Assembly assembly = Assembly.GetCallingAssembly();

            Stream objStream = assembly.GetManifestResourceStream("IEDiagDLL.CaptureTool.CommentCaptureToolResources.Questions.html");

            if (objStream != null)
            {
                // Disposing the reader closes the resource stream too.
                using (TextReader tr = new StreamReader(objStream))
                    return tr.ReadToEnd();
            }
            return null;
        }
        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] logSectionTypesAvailable = new IEDiagLogSectionType[1];
            logSectionTypesAvailable[0] = IEDiagLogSectionType.SolicitedData;
            return logSectionTypesAvailable;
        }
        /// <summary>
        /// The section type is not examined, because SolicitedData is the only type this tool
        /// lists. The result has the shape Questionnaire/DCAnswers/Answer; null is returned while
        /// Answers is unset.
        /// </summary>
        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            if (Answers != null)
            {
                XmlDocument newXmlDoc = new XmlDocument();
                newXmlDoc.LoadXml("<?xml version=\"1.0\" ?>\n<Questionnaire></Questionnaire>");
                XmlNode answersNode = newXmlDoc.CreateElement("DCAnswers");
                newXmlDoc.DocumentElement.AppendChild(answersNode);
                processAnswers(Answers, newXmlDoc, answersNode);
                return newXmlDoc;
            }
            return null;
        }
    }
}
