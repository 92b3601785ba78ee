/*
 * A static logger with independent channels, each switched by its own flag. Debug text goes
 * straight to the console. Warnings collect in memory until SaveWarnings writes them to a text
 * file. Weaving records build an XML document that SaveWeaving writes out. SaveIlml writes a
 * supplied ILML document. Weaving must be switched on before the weave Log calls, and the Save
 * methods are meant to be called once work is done.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text;

namespace Ilml
{
	/// <summary>
	/// The logger...
	/// </summary>
	public class Logger
	{
		#region Vars
		public static bool Debug = false;
		public static string LogIlmlPath = "ilml.xml";

		public static bool LogIlml = false;
		public static string LogWeavingPath = "weaving.xml";
		static XmlDocument m_weaveDoc;
		static XmlElement m_weaveDocRoot;
		static bool m_logWeaving = false;
		
		public static string LogWarningsPath = "warnings.txt";

		public static bool LogWarnings
		{
			get
			{
				return m_logWarnings;
			}
			set
			{
				// The buffer is created once and kept when warnings are switched off, so switching
				// them back on keeps the earlier text.
				if(value && m_warningsBuffer == null)
				{
					m_warningsBuffer = new StringBuilder();
				}
				m_logWarnings = value;
			}
		}
		
		static bool m_logWarnings = false;
		static StringBuilder m_warningsBuffer;
		static TextWriter m_out;
		#endregion

		#region Props
		public static bool LogWeaving
		{
			get
			{
				return m_logWeaving;
			}
			set
			{
				if(value)
				{
					// Each switch to true starts a new document and empties the cache, so any
					// weave records not yet saved are dropped.
					m_weaveDoc = new XmlDocument();
					m_weaveDocRoot = m_weaveDoc.CreateElement("WeaveLog");
					m_weaveDoc.AppendChild(m_weaveDocRoot);
					m_weaveElementsCache.Clear();
				}
					
				m_logWeaving = value;
			}
		}
		#endregion
        static Logger()
		{
			m_out = Console.Out;
		}

		public static void Log(string str)
		{
			// Log if debug is on
			if(Debug)
				m_out.WriteLine(str);
		}
		public static void LogWarning(string str)
		{
			if (LogWarnings)
				m_warningsBuffer.Append(str);
		}
		public static void Log(string format, params object[] args)
		{
			if(Debug)
				m_out.WriteLine(format, args);
		}
		public static void Log(Exception e)
		{
			// This goes through Log(string), so exceptions are printed only when Debug is on.
			Log(e.Message);
			Log(e.StackTrace);
		}

		/// <summary>
		/// Maps each rule's XmlElement, compared by reference, to its single Weave element in the
		/// log.
		/// </summary>
		static IDictionary m_weaveElementsCache = new Hashtable();

		public static void Log(XmlElement ruleOrigin, string[] targets, string[] aspects)
		{
			if(LogWeaving)
			{
				// Look up rule
				XmlElement weaveElement =
					m_weaveElementsCache[ruleOrigin] as XmlElement;
				// If it doesnt exist, create it
				if(weaveElement == null)
				{
					// Rule attributes are copied after the name, so a rule attribute called "name"
					// replaces it; for example, <Rule name="x"/> gives name="x".
					m_weaveElementsCache[ruleOrigin] = weaveElement = m_weaveDoc.CreateElement("Weave");
					weaveElement.SetAttribute("name", ruleOrigin.Name);
					m_weaveDocRoot.AppendChild(weaveElement);
					foreach(XmlAttribute attrib in ruleOrigin.Attributes)
					{
						weaveElement.SetAttribute(attrib.Name, attrib.Value);
					}
				}
				// Create weaving log element
				XmlElement weaveStep = m_weaveDoc.CreateElement("WeaveStep");
				weaveElement.AppendChild(weaveStep);
					
				// Output aspects
				foreach(string aspect in aspects)
				{
					// Empty aspects are skipped but targets are not, so a single call with an
					// empty aspect logs only a TargetInfo.
					if(aspect != string.Empty)
					{
						XmlElement aspectElem = m_weaveDoc.CreateElement("AspectInfo");
						aspectElem.InnerText = aspect;
						weaveStep.AppendChild(aspectElem);
					}
				}

				// Output target(s)
				foreach(string target in targets)
				{
					XmlElement targetElem = m_weaveDoc.CreateElement("TargetInfo");
					targetElem.InnerText = target;
					weaveStep.AppendChild(targetElem);
				}
			}

		}
		public static void Log(XmlElement ruleOrigin, string target, string aspect)
		{
			if(LogWeaving)
				Log(ruleOrigin ,new string[]{target}, new string[]{aspect});
		}

		public static void SaveIlml(XmlDocument ilml)
		{
			if(LogIlml)
				ilml.Save(LogIlmlPath);
		}

		public static void SaveWeaving()
		{
			if(LogWeaving)
				m_weaveDoc.Save(LogWeavingPath);
		}

		public static void SaveWarnings()
		{
			if (LogWarnings)
			{
				StreamWriter w = new StreamWriter(LogWarningsPath);
				// WriteLine(object) writes the buffer's text followed by one line break.
				w.WriteLine(m_warningsBuffer);
				w.Close();
			}
		}

	}
}
