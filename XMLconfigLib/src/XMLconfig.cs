/*
 * Reads and edits a configuration held in one XmlDocument, addressing values by slash-separated
 * XPath paths evaluated from the document's root element. A file is loaded into the document,
 * values are read, added, changed or removed in memory, and nothing reaches disk until saveFile is
 * called. Each public operation has an overload that falls back to a shared default path. All
 * lookups go through getXmlNode, which joins path and name and turns lookup errors into null.
 * Adding a value first creates any missing elements along its path.
 */
using System;
using System.Xml;

namespace XMLconfigLib
{
    public class XMLconfig
    {
        /// <summary>
        /// Order that getNodeList applies to child names; Unsorted keeps document order.
        /// </summary>
        public enum SortDirection
        {
            Ascending,
            Descending,
            Unsorted
        }

        /// <summary>
        /// Name of the last loaded file; it stays empty until loadFile runs, and while empty the
        /// parameterless saveFile throws.
        /// </summary>
        private string _configFile;
        /// <summary>
        /// Default path for every overload that takes no path; an empty value means the root
        /// element.
        /// </summary>
        private string _nodePath;
        private XmlDocument _configXML;

        public XMLconfig()
        {
            _configFile = string.Empty;
            _nodePath = string.Empty;
            _configXML = new XmlDocument();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the document exists before loadFile
        /// fills it.
        /// </summary>
        public XMLconfig(string configFile)
            : this()
        {
            loadFile(configFile);
        }

        /// <summary>
        /// The file is loaded before the default path is set, because the chained constructor body
        /// runs first.
        /// </summary>
        public XMLconfig(string configFile, string nodePath)
            : this(configFile)
        {
            _nodePath = nodePath;
        }

        public string nodePath
        {
            set { _nodePath = value; }
            get { return _nodePath; }
        }

        public void loadFile(string configFile)
        {
            _configFile = configFile;
            _configXML.Load(configFile);
        }

        public void saveFile(string configFile)
        {
            // Saving under another name does not change the remembered file, so a later
            // parameterless saveFile still writes to the loaded one.
            if (configFile != string.Empty)
            {
                _configXML.Save(configFile);
            }
            else
            {
                throw new Exception("Can't save config file as no config was specified!");
            }
        }

        public void saveFile()
        {
            if (_configFile != string.Empty)
            {
                _configXML.Save(_configFile);
            }
            else
            {
                throw new Exception("Can't save config file as no config was previously loaded!");
            }
        }

        public void addValue(string nodeName, string nodeValue)
        {
            addValue(_nodePath, nodeName, nodeValue);
        }

        public void addValue(string nodePath, string nodeName, string nodeValue)
        {
            // The path is resolved first, so missing ancestors are created before the duplicate
            // check. That check can only fail when the path already existed, so a rejected add
            // leaves the document unchanged.
            XmlNode configNode = buildXMLpath(nodePath);
            XmlNode newNode = getXmlNode(nodePath, nodeName);

            if (configNode != null)
            {
                // Add Node if it doesn't exist, fail if it already does
                if (newNode == null)
                {
                    // The element is created without a namespace and appended after the parent's
                    // existing children.
                    newNode = _configXML.CreateNode(XmlNodeType.Element, nodeName, "");
                    newNode.InnerText = nodeValue;
                    configNode.AppendChild(newNode);
                }
                else
                {
                    string configNodePath = getNodeLocation(nodePath, nodeName);
                    throw new Exception("Can't add EXISTING XML Node: " + configNodePath);
                }
            }
            else
            {
                // Reached when the path cannot be built, such as one starting with "/", or when
                // its lookup raised an error and returned null.
                throw new Exception("Can't locate or add add EXISTING XML Path: " + nodePath);
            }
        }

        public string getValue(string nodeName)
        {
            return getValue(_nodePath, nodeName);
        }

        public string getValue(string nodePath, string nodeName)
        {
            XmlNode configNode = getXmlNode(nodePath, nodeName);

            if (configNode != null)
            {
                // Return config value from node
                return configNode.InnerText;
            }
            else
            {
                string configNodePath = getNodeLocation(nodePath, nodeName);
                throw new Exception("Can't LOAD config option: " + configNodePath);
            }
        }

        public void setValue(string nodeName, string nodeValue)
        {
            setValue(_nodePath, nodeName, nodeValue);
        }

        /// <summary>
        /// Acts as insert-or-update: one lookup picks the branch, and the chosen method then looks
        /// the node up again.
        /// </summary>
        public void setValue(string nodePath, string nodeName, string nodeValue)
        {
            XmlNode newNode = getXmlNode(nodePath, nodeName);

            // Add Node if it doesn't exists, replace existing node if it does
            if (newNode == null)
            {
                addValue(nodePath, nodeName, nodeValue);
            }
            else
            {
                updateValue(nodePath, nodeName, nodeValue);
            }
        }

        public void updateValue(string nodeName, string nodeValue)
        {
            updateValue(_nodePath, nodeName, nodeValue);
        }
        
        public void updateValue(string nodePath, string nodeName, string nodeValue)
        {
            XmlNode configNode = getXmlNode(nodePath, nodeName);

            if (configNode != null)
            {
                // Assigning InnerText replaces any child elements with a single text node.
                configNode.InnerText = nodeValue;
            }
            else
            {
                string configNodePath = getNodeLocation(nodePath, nodeName);
                throw new Exception("Can't update MISSING XML Node: " + configNodePath);
            }
        }

        public void deleteNode(string nodeName)
        {
            deleteNode(_nodePath, nodeName);
        }

        public void deleteNode(string nodePath, string nodeName)
        {
            // The parent is resolved separately because RemoveChild needs the direct parent. An
            // empty path stands for the root element.
            XmlNode parentNode = getXmlNode(nodePath, string.Empty);
            XmlNode configNode = getXmlNode(nodePath, nodeName);

            if ((parentNode != null) && (configNode != null))
            {
                parentNode.RemoveChild(configNode);
            }
            else
            {
                string configNodePath = getNodeLocation(nodePath, nodeName);
                throw new Exception("Can't delete MISSING XML node: " + configNodePath);
            }
        }

        public string[] getNodeList(string nodePath, SortDirection sortDirection)
        {
            XmlNode parentNode = getXmlNode(nodePath, "");
            // Stays null when the parent path is not found, so callers get null rather than an
            // empty array.
            string[] nodeNames = null;

            if (parentNode != null)
            {
                // ChildNodes holds every node type, so text or comment children appear as names
                // such as "#text" alongside element names.
                XmlNodeList configNodes = parentNode.ChildNodes;

                nodeNames = new string[configNodes.Count];
                for (int i = 0; i < configNodes.Count; i++)
                {
                    nodeNames[i] = configNodes[i].Name;
                }

                if (nodeNames.Length > 0)
                {
                    switch (sortDirection)
                    {
                        case SortDirection.Ascending:
                            Array.Sort(nodeNames);
                            break;

                        case SortDirection.Descending:
                            // Descending is the ascending sort reversed, so both directions use
                            // the same string comparison.
                            Array.Sort(nodeNames);
                            Array.Reverse(nodeNames);
                            break;
                        default:
                            break;
                    }
                }
            }

            return nodeNames;
        }

        private XmlNode getXmlNode(string nodeName)
        {
            return getXmlNode(_nodePath, nodeName);
        }

        private XmlNode getXmlNode(string nodePath, string nodeName)
        {
            // For ("", "") this yields ".", so the root element itself is selected.
            string configNodePath = getNodeLocation(nodePath, nodeName);
            XmlNode configNode = null;

            try
            {
                // SelectSingleNode returns the first match in document order, so when siblings
                // share a name only the first is ever read or changed.
                configNode = _configXML.DocumentElement.SelectSingleNode(configNodePath);
            }
            catch (Exception err)
            {
                // A malformed XPath expression ends up here, and so does a document with no root
                // element, where DocumentElement is null. The message is written to the console
                // and null is returned, so callers cannot tell these cases from a missing node.
                Console.WriteLine("Error: " + err.Message);
            }

            return configNode;
        }

        /// <summary>
        /// An empty path gives just the name, an empty name gives just the path, and otherwise they
        /// are joined with "/". For example, ("db", "host") becomes "db/host". If both are empty,
        /// the result is ".", the root element itself.
        /// </summary>
        private string getNodeLocation(string nodePath, string nodeName)
        {
            if (nodePath == string.Empty)
            {
                return (nodeName == string.Empty) ? "." : nodeName;
            }
            else if (nodeName == string.Empty)
            {
                return nodePath;
            }
            else
            {
                return nodePath + "/" + nodeName;
            }
        }

        /// <summary>
        /// Returns the element at nodePath, creating each missing level from the top down through
        /// recursion, or null when a level cannot be created.
        /// </summary>
        private XmlNode buildXMLpath(string nodePath)
        {
            XmlNode currentNode;

            if (nodePath == string.Empty)
            {
                return _configXML.DocumentElement;
            }

            // Recursively get/add nodes to return parent node
            currentNode = getXmlNode(nodePath, string.Empty);
            if (currentNode == null)
            {
                // Paths are split only at the last "/", so "a/b/c" becomes parent "a/b" and new
                // element "c". A path without "/" is a new child of the root element; a path that
                // starts with "/" is not created.
                int endOfPathIndex = nodePath.LastIndexOf("/");

                if (endOfPathIndex != 0)
                {
                    // For a path without "/", such as "port", LastIndexOf gives -1. Math.Max turns
                    // this into an empty parent path that resolves to the root, and the new name
                    // becomes the whole path, "port".
                    string newNodePath = nodePath.Substring(0, Math.Max(endOfPathIndex, 0));
                    string newNodeName = nodePath.Substring(endOfPathIndex + 1);
                    XmlNode parentNode = buildXMLpath(newNodePath);
                    XmlNode newNode;

                    if (parentNode != null)
                    {
                        newNode = _configXML.CreateNode(XmlNodeType.Element, newNodeName, string.Empty);
                        newNode.InnerText = string.Empty;

                        if (newNode != null)
                        {
                            parentNode.AppendChild(newNode);
                            // Looks the new element up again instead of returning newNode. Since
                            // the full path had no match before, the element just appended is the
                            // only one that matches.
                            currentNode = getXmlNode(newNodePath, newNodeName);
                        }
                    }
                }
            }

            return currentNode;
        }
    }
}
