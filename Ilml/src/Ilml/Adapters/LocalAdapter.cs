/*
 * Writes a method body's local as a Local element with its index, type and pinned flag, and
 * declares it on a body again when assembling.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Rail.MSIL;

namespace Ilml.Adapters {
	/// <summary>
	/// The Local element: a local variable of a method body, in the order of their indexes.
	/// </summary>
	internal sealed class LocalAdapter : XmlAdapter {
		#region Singleton
		static readonly public LocalAdapter Instance = new LocalAdapter ();
		private LocalAdapter () : base ("Local") {
		}
		#endregion

		#region Persistence Methods
		public void ToXml (LocalVar v, int index, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("index", "", index.ToString ());
			writer.WriteAttributeString ("type", "", Utils.GetFullyQualifiedName (v.LocalType));
			writer.WriteAttributeString ("isPinned", "", v.IsPinned.ToString ());
			writer.WriteEndElement ();
		}

		public void FromXml (MethodBody body, XPathNavigator nav) {
			// The index attribute is not read: locals are declared in the order of their elements,
			// so that order must match the indexes.
			body.DeclareLocal (TypeAdapter.Instance.GetType (nav.GetAttribute ("type", "")), Utils.IsAttributeTrue (nav, "isPinned"));
		}
		#endregion
	}
}
