/*
 * Writes field definitions as Field elements and defines fields from them, keeping each field in a
 * cache keyed by signature that instruction operands share. GetField serves those operands: it
 * returns a cached field, or else resolves the owning type, which for a type the ILML defines also
 * defines that type's fields. As a last resort it creates a field reference on an outside type.
 * AssemblyAdapter.FromXml clears the cache before each assembly.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Reflection;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The Field element.
	/// </summary>
	internal sealed class FieldAdapter : XmlAdapter {
		#region Singleton
		static readonly public FieldAdapter Instance = new FieldAdapter ();
		private FieldAdapter () : base ("Field") {
			m_fields = new Hashtable ();
		}
		#endregion

		#region Data Members
		/// <summary>
		/// Signature to field; holds both definitions and references.
		/// </summary>
		private IDictionary m_fields;
		/// <summary>
		/// The access entries share FieldAccessMask and name its alternatives; the remaining
		/// entries are single bits.
		/// </summary>
		private static readonly Flag[] Flags = {
			new Flag ("isPrivateScope", FieldAttributes.FieldAccessMask, FieldAttributes.PrivateScope),
			new Flag ("isPrivate", FieldAttributes.FieldAccessMask, FieldAttributes.Private),
			new Flag ("isFamANDAssem", FieldAttributes.FieldAccessMask, FieldAttributes.FamANDAssem),
			new Flag ("isAssembly", FieldAttributes.FieldAccessMask, FieldAttributes.Assembly),
			new Flag ("isFamily", FieldAttributes.FieldAccessMask, FieldAttributes.Family),
			new Flag ("isFamORAssem", FieldAttributes.FieldAccessMask, FieldAttributes.FamORAssem),
			new Flag ("isPublic", FieldAttributes.FieldAccessMask, FieldAttributes.Public),
			new Flag ("isStatic", FieldAttributes.Static), new Flag ("isInitOnly", FieldAttributes.InitOnly),
			new Flag ("isLiteral", FieldAttributes.Literal), new Flag ("isNotSerialized", FieldAttributes.NotSerialized),
			new Flag ("isSpecialName", FieldAttributes.SpecialName), new Flag ("isPinvokeImpl", FieldAttributes.PinvokeImpl),
			new Flag ("isRTSpecialName", FieldAttributes.RTSpecialName)
		};
		#endregion

		#region Properties
		public IDictionary Fields {
			get { return m_fields; }
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RFieldDef f, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("name", "", f.Name);
			writer.WriteAttributeString ("signature", "", f.FullName);
			writer.WriteAttributeString ("type", "", Utils.GetFullyQualifiedName (f.FieldType));
			Utils.WriteFlags (writer, (int)f.Attributes, Flags);
			foreach (RCustomAttrib custom in f.GetCustomAttributes (false)) {
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			writer.WriteEndElement ();
		}

		public void FromXml (RTypeDef t, XPathNavigator nav) {
			// A signature already cached is defined only once.
			if (m_fields.Contains (Utils.GetSignature (nav))) return;
			RFieldDef f = t.DefineField (nav.GetAttribute ("name", ""),
				TypeAdapter.Instance.GetType (nav.GetAttribute ("type", "")),
				(FieldAttributes)Utils.ReadFlags (nav, Flags));
			// Mark Cache
			m_fields [Utils.GetSignature (nav)] = f;
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (f, i.Current);
			}
		}
		#endregion

		#region Data Access Object
		public RField GetField (string signature) {
			RField f = (RField)m_fields [signature];
			if (f == null) {
				// A type that the ILML defines defines its fields first
				RType t = TypeAdapter.Instance.GetType (Utils.GetMemberTypeInSigOrDef (signature));
				f = (RField)m_fields [signature];
				if (f == null) {
					f = t.GetFieldReference (Utils.GetMemberNameInSig (signature),
						TypeAdapter.Instance.GetType (Utils.GetReturnTypeInSig (signature)));
					m_fields [signature] = f;
				}
			}
			return f;
		}
		#endregion
	}
}
