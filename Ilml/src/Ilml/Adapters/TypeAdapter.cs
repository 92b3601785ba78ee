using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Reflection;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The Type element, and the TypeReference elements that list the types of other assemblies.
	/// </summary>
	internal sealed class TypeAdapter : XmlAdapter {
		#region Singleton
		static readonly public TypeAdapter Instance = new TypeAdapter ();
		private TypeAdapter () : base ("Type") {
			m_types = new Hashtable ();
		}
		#endregion

		#region Data Members
		public const string ReferenceTagName = "TypeReference";
		private IDictionary m_types;
		private static readonly Flag[] Flags = {
			new Flag ("isNotPublic", 0x7, 0x0), new Flag ("isPublic", 0x7, 0x1),
			new Flag ("isNestedPublic", 0x7, 0x2), new Flag ("isNestedPrivate", 0x7, 0x3),
			new Flag ("isNestedFamily", 0x7, 0x4), new Flag ("isNestedAssembly", 0x7, 0x5),
			new Flag ("isNestedFamANDAssem", 0x7, 0x6), new Flag ("isNestedFamORAssem", 0x7, 0x7),
			new Flag ("isAutoLayout", 0x18, 0x0), new Flag ("isSequentialLayout", 0x18, 0x8),
			new Flag ("isExplicitLayout", 0x18, 0x10), new Flag ("isInterface", 0x20),
			new Flag ("isAbstract", 0x80), new Flag ("isSealed", 0x100), new Flag ("isSpecialName", 0x400),
			new Flag ("isRTSpecialName", 0x800), new Flag ("isImport", 0x1000), new Flag ("isSerializable", 0x2000),
			new Flag ("isAnsiClass", 0x30000, 0x0), new Flag ("isUnicodeClass", 0x30000, 0x10000),
			new Flag ("isAutoClass", 0x30000, 0x20000), new Flag ("isHasSecurity", 0x40000),
			new Flag ("isBeforeFieldInit", 0x100000)
		};
		#endregion

		#region Properties
		public IDictionary Types {
			get { return m_types; }
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RTypeDef t, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("name", "", t.Name);
			writer.WriteAttributeString ("fullName", "", Utils.GetFullyQualifiedName (t));
			if (t.BaseType != null) writer.WriteAttributeString ("baseType", "", Utils.GetFullyQualifiedName (t.BaseType));
			Utils.WriteFlags (writer, (int)t.Attributes, Flags);
			foreach (RCustomAttrib custom in t.GetCustomAttributes (false)) {
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			foreach (RFieldDef f in t.GetFields ()) {
				FieldAdapter.Instance.ToXml (f, writer);
			}
			foreach (RMethodDef m in t.GetMethods ()) {
				MethodAdapter.Instance.ToXml (m, writer);
			}
			foreach (RPropertyDef p in t.GetProperties ()) {
				PropertyAdapter.Instance.ToXml (p, writer);
			}
			writer.WriteEndElement ();
		}

		public void ReferenceToXml (RType t, XmlWriter writer) {
			writer.WriteStartElement (ReferenceTagName, "");
			writer.WriteAttributeString ("fullName", "", Utils.GetFullyQualifiedName (t));
			writer.WriteAttributeString ("assembly", "", t.AssemblyName);
			writer.WriteAttributeString ("isValueType", "", t.IsValueType.ToString ());
			writer.WriteEndElement ();
		}

		public void FromXml (RModuleDef m, XPathNavigator nav) {
			string fullName = nav.GetAttribute ("fullName", "");
			if (m_types.Contains (fullName)) return;
			RTypeDef t = m.DefineType (fullName, (TypeAttributes)Utils.ReadFlags (nav, Flags));
			// Mark Cache
			m_types [fullName] = t;
			string baseType = nav.GetAttribute ("baseType", "");
			if (baseType != "") t.BaseType = GetType (baseType);
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (t, i.Current);
			}
			i = nav.Select (FieldAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				FieldAdapter.Instance.FromXml (t, i.Current);
			}
			i = nav.Select (MethodAdapter.Instance.TagName + "|" + MethodAdapter.ConstructorTagName);
			while (i.MoveNext ()) {
				MethodAdapter.Instance.FromXml (t, i.Current);
			}
			i = nav.Select (PropertyAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				PropertyAdapter.Instance.FromXml (t, i.Current);
			}
		}
		#endregion

		#region Data Access Object
		/// <summary>
		/// A type by its full name: one that the ILML defines, or one that it lists as a TypeReference.
		/// </summary>
		public RType GetType (string fullName) {
			RType t = (RType)m_types [fullName];
			if (t != null) return t;
			if (fullName.EndsWith ("[]")) {
				t = GetType (fullName.Substring (0, fullName.Length - 2)).MakeArrayType ();
			} else if (fullName.EndsWith ("&")) {
				t = GetType (fullName.Substring (0, fullName.Length - 1)).MakeByRefType ();
			} else if (fullName.EndsWith ("*")) {
				t = GetType (fullName.Substring (0, fullName.Length - 1)).MakePointerType ();
			} else {
				XPathNavigator nav = AssemblyAdapter.Instance.Navigator;
				XPathNodeIterator i = nav.Select (String.Format ("//{0}[@fullName={1}]", TagName, MethodAdapter.QuoteXPathLiteral (fullName)));
				if (i.MoveNext ()) {
					FromXml (ModuleAdapter.Instance.GetModule (Utils.GetParentFullName (i.Current)), i.Current);
					return (RType)m_types [fullName];
				}
				i = nav.Select (String.Format ("//{0}[@fullName={1}]", ReferenceTagName, MethodAdapter.QuoteXPathLiteral (fullName)));
				if (i.MoveNext ()) {
					int nested = fullName.LastIndexOf ('/');
					t = AssemblyAdapter.Instance.Assembly.DefineTypeReference (fullName, i.Current.GetAttribute ("assembly", ""),
						Utils.IsAttributeTrue (i.Current, "isValueType"), nested < 0 ? null : GetType (fullName.Substring (0, nested)));
				} else {
					// Signatures write the primitive types by their element types, so they are not listed:
					// they come from the core library, the assembly of System.Object
					i = nav.Select (String.Format ("//{0}[@fullName='System.Object']", ReferenceTagName));
					if (i.MoveNext ()) t = AssemblyAdapter.Instance.Assembly.GetPrimitiveType (fullName, i.Current.GetAttribute ("assembly", ""));
					if (t == null) throw new AssembleException ("The type " + fullName + " is neither defined nor listed", null);
				}
			}
			m_types [fullName] = t;
			return t;
		}
		#endregion
	}
}
