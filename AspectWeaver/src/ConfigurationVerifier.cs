/*
 * Loads a weaver configuration XML file and rewrites it into a single document that the caller
 * passes on for weaving. DoVerify first copies the children of each external advice file listed
 * under AdviceFiles into one Advices element. It then disassembles each AspectAssembly into an
 * ilml XML file in a temp directory under MainClass.WorkDir and keeps the loaded results keyed by
 * uniqueName. Finally it scans those ilml documents for attributes whose type is in the
 * AspectWeaver.Aspects namespace and appends one advice element per attribute, holding a Pointcut
 * and a Code reference back into the ilml. MainClass.WorkDir must be set before DoVerify runs,
 * because relative paths and the temp directory are built from it.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Xml;

namespace AspectWeaver
{

    public class ConfigurationVerifier
    {
        /// <summary>
        /// The configuration being rewritten; DoVerify mutates this same instance and returns it.
        /// </summary>
        private XmlDocument doc;
        /// <summary>
        /// Maps each AspectAssembly uniqueName to its loaded ilml document, which later fills the
        /// aspectAssemblyUniqueName of generated Code elements.
        /// </summary>
        private Hashtable aspectIlmlDocs = new Hashtable();

        /// <summary>
        /// The configuration is loaded eagerly, so load errors surface from the constructor and not
        /// through DoVerify's null result; a null XmlResolver stops external DTDs and entities from
        /// being fetched.
        /// </summary>
        public ConfigurationVerifier(string configPath)
        {
            doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configPath);
        }

        /// <summary>
        /// Returns the rewritten configuration, or null after printing the exception when any step
        /// fails.
        /// </summary>
        public XmlDocument DoVerify()
        {
            try
            {
                //Try to create node "Advice". Use it to create a unified collection of "Aspects". 
                //This collection aims to avoid creating multiple IL instances for a single aspect class.
                XmlNode AdviceNode = doc.SelectSingleNode("//Advices");
                // When Advices is absent it is created just before AdviceFiles under the
                // Configuration root, so merged and generated advice share one parent; if
                // AdviceFiles is also absent, InsertBefore with a null reference node appends it
                // at the end.
                if (AdviceNode == null)
                {
                    AdviceNode = doc.CreateElement("Advices");
                    doc.SelectSingleNode("/Configuration").InsertBefore(AdviceNode, doc.SelectSingleNode("//AdviceFiles"));
                }
                XmlNodeList fileList = doc.SelectNodes("//AdviceFile");
                if (fileList != null && fileList.Count>0)
                {
                    foreach (XmlNode fileNode in fileList)
                    {
                        XmlDocument adviceDoc = new XmlDocument();
                        adviceDoc.XmlResolver = null;
                        string adviceFilePath = fileNode.InnerXml;
                        // A path counts as absolute when it starts with the directory separator or
                        // has a colon after its first character, as in "C:\a.xml"; otherwise it is
                        // joined to WorkDir, so "a.xml" with WorkDir "cfg/" becomes "cfg/a.xml".
                        if (!(adviceFilePath.StartsWith(Path.DirectorySeparatorChar) || adviceFilePath.IndexOf(":")>0))
                        {
                            adviceFilePath = MainClass.WorkDir + adviceFilePath;
                        }

                        adviceDoc.Load(adviceFilePath);
                        
                        foreach (XmlNode node in adviceDoc.SelectNodes("/Advices/*"))
                        {
                            // Each top-level advice element is recreated in the configuration
                            // document, since a node owned by another XmlDocument cannot be
                            // appended directly; copying InnerXml carries over its content but not
                            // its attributes.
                            XmlNode newAdviceNode = doc.CreateElement(node.Name);
                            newAdviceNode.InnerXml = node.InnerXml;

                            AdviceNode.AppendChild(newAdviceNode);
                        }
                    }

                    // AdviceFiles is removed once its files are merged, so advice is then listed
                    // only under Advices; this happens only when at least one AdviceFile was
                    // found.
                    doc.SelectSingleNode("/Configuration").RemoveChild(doc.SelectSingleNode("//AdviceFiles"));
                }

                //Create temp dir to hold all pre-processed ilml files (disassembled from aspect assemblies)
                if (!Directory.Exists(MainClass.WorkDir + MainClass.TEMP_DIR))
                {
                    // MainClass.CleanTempFiles deletes this same directory after a successful
                    // weave when cleanup is requested.
                    Directory.CreateDirectory(MainClass.WorkDir + MainClass.TEMP_DIR);
                }

                //Disassemble all aspect assemblies and store them sequentially in temp dir.
                Ilml.IIlmlParser ilmlParser = Ilml.IlmlParserFactory.GetParser();
                // Each AspectAssembly needs a non-empty path attribute and a uniqueName attribute;
                // uniqueName "Log" gives the ilml file WorkDir + TEMP_DIR + separator +
                // "Log.ilml.xml".
                XmlNodeList aspectAssemblies = doc.SelectNodes("//AspectAssembly");
                foreach (XmlNode assemblyNode in aspectAssemblies)
                {
                    XmlDocument ilmlDoc = new XmlDocument();
                    ilmlDoc.XmlResolver = null;
                    // An empty path aborts the whole verification through the exception below.
                    if (assemblyNode.Attributes["path"].InnerXml.Length > 0)
                    {
                        string ilmlPath = MainClass.WorkDir + MainClass.TEMP_DIR + Path.DirectorySeparatorChar
                            + assemblyNode.Attributes["uniqueName"].InnerXml + ".ilml.xml";
                        string assemblyPath = assemblyNode.Attributes["path"].InnerXml;
                        if (!(assemblyPath.StartsWith(Path.DirectorySeparatorChar) || assemblyPath.IndexOf(":")>0))
                        {
                            assemblyPath = MainClass.WorkDir + assemblyPath;
                        }

                        // The parser writes the disassembly to ilmlPath, which is then read back
                        // as XML.
                        ilmlParser.Disassemble(new FileInfo(assemblyPath), new FileInfo(ilmlPath));
                        ilmlDoc.Load(ilmlPath);
                    }
                    else
                    {
                        throw new Exception("/Configuration/AspectAssembly not exists or error!");
                    }
                    // A repeated uniqueName makes Hashtable.Add throw, which ends DoVerify with
                    // null.
                    aspectIlmlDocs.Add(assemblyNode.Attributes["uniqueName"].InnerXml, ilmlDoc);
                }

                //Loop the collection of ilml docs and create aspects.
                foreach (string uniqueName in aspectIlmlDocs.Keys)
                {
                    XmlDocument ilmlDoc = (XmlDocument)aspectIlmlDocs[uniqueName];
                    XmlNodeList attrNodes = ilmlDoc.SelectNodes("//Attribute[starts-with(@type, 'AspectWeaver.Aspects.')]");
                    foreach (XmlNode attrNode in attrNodes)
                    {
                        // The element name is the attribute type with the namespace prefix removed
                        // and any trailing "Attribute" dropped, so
                        // "AspectWeaver.Aspects.TraceAttribute" yields an element named Trace.
                        string aspectName = attrNode.Attributes["type"].InnerXml.Substring("AspectWeaver.Aspects.".Length);
                        if (aspectName.EndsWith("Attribute"))
                        {
                            aspectName = aspectName.Substring(0, aspectName.Length - "Attribute".Length);
                        }
                        XmlNode newNode = doc.CreateElement(aspectName);
                        // An attribute on a Type yields a pointcut that targets every Module, and
                        // code located by the type's fullName.
                        if (attrNode.ParentNode.LocalName == "Type")
                        {
                            newNode.InnerXml = string.Format(@"<Pointcut targetXPath=""//Module"" /><Code aspectAssemblyUniqueName=""{1}"" aspectXPath=""//{2}[@fullName='{3}']"" />",
                                Encoding.UTF8.GetString(Convert.FromBase64String(attrNode.Attributes["data"].InnerXml)),
                                uniqueName,
                                attrNode.ParentNode.LocalName,
                                attrNode.ParentNode.Attributes["fullName"].InnerXml);
                        }
                        else
                        {
                            // For member-level attributes the decoded data supplies the pointcut:
                            // everything from the first "//" onward becomes the target XPath, with
                            // NUL characters trimmed from both ends.
                            string dataTmp = Encoding.UTF8.GetString(Convert.FromBase64String(attrNode.Attributes["data"].InnerXml));
                            string pointcut = dataTmp.Substring(dataTmp.IndexOf("//")).Trim(new char[] { '\0' });

                            // The member is found inside its parent type by the first attribute it
                            // has among signature, fullName and name, tried in that order.
                            if (attrNode.ParentNode.Attributes["signature"] != null)
                            {
                                newNode.InnerXml = string.Format(@"<Pointcut targetXPath=""{0}"" /><Code aspectAssemblyUniqueName=""{1}"" aspectXPath=""//{2}[@fullName='{3}']/{4}[@signature='{5}']"" />",
                                    pointcut,
                                    uniqueName,
                                    attrNode.ParentNode.ParentNode.LocalName,
                                    attrNode.ParentNode.ParentNode.Attributes["fullName"].InnerXml,
                                    attrNode.ParentNode.LocalName,
                                    attrNode.ParentNode.Attributes["signature"].InnerXml);
                            }
                            else if (attrNode.ParentNode.Attributes["fullName"] != null)
                            {
                                newNode.InnerXml = string.Format(@"<Pointcut targetXPath=""{0}"" /><Code aspectAssemblyUniqueName=""{1}"" aspectXPath=""//{2}[@fullName='{3}']/{4}[@fullName='{5}']"" />",
                                    pointcut,
                                    uniqueName,
                                    attrNode.ParentNode.ParentNode.LocalName,
                                    attrNode.ParentNode.ParentNode.Attributes["fullName"].InnerXml,
                                    attrNode.ParentNode.LocalName,
                                    attrNode.ParentNode.Attributes["fullName"].InnerXml);
                            }
                            else
                            {
                                newNode.InnerXml = string.Format(@"<Pointcut targetXPath=""{0}"" /><Code aspectAssemblyUniqueName=""{1}"" aspectXPath=""//{2}[@fullName='{3}']/{4}[@name='{5}']"" />",
                                    pointcut,
                                    uniqueName,
                                    attrNode.ParentNode.ParentNode.LocalName,
                                    attrNode.ParentNode.ParentNode.Attributes["fullName"].InnerXml,
                                    attrNode.ParentNode.LocalName,
                                    attrNode.ParentNode.Attributes["name"].InnerXml);
                            }
                        }

                        // Generated elements follow any advice already merged from files under the
                        // same parent.
                        AdviceNode.AppendChild(newNode);
                    }
                }

                return doc;
            }
            catch (Exception e)
            {
                // Any failure in the steps above lands here and is reported only on the console.
                Console.Write(e.ToString() + "\n\n");
                return null;
            }
        }

    }
}
