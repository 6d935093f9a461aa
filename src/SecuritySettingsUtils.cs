using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IEDiagDLL
{
    /// <summary>
    /// Utilities to dump the Security Settings/Permisions on
    /// key folders and files related to IE, to help find invalid
    /// security settings that could cause problems for IE.
    /// </summary>
    internal class SecuritySettingsUtils
    {
        /// <summary>
        /// The same document is reused across calls; the root element is created on the first call
        /// only.
        /// </summary>
        private XmlDocument m_xmlData;

        /// <summary>
        /// Get the Security Settings as XML.
        /// </summary>
        public XmlDocument DataAsXml
        {
            get
            {
                return this.m_xmlData;
            }
        }
        
        /// <summary>
        /// Keyed by full path, so a path collected twice makes Add throw. The lists collected here
        /// are never cleared, so a second call adds the same paths again.
        /// </summary>
        Dictionary<string, AuthorizationRuleCollection> _AccessControlValues;
        List<string> _MissingParentDirectory;
        Dictionary<string, Exception> _AccessControlException;

        /// <summary>
        /// Initializes an instance of the class to make this data available.
        /// </summary>
        public SecuritySettingsUtils()
        {
            _AccessControlValues = new Dictionary<string, AuthorizationRuleCollection>();
            _AccessControlException = new Dictionary<string, Exception>();
            _MissingParentDirectory = new List<string>();
            this.m_xmlData = new XmlDocument();
        }

        /// <summary>
        /// Get the security settings for IE from the file system
        /// </summary>
        public void GetSecuritySettingsInfo()
        {
            // Repeat calls add to the existing document and lists instead of starting over.
            if (this.m_xmlData.DocumentElement == null)
            {
                this.m_xmlData.LoadXml(
                    "<?xml version=\"1.0\" ?>\n" +
                    "<SecuritySettings></SecuritySettings>");
            }

            // GetFolderPath returns an empty string when the folder is not defined, and getACLs
            // records that case as a missing directory.
            String PathFavorites = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            String PathCookies = Environment.GetFolderPath(Environment.SpecialFolder.Cookies);
            String PathInternetCache = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            String PathHistory = Environment.GetFolderPath(Environment.SpecialFolder.History);

            getACLs(PathFavorites, "Favorites");
            getACLs(PathCookies, "Cookies");
            getACLs(PathInternetCache, "Internet Cache");
            getACLs(PathHistory, "History");

            AddACLsToXml();
        }

        /// <summary>
        /// Add the collected security settings information to the XML
        /// </summary>
        private void AddACLsToXml()
        {
            // The root element is itself SecuritySettings, so the lookup finds the root and
            // Permissions nodes are added directly under it.
            XmlNodeList MemberList = m_xmlData.GetElementsByTagName("SecuritySettings");
            XmlNode MemberNode;
            if (MemberList.Count > 0)
                MemberNode = MemberList[0];
            else
            {
                MemberNode = m_xmlData.CreateElement("SecuritySettings");
                m_xmlData.DocumentElement.AppendChild(MemberNode);
            }

            foreach (KeyValuePair<string, AuthorizationRuleCollection> rulesCollection in _AccessControlValues)
            {
                XmlElement Permissions = m_xmlData.CreateElement("Permissions");
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "FileName", rulesCollection.Key);

                // All rules for one path are written as a flat run of sibling elements; each rule
                // begins with an AccessControlType element.
                foreach (FileSystemAccessRule rule in rulesCollection.Value)
                {
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "AccessControlType", rule.AccessControlType.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "FileSystemRights", rule.FileSystemRights.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "IdentityReference", rule.IdentityReference.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "InheritanceFlags", rule.InheritanceFlags.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "IsInherited", rule.IsInherited.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "PropagationFlags", rule.PropagationFlags.ToString());
                }

                MemberNode.AppendChild(Permissions);
            }

            foreach (string strFolder in _MissingParentDirectory)
            {
                XmlElement Permissions = m_xmlData.CreateElement("MissingParentDirectory");
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, Permissions, "DirectoryName", strFolder);
                MemberNode.AppendChild(Permissions);
            }
            foreach (KeyValuePair<string, Exception> expException in _AccessControlException)
            {
                XmlElement ACLException = m_xmlData.CreateElement("AccessControlException");
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, ACLException, "FileName", expException.Key);
                // Only the message is kept; the exception type and stack are dropped from the
                // report.
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, ACLException, "Exception", expException.Value.Message);
                MemberNode.AppendChild(ACLException);
            }
        }

        /// <summary>
        /// Get the list of ACL values for given directory.
        /// </summary>
        /// <param name="pathDir"> the folder path</param>
        /// <param name="type"> the name of the folder type</param>
        private void getACLs(string pathDir, string type)
        {
            // Specified SpecialFolder does not exist.
            if (pathDir == string.Empty)
            {
                _MissingParentDirectory.Add(type);
                return;
            }

            List<DirectoryInfo> SubDirectories = new List<DirectoryInfo>();
            DirectoryInfo TopDirectory = new DirectoryInfo(pathDir);
            // The top directory is always the first entry in the list, even if it cannot be
            // listed; subdirectories that fail to list are left out.
            SubDirectories = getAllSubDirectories(TopDirectory, SubDirectories);
            foreach (DirectoryInfo di in SubDirectories)
            {
                DirectorySecurity dSecurity;
                try
                {
                    dSecurity = di.GetAccessControl();
                }
                catch (Exception e)
                {
                    _AccessControlException.Add(di.FullName, e);
                    continue;
                }
                // Both explicit and inherited rules are requested, with identities resolved to
                // account names.
                AuthorizationRuleCollection acl = dSecurity.GetAccessRules(true, true, typeof(NTAccount));

                // The top folder's rules are always recorded. Below it, only folders and files
                // with at least one explicit rule are recorded, which keeps a fully inherited tree
                // out of the report.
                if (di == TopDirectory)
                {
                    _AccessControlValues.Add(di.FullName, acl);
                }
                else
                {
                    // only add the parent directories to our list that have ACLS and do not inherit from its parent directory.
                    foreach (FileSystemAccessRule ds in acl)
                    {
                        if (ds.IsInherited == false)
                        {
                            _AccessControlValues.Add(di.FullName, acl);
                            break;
                        }
                    }
                }
                // Like the ACL read above, a failure listing files is recorded and the folder's
                // files are skipped.
                FileInfo[] fInfo;
                try
                {
                    fInfo = di.GetFiles();
                }
                catch (Exception e)
                {
                    _AccessControlException.Add(di.FullName, e);
                    continue;
                }
                foreach (FileInfo fi in fInfo)
                {
                    FileSecurity fSecurity;
                    try
                    {
                        fSecurity = fi.GetAccessControl();
                    }
                    catch (Exception e)
                    {
                        _AccessControlException.Add(fi.FullName, e);
                        continue;
                    }
                    AuthorizationRuleCollection fileAcl = fSecurity.GetAccessRules(true, true, typeof(NTAccount));
                    foreach (FileSystemAccessRule ds in fileAcl)
                    {
                        if (ds.IsInherited == false)
                        {
                            _AccessControlValues.Add(fi.FullName, fileAcl);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the list of all sub directories
        /// </summary>
        /// <param name="currentdir">Current Directory</param>
        /// <param name="dirlist"> List of all directories</param>
        ///
        private List<DirectoryInfo> getAllSubDirectories(DirectoryInfo currentdir, List<DirectoryInfo> dirlist)
        {
            try
            {
                // The directory is added before its children are listed, so a directory that
                // cannot be listed still appears and has its ACL read.
                dirlist.Add(currentdir);
                DirectoryInfo[] subdirs = currentdir.GetDirectories();
                foreach (DirectoryInfo subdir in subdirs)
                {
                    //recursive calls to get all directoy list
                    getAllSubDirectories(subdir, dirlist);
                }
            }
            catch (Exception)
            {
                // Directories that cannot be listed are skipped.
            }

            return dirlist;

        }
    }
}
