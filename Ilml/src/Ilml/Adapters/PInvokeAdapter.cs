/*
 * Writes a method's P/Invoke data as a PInvoke element, spreading its attribute bits into named
 * flags, and defines it on a method again when assembling, gathering the flags back into one
 * number.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// The PInvoke element: where a DllImport method lives and how it is called.
	/// </summary>
	internal sealed class PInvokeAdapter : XmlAdapter {
		#region Singleton
		static readonly public PInvokeAdapter Instance = new PInvokeAdapter ();
		private PInvokeAdapter () : base ("PInvoke") {
		}
		#endregion

		#region Data Members
		/// <summary>
		/// Entries with one number stand alone. Entries with two numbers share their first number
		/// (0x6, 0x700, 0x30, 0x3000) with others of their group, each with its own second number.
		/// </summary>
		private static readonly Flag[] Flags = {
			new Flag ("isNoMangle", 0x1), new Flag ("isCharSetNotSpec", 0x6, 0x0),
			new Flag ("isCharSetAnsi", 0x6, 0x2), new Flag ("isCharSetUnicode", 0x6, 0x4),
			new Flag ("isCharSetAuto", 0x6, 0x6), new Flag ("isSupportsLastError", 0x40),
			new Flag ("isCallConvWinapi", 0x700, 0x100), new Flag ("isCallConvCdecl", 0x700, 0x200),
			new Flag ("isCallConvStdCall", 0x700, 0x300), new Flag ("isCallConvThisCall", 0x700, 0x400),
			new Flag ("isCallConvFastCall", 0x700, 0x500), new Flag ("isBestFitEnabled", 0x30, 0x10),
			new Flag ("isBestFitDisabled", 0x30, 0x20), new Flag ("isThrowOnUnmappableCharEnabled", 0x3000, 0x1000),
			new Flag ("isThrowOnUnmappableCharDisabled", 0x3000, 0x2000)
		};
		#endregion

		#region Persistence Methods
		public void ToXml (RPInvokeInfo p, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("module", "", p.Module);
			writer.WriteAttributeString ("entryPoint", "", p.EntryPoint);
			Utils.WriteFlags (writer, p.Attributes, Flags);
			writer.WriteEndElement ();
		}

		public void FromXml (RMethodDef m, XPathNavigator nav) {
			// DefinePInvokeInfo takes the entry point before the module, the reverse of the write
			// order.
			m.DefinePInvokeInfo (nav.GetAttribute ("entryPoint", ""), nav.GetAttribute ("module", ""), Utils.ReadFlags (nav, Flags));
		}
		#endregion
	}
}
