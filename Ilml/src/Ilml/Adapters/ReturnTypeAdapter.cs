/*
 * Writes a method's return type and its custom attributes as a ReturnType element; when
 * assembling, it adds those attributes to the defined method's return type.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The ReturnType element: the method's return type and its custom attributes.
	/// </summary>
	internal sealed class ReturnTypeAdapter : XmlAdapter {
		#region Singleton
		static readonly public ReturnTypeAdapter Instance = new ReturnTypeAdapter ();
		private ReturnTypeAdapter () : base ("ReturnType") {
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RReturnType r, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("type", "", Utils.GetFullyQualifiedName (r.ReturnType));
			foreach (RCustomAttrib custom in r.GetCustomAttributes (false)) {
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			writer.WriteEndElement ();
		}

		public void FromXml (RMethodDef m, XPathNavigator nav) {
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				// The type attribute is not read here; only the custom attributes are added.
				AttributeAdapter.Instance.FromXml (m.ReturnType, i.Current);
			}
		}
		#endregion
	}
}
