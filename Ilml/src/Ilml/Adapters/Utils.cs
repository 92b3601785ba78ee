/*
 * Moves member data between Rail objects and ILML XML. Signatures are taken from Rail full names
 * and cut back into return type, declaring type, member name and parameter types by plain string
 * searches. Integer attribute sets are written as one True/False attribute per Flag and rebuilt
 * from those attributes, so both directions need the same Flag array.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Rail.Reflect;

namespace Ilml.Adapters {
	/// <summary>
	/// Names, signatures and flags as ILML writes them. A signature reads
	/// "ReturnType DeclaringType::Name(ParameterType,ParameterType)"; a field's has no parameters.
	/// </summary>
	internal sealed class Utils {
		private Utils () {
		}

		public static string GetSignature (RMethod m) {
			return m.FullName;
		}

		public static string GetSignature (XPathNavigator nav) {
			return nav.GetAttribute ("signature", "");
		}

		public static string GetFullyQualifiedName (RType t) {
			return t.FullName;
		}

		/// <summary>
		/// A missing attribute reads as "" and so counts as false. The comparison is with "True",
		/// which is what bool.ToString writes in WriteFlags.
		/// </summary>
		public static bool IsAttributeTrue (XPathNavigator nav, string name) {
			return nav.GetAttribute (name, "") == Boolean.TrueString;
		}

		public static string GetParentFullName (XPathNavigator nav) {
			XPathNavigator parent = nav.Clone ();
			parent.MoveToParent ();
			return parent.GetAttribute ("fullName", "");
		}

		public static string GetMemberTypeInSigOrDef (string signature) {
			// "System.Void N.T::M(System.Int32)" gives "System.Void N.T", and then "N.T" after the
			// last space; with no space, LastIndexOf gives -1 and the whole prefix is kept.
			string type = signature.Substring (0, signature.IndexOf ("::"));
			return type.Substring (type.LastIndexOf (' ') + 1);
		}

		public static string GetReturnTypeInSig (string signature) {
			return signature.Substring (0, signature.IndexOf (' '));
		}

		public static string GetMemberNameInSig (string signature) {
			int start = signature.IndexOf ("::") + 2;
			int end = signature.IndexOf ('(', start);
			// A field signature has no parenthesis, so its name runs to the end.
			return end < 0 ? signature.Substring (start) : signature.Substring (start, end - start);
		}

		public static string[] GetParameterTypesInSig (string signature) {
			int start = signature.IndexOf ('(') + 1;
			string parameters = signature.Substring (start, signature.LastIndexOf (')') - start);
			// An empty list gives no entries, where Split would give one empty string.
			return parameters == "" ? new string [0] : parameters.Split (',');
		}

		public static void WriteFlags (XmlWriter writer, int value, Flag[] flags) {
			foreach (Flag f in flags) {
				writer.WriteAttributeString (f.Name, "", ((value & f.Mask) == f.Value).ToString ());
			}
		}

		public static int ReadFlags (XPathNavigator nav, Flag[] flags) {
			int value = 0;
			foreach (Flag f in flags) {
				if (IsAttributeTrue (nav, f.Name)) value |= f.Value;
			}
			return value;
		}
	}

	/// <summary>
	/// An isX attribute: true when the bits of Mask hold Value.
	/// </summary>
	internal sealed class Flag {
		public readonly string Name;
		public readonly int Mask;
		public readonly int Value;

		public Flag (string name, IConvertible mask, IConvertible value) {
			Name = name;
			Mask = Convert.ToInt32 (mask);
			Value = Convert.ToInt32 (value);
		}

		/// <summary>
		/// Mask equals Value here, so the flag is true only when every bit of value is set.
		/// </summary>
		public Flag (string name, IConvertible value) : this (name, value, value) {
		}
	}
}
