/*
 * Writes a module as an XML element holding its name, full name, custom attributes and contained
 * types, and rebuilds a module on an assembly definition from such an element, recording each
 * rebuilt module by full name for GetModule.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using Rail;
using Rail.Utils;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// Summary description for ModuleAdapter.
	/// </summary>
	internal sealed class ModuleAdapter : XmlAdapter {
		#region Singleton
		static readonly public ModuleAdapter Instance = new ModuleAdapter ();
		private ModuleAdapter() : base ("Module") {
			m_modules = new Hashtable ();
		}
		#endregion

		#region Data Members
		private IDictionary m_modules;
		#endregion

		#region Properties
		public IDictionary Modules {
			get { return m_modules; }
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RModule m, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("name", "", m.Name);
			writer.WriteAttributeString ("fullName", "", m.FullyQualifiedName);
			foreach (RCustomAttrib custom in m.GetCustomAttributes (false)) {
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			foreach (RTypeDef t in m.GetTypes ()) {
				TypeAdapter.Instance.ToXml (t, writer);
			}
			writer.WriteEndElement ();
		}

		public void FromXml (RAssemblyDef asm, XPathNavigator nav) {
			RModuleDef m = asm.DefineModuleDef (nav.GetAttribute ("name", ""), nav.GetAttribute ("fullName", ""));
			// Registered before attributes and types are read, so GetModule calls made during that
			// reading already find it; indexer assignment replaces any earlier module with the
			// same full name.
			m_modules [m.FullyQualifiedName] = m;
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (m, i.Current);
			}
			i = nav.Select (TypeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				TypeAdapter.Instance.FromXml (m, i.Current);
			}
		}
		#endregion

		#region Data Access Object
		public RModuleDef GetModule (string fullName) {
			// Returns null for an unregistered full name, since Hashtable indexing yields null for
			// a missing key.
			return (RModuleDef)m_modules [fullName];
		}
		#endregion
	}
}
