/*
 * Converts a custom attribute between its Rail form and an Attribute element, keeping the blob as
 * base64 text. The type attribute is derived from the constructor's signature when writing;
 * reading ignores it and resolves the constructor alone.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Rail;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The Attribute element: a custom attribute's type, constructor and blob (base64).
	/// </summary>
	internal sealed class AttributeAdapter : XmlAdapter {
		#region Singleton
		static readonly public AttributeAdapter Instance = new AttributeAdapter ();
		private AttributeAdapter () : base ("Attribute") {
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RCustomAttrib custom, XmlWriter writer) {
			string constructor = Utils.GetSignature (custom.Constructor);
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("type", "", Utils.GetMemberTypeInSigOrDef (constructor));
			writer.WriteAttributeString ("constructor", "", constructor);
			writer.WriteAttributeString ("data", "", Convert.ToBase64String (custom.Data));
			writer.WriteEndElement ();
		}

		public void FromXml (RCustomAttributeProvider owner, XPathNavigator nav) {
			// The constructor is looked up with hasThis true. The owner may be the assembly, a
			// type, a field, a property or a return type, as the other adapters pass it.
			owner.DefineCustomAttribute (MethodAdapter.Instance.GetMethod (nav.GetAttribute ("constructor", ""), true),
				Convert.FromBase64String (nav.GetAttribute ("data", "")));
		}
		#endregion
	}
}
