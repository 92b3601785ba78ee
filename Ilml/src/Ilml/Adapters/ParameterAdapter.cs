/*
 * Writes a method's parameters as Parameter elements and reads them back into an array in document
 * order, their types resolved through TypeAdapter.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Reflection;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The Parameter element, one for each parameter of a method, in order.
	/// </summary>
	internal sealed class ParameterAdapter : XmlAdapter {
		#region Singleton
		static readonly public ParameterAdapter Instance = new ParameterAdapter ();
		private ParameterAdapter () : base ("Parameter") {
		}
		#endregion

		#region Data Members
		private static readonly Flag[] Flags = {
			new Flag ("isIn", ParameterAttributes.In), new Flag ("isOut", ParameterAttributes.Out),
			new Flag ("isLcid", ParameterAttributes.Lcid), new Flag ("isRetval", ParameterAttributes.Retval),
			new Flag ("isOptional", ParameterAttributes.Optional)
		};
		#endregion

		#region Persistence Methods
		public void ToXml (RParameter p, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("name", "", p.Name);
			writer.WriteAttributeString ("type", "", Utils.GetFullyQualifiedName (p.ParameterType));
			Utils.WriteFlags (writer, (int)p.Attributes, Flags);
			writer.WriteEndElement ();
		}

		public RParameter[] FromXml (XPathNodeIterator i) {
			// Reading Count does not move the iterator. CurrentPosition is 1 after the first
			// MoveNext, so the first element lands at index 0.
			RParameter[] parameters = new RParameter [i.Count];
			while (i.MoveNext ()) {
				parameters [i.CurrentPosition - 1] = new RParameter (i.Current.GetAttribute ("name", ""),
					TypeAdapter.Instance.GetType (i.Current.GetAttribute ("type", "")),
					(ParameterAttributes)Utils.ReadFlags (i.Current, Flags));
			}
			return parameters;
		}
		#endregion
	}
}
