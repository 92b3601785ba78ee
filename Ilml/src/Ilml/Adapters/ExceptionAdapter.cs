/*
 * Writes a code tree's handler entry as an Exception element and defines it on a method body when
 * assembling; the labels pass through as text both ways.
 */
using System;
using System.Xml;
using Rail.MSIL;
using Rail.Utils;

namespace Ilml.Adapters {
	/// <summary>
	/// The Exception element: an exception handler by its kind, catch type and labels.
	/// An empty label is the end of the method.
	/// </summary>
	internal sealed class ExceptionAdapter : XmlAdapter {
		#region Singleton
		static readonly public ExceptionAdapter Instance = new ExceptionAdapter ();
		private ExceptionAdapter () : base ("Exception") {
		}
		#endregion

		#region Persistence Methods
		public void ToXml (CodeNodeException n, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("kind", "", n.Kind);
			// catchType and filterStart are written only when present.
			if (n.CatchType != null) writer.WriteAttributeString ("catchType", "", n.CatchType);
			writer.WriteAttributeString ("tryStart", "", n.TryStart);
			writer.WriteAttributeString ("tryEnd", "", n.TryEnd);
			writer.WriteAttributeString ("handlerStart", "", n.HandlerStart);
			writer.WriteAttributeString ("handlerEnd", "", n.HandlerEnd);
			if (n.FilterStart != "") writer.WriteAttributeString ("filterStart", "", n.FilterStart);
			writer.WriteEndElement ();
		}

		public void FromXml (MethodBody body, CodeNodeException n) {
			// An empty catchType, as read from an element that has none, becomes a null type; any
			// other name is resolved through TypeAdapter.
			body.DefineException (n.Kind, n.CatchType == "" ? null : TypeAdapter.Instance.GetType (n.CatchType),
				n.TryStart, n.TryEnd, n.HandlerStart, n.HandlerEnd, n.FilterStart);
		}
		#endregion
	}
}
