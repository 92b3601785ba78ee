using System;
using System.Xml;
using System.Xml.XPath;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The root element: the assembly, its modules, and the types they take from other assemblies.
	/// </summary>
	internal sealed class AssemblyAdapter : XmlAdapter {
		#region Singleton
		static readonly public AssemblyAdapter Instance = new AssemblyAdapter ();
		private AssemblyAdapter () : base ("Assembly") {
		}
		#endregion

		#region Data Members
		private XPathNavigator m_navigator;
		private RAssemblyDef m_assembly;
		#endregion

		#region Properties
		/// <summary>
		/// The ILML being assembled, where types and members are looked up when first needed.
		/// </summary>
		public XPathNavigator Navigator {
			get { return m_navigator; }
		}

		public RAssemblyDef Assembly {
			get { return m_assembly; }
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RAssemblyDef asm, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("name", "", asm.Name);
			writer.WriteAttributeString ("version", "", asm.Version.ToString ());
			foreach (RCustomAttrib custom in asm.GetCustomAttributes (false)) {
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			RModule[] modules = asm.GetModules ();
			foreach (RModule m in modules) {
				ModuleAdapter.Instance.ToXml (m, writer);
			}
			// After the modules: reading their signatures tells which outside types are value types
			foreach (RModule m in modules) {
				foreach (RType t in m.GetTypeReferences ()) {
					TypeAdapter.Instance.ReferenceToXml (t, writer);
				}
			}
			writer.WriteEndElement ();
		}

		public RAssemblyDef FromXml (XPathNavigator nav) {
			m_navigator = nav.Clone ();
			ModuleAdapter.Instance.Modules.Clear ();
			TypeAdapter.Instance.Types.Clear ();
			MethodAdapter.Instance.Methods.Clear ();
			FieldAdapter.Instance.Fields.Clear ();
			m_assembly = new RAssemblyDef (nav.GetAttribute ("name", ""), new Version (nav.GetAttribute ("version", "")));
			XPathNodeIterator i = nav.Select (ModuleAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				ModuleAdapter.Instance.FromXml (m_assembly, i.Current);
			}
			i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (m_assembly, i.Current);
			}
			return m_assembly;
		}
		#endregion
	}
}
