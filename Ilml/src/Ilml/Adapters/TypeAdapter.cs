/*
 * Maps type definitions to Type elements and outside types to TypeReference elements, and when
 * assembling it resolves any type name to a Rail type. FromXml defines a type, caching it first,
 * then its attributes, fields, methods and constructors, and finally its properties. GetType
 * checks the cache and builds array, by-ref and pointer types from their element types. Otherwise
 * it defines the type from its Type element, makes a reference from a TypeReference, or falls back
 * to a primitive from the assembly of System.Object's reference. AssemblyAdapter.FromXml clears
 * the cache before each assembly.
 */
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
		/// <summary>
		/// The element name for outside types, written by ReferenceToXml.
		/// </summary>
		public const string ReferenceTagName = "TypeReference";
		/// <summary>
		/// Full name to type: definitions, references and constructed types alike.
		/// </summary>
		private IDictionary m_types;
		/// <summary>
		/// Entries with a mask name the alternatives within it; the others are single bits.
		/// </summary>
		private static readonly Flag[] Flags = {
			new Flag ("isNotPublic", TypeAttributes.VisibilityMask, TypeAttributes.NotPublic),
			new Flag ("isPublic", TypeAttributes.VisibilityMask, TypeAttributes.Public),
			new Flag ("isNestedPublic", TypeAttributes.VisibilityMask, TypeAttributes.NestedPublic),
			new Flag ("isNestedPrivate", TypeAttributes.VisibilityMask, TypeAttributes.NestedPrivate),
			new Flag ("isNestedFamily", TypeAttributes.VisibilityMask, TypeAttributes.NestedFamily),
			new Flag ("isNestedAssembly", TypeAttributes.VisibilityMask, TypeAttributes.NestedAssembly),
			new Flag ("isNestedFamANDAssem", TypeAttributes.VisibilityMask, TypeAttributes.NestedFamANDAssem),
			new Flag ("isNestedFamORAssem", TypeAttributes.VisibilityMask, TypeAttributes.NestedFamORAssem),
			new Flag ("isAutoLayout", TypeAttributes.LayoutMask, TypeAttributes.AutoLayout),
			new Flag ("isSequentialLayout", TypeAttributes.LayoutMask, TypeAttributes.SequentialLayout),
			new Flag ("isExplicitLayout", TypeAttributes.LayoutMask, TypeAttributes.ExplicitLayout),
			new Flag ("isInterface", TypeAttributes.Interface), new Flag ("isAbstract", TypeAttributes.Abstract),
			new Flag ("isSealed", TypeAttributes.Sealed), new Flag ("isSpecialName", TypeAttributes.SpecialName),
			new Flag ("isRTSpecialName", TypeAttributes.RTSpecialName), new Flag ("isImport", TypeAttributes.Import),
			new Flag ("isSerializable", TypeAttributes.Serializable),
			new Flag ("isAnsiClass", TypeAttributes.StringFormatMask, TypeAttributes.AnsiClass),
			new Flag ("isUnicodeClass", TypeAttributes.StringFormatMask, TypeAttributes.UnicodeClass),
			new Flag ("isAutoClass", TypeAttributes.StringFormatMask, TypeAttributes.AutoClass),
			new Flag ("isHasSecurity", TypeAttributes.HasSecurity), new Flag ("isBeforeFieldInit", TypeAttributes.BeforeFieldInit)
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
			// Written only when there is a base type; FromXml then leaves BaseType unset.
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
			// isValueType is passed to DefineTypeReference when assembling.
			writer.WriteAttributeString ("isValueType", "", t.IsValueType.ToString ());
			writer.WriteEndElement ();
		}

		public void FromXml (RModuleDef m, XPathNavigator nav) {
			string fullName = nav.GetAttribute ("fullName", "");
			// A type already defined, for example on demand through GetType, is skipped.
			if (m_types.Contains (fullName)) return;
			RTypeDef t = m.DefineType (fullName, (TypeAttributes)Utils.ReadFlags (nav, Flags));
			// Mark Cache
			m_types [fullName] = t;
			string baseType = nav.GetAttribute ("baseType", "");
			// The base type is resolved on demand and may define another type first.
			if (baseType != "") t.BaseType = GetType (baseType);
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (t, i.Current);
			}
			i = nav.Select (FieldAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				FieldAdapter.Instance.FromXml (t, i.Current);
			}
			// Methods and constructors are handled in one pass, in document order.
			i = nav.Select (MethodAdapter.Instance.TagName + "|" + MethodAdapter.ConstructorTagName);
			while (i.MoveNext ()) {
				MethodAdapter.Instance.FromXml (t, i.Current);
			}
			// Properties come last so their accessors already exist.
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
			// A cache hit returns at once; every name resolved below is cached at the end.
			RType t = (RType)m_types [fullName];
			if (t != null) return t;
			if (fullName.EndsWith ("[]")) {
				// Suffixes are peeled one at a time: "Ns.T[]&" is the by-ref of "Ns.T[]", which is
				// the array of "Ns.T".
				t = GetType (fullName.Substring (0, fullName.Length - 2)).MakeArrayType ();
			} else if (fullName.EndsWith ("&")) {
				t = GetType (fullName.Substring (0, fullName.Length - 1)).MakeByRefType ();
			} else if (fullName.EndsWith ("*")) {
				t = GetType (fullName.Substring (0, fullName.Length - 1)).MakePointerType ();
			} else {
				XPathNavigator nav = AssemblyAdapter.Instance.Navigator;
				// The name is embedded as an XPath literal by QuoteXPathLiteral.
				XPathNodeIterator i = nav.Select (String.Format ("//{0}[@fullName={1}]", TagName, MethodAdapter.QuoteXPathLiteral (fullName)));
				if (i.MoveNext ()) {
					// The module comes from the element's parent; FromXml caches the type, so the
					// lookup that follows finds it.
					FromXml (ModuleAdapter.Instance.GetModule (Utils.GetParentFullName (i.Current)), i.Current);
					return (RType)m_types [fullName];
				}
				i = nav.Select (String.Format ("//{0}[@fullName={1}]", ReferenceTagName, MethodAdapter.QuoteXPathLiteral (fullName)));
				if (i.MoveNext ()) {
					// Nested names use '/': "Ns.Outer/Inner" resolves "Ns.Outer" first as its
					// enclosing type.
					int nested = fullName.LastIndexOf ('/');
					t = AssemblyAdapter.Instance.Assembly.DefineTypeReference (fullName, i.Current.GetAttribute ("assembly", ""),
						Utils.IsAttributeTrue (i.Current, "isValueType"), nested < 0 ? null : GetType (fullName.Substring (0, nested)));
				} else {
					// Signatures write the primitive types by their element types, so they are not listed:
					// they come from the core library, the assembly of System.Object
					i = nav.Select (String.Format ("//{0}[@fullName='System.Object']", ReferenceTagName));
					// Without a System.Object reference, or when GetPrimitiveType returns null, t
					// stays null and the next line throws.
					if (i.MoveNext ()) t = AssemblyAdapter.Instance.Assembly.GetPrimitiveType (fullName, i.Current.GetAttribute ("assembly", ""));
					// The exception aborts assembling.
					if (t == null) throw new AssembleException ("The type " + fullName + " is neither defined nor listed", null);
				}
			}
			m_types [fullName] = t;
			return t;
		}
		#endregion
	}
}
