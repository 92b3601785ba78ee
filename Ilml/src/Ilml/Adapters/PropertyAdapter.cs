/*
 * Writes a property as a Property element, naming its getter and setter by signature, and defines
 * it on a type when assembling, attaching the accessors and custom attributes.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Reflection;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The Property element: its accessors are named by their signatures.
	/// </summary>
	internal sealed class PropertyAdapter : XmlAdapter {
		#region Singleton
		static readonly public PropertyAdapter Instance = new PropertyAdapter ();
		private PropertyAdapter () : base ("Property") {
		}
		#endregion

		#region Data Members
		private static readonly Flag[] Flags = {
			new Flag ("isSpecialName", PropertyAttributes.SpecialName), new Flag ("isRTSpecialName", PropertyAttributes.RTSpecialName)
		};
		#endregion

		#region Persistence Methods
		public void ToXml (RPropertyDef p, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("name", "", p.Name);
			writer.WriteAttributeString ("type", "", Utils.GetFullyQualifiedName (p.PropertyType));
			// An accessor is written only when it exists.
			if (p.GetGetMethod () != null) writer.WriteAttributeString ("getter", "", Utils.GetSignature (p.GetGetMethod ()));
			if (p.GetSetMethod () != null) writer.WriteAttributeString ("setter", "", Utils.GetSignature (p.GetSetMethod ()));
			Utils.WriteFlags (writer, (int)p.Attributes, Flags);
			foreach (RCustomAttrib custom in p.GetCustomAttributes (false)) {
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			writer.WriteEndElement ();
		}

		public void FromXml (RTypeDef t, XPathNavigator nav) {
			// TypeAdapter.FromXml defines methods before properties, so accessors of this type are
			// already defined when they are looked up.
			RPropertyDef p = t.DefineProperty (nav.GetAttribute ("name", ""),
				TypeAdapter.Instance.GetType (nav.GetAttribute ("type", "")),
				(PropertyAttributes)Utils.ReadFlags (nav, Flags));
			string getter = nav.GetAttribute ("getter", "");
			// An empty getter or setter attribute means no accessor is set.
			if (getter != "") p.SetGetMethod (MethodAdapter.Instance.GetMethod (getter));
			string setter = nav.GetAttribute ("setter", "");
			if (setter != "") p.SetSetMethod (MethodAdapter.Instance.GetMethod (setter));
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (p, i.Current);
			}
		}
		#endregion
	}
}
