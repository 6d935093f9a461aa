using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;

using System.Collections;
namespace IEDiagDLL
{
    /// <summary>
    /// Miscellaneous file utility functions.
    /// </summary>
    internal class FileUtils
    {
        /// <summary>
        /// The document is created empty, and its root element is added by the first call to
        /// GetFileDetails.
        /// </summary>
        private XmlDocument m_xmlFileInfo;

        /// <summary>
        /// Return the XmlDocument object containing information on the desired files.
        /// </summary>
        public XmlDocument FileInformationAsXml { get { return m_xmlFileInfo; } }
        /// <summary>
        /// The text is rebuilt from the XML on every read. It is null until GetFileDetails has
        /// created the root.
        /// </summary>
        public String FileInformationAsText { get { return GetFileInformationAsText(); } }

        /// <summary>
        /// Construct.
        /// </summary>
        public FileUtils()
        {
            m_xmlFileInfo = new XmlDocument();
        }

        /// <summary>
        /// Get the details of a list of files and load the values in an xml document.
        /// </summary>
        /// <param name="fileList">Required. List of FileDetails objects, representing each file.</param>
        /// <returns>True if succes, otherwise False.</returns>
        public Boolean GetFileDetails(List<FileDetails> fileList)
        {
            // Initialize the fileInformation document, if not already done.

            if (m_xmlFileInfo.DocumentElement == null)
            {
                // The root is created only once, so later calls append more File elements to the
                // same document instead of replacing the earlier ones.
                m_xmlFileInfo.LoadXml("<?xml version=\"1.0\" ?>\n<FileInformation></FileInformation>");
            }

            // Each file is read again here through GetFileVersionInfo, which overwrites whatever
            // the constructor collected. A null list throws, and a null entry throws on this call
            // before AddFileInfoToXML can check for it.
            foreach (FileDetails details in fileList)
            {
                // Does the file exist?
                if (details.GetFileVersionInfo() == true)
                {
                    details.FileFound = true;
                }
                else
                {
                    details.FileFound = false;
                }

                // Add the file element to the document root, before adding attributes.
                XmlElement thisFileElement = m_xmlFileInfo.CreateElement("File");
                // The element is attached before it is filled, so AddFileInfoToXML can reach the
                // document through parent.OwnerDocument.
                m_xmlFileInfo.DocumentElement.AppendChild(thisFileElement);

                AddFileInfoToXML(details, thisFileElement);
            }

            // Always returns true. Missing files are reported through the FileFound attribute, not
            // through this return value.
            return true;
        }

        /// <summary>
        /// Add the information contained in the given FileDetails object to the given Xmldocument.
        /// </summary>
        /// <param name="fileDetails">Object used to store information about a file.</param>
        /// <param name="parent">The parent XmlElement for the File.</param>
        /// <returns>False if fileDetails is null, otherwise True.</returns>
        public Boolean AddFileInfoToXML(FileDetails fileDetails, XmlElement parent)
        {
            // This check returns before parent is touched, but a null parent still throws on the
            // next line.
            if (fileDetails == null)
            {
                return false;
            }

            parent.SetAttribute("Name", fileDetails.FileNameFullPath);
            if (fileDetails.FileFound == true)
            {
                parent.SetAttribute("FileFound", "TRUE");
            }
            else
            {
                parent.SetAttribute("FileFound", "FALSE");
            }

            // Add Nodes below the File element for each name/value pair.

            foreach (KeyValuePair<string, string> item in fileDetails.FileInfoNVPairs)
            {
                // Children come out in dictionary enumeration order, which for these add-only
                // dictionaries follows the order the keys were added.
                XmlElement node = parent.OwnerDocument.CreateElement("FileAttribute");

                node.SetAttribute("Name", item.Key);
                node.InnerText = item.Value;

                parent.AppendChild(node);
            }


            return true;
        }


        /// <summary>
        /// Retrieve all the file information, from the document fileInformation, and return as a string.
        /// </summary>
        /// <returns>String containing the file information.</returns>
        private string GetFileInformationAsText()
        {


            XmlNode thisFileListNode;   // XMLNode that holds the given file name and its' corresponding attributes.
            string strFileName;         // Holds the value of the attribute, "Name", for the XMLNode above.
            // This is the name of the file, in path\\filename format.
            int iMaxFileNameLength = 0; // Used to store the length of the longest file name.
            // Used to format/indent all the Attributes under each File.
            int iPad;                   // Used to store the value of the difference, in file name length and the longest file name length.
            string strIndent;           // Used to indent all the Attribute names under the file name.
            StringBuilder xmlOutput;    // Used to hold the formatted file information.

            // With no root there is nothing to format, and null tells the caller there is no data,
            // which is different from an empty string.
            if (m_xmlFileInfo == null || m_xmlFileInfo.DocumentElement == null)
            {
                return null;
            }

            // Create a string to hold the text version of the xml document m_FileInformation.

            xmlOutput = new StringBuilder();

            // Each XmlNode child node represents a file and its' corresponding file version attributes.

            XmlNode xmlNode = m_xmlFileInfo.DocumentElement;


            // Format the output info.

            foreach (XmlNode childFileNode in xmlNode.ChildNodes)
            {
                thisFileListNode = childFileNode;

                // This assumes every child of the root has a Name attribute, as the File elements
                // built by AddFileInfoToXML do. Any other node would throw here.
                strFileName = thisFileListNode.Attributes["Name"].Value;

                xmlOutput.Append(strFileName + "\n");
                // For each file in the xml document m_FileInformation, get the list of file attributes.


                // The indent value will be set to the length of th elongest attribute name.

                if (iMaxFileNameLength == 0)
                {
                    // The column width is measured only on the first file that has attributes and
                    // is then reused for every file. A longer key found in a later file simply
                    // pushes its " = " to the right.
                    foreach (XmlNode fileAttributeNode in thisFileListNode.ChildNodes)
                    {
                        string strFileAttribute = fileAttributeNode.Attributes["Name"].Value;

                        if (strFileAttribute.Length > iMaxFileNameLength)
                        {
                            iMaxFileNameLength = strFileAttribute.Length;
                        }
                    }

                }

                // Get the name of the current attribute.

                foreach (XmlNode fileAttributeNode in thisFileListNode.ChildNodes)
                {
                    String strSingleAttribute = fileAttributeNode.Attributes["Name"].Value;

                    xmlOutput.Append("  " + strSingleAttribute);

                    // Determine the number of spaces to indent the attribute values.
                    if (strSingleAttribute.Length < iMaxFileNameLength)
                    {
                        // Example: with a width of 18, "FileName" (8 characters) gets 10 spaces,
                        // so all the " = " signs line up.
                        iPad = iMaxFileNameLength - strSingleAttribute.Length;

                        strIndent = "";

                        for (int i = 0; i < iPad; ++i)
                        {
                            strIndent = strIndent + " ";
                        }

                        xmlOutput.Append(strIndent);
                    }

                    // Get the value for this attribute.
                    String strSingleAttributeValue = fileAttributeNode.InnerText;

                    xmlOutput.Append(" = " + strSingleAttributeValue + "\n");
                }

                // A blank line separates one file's block from the next.
                xmlOutput.Append("\n");
            }

            return xmlOutput.ToString();

        }

        /// <summary>
        /// Return files that exist from the collection of FileInfos in parameters 
        /// </summary>
        /// <param name="allFiles">FileInfo collection of all object that have to be checked</param>
        /// <returns>FileInfo collection of existing files</returns>
        public static IEnumerable<FileInfo> GetExistingFiles(IEnumerable<FileInfo> allFiles)
        {
            // This is lazy: Exists is checked only as the caller enumerates, and each FileInfo
            // reports the state it cached when it was first read.
            foreach (FileInfo f in allFiles)
            {
                if (f.Exists)
                {
                    yield return f;
                }
            }
        }
    }
}
