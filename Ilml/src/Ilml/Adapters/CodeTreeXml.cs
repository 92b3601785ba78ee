/*
 * Builds a CodeTree from a method element's Instruction and Exception children in document order,
 * so instructions and handler entries keep their relative positions.
 */
using System;
using System.Xml.XPath;
using Rail.Reflect;
using Rail.Utils;

namespace Ilml.Adapters {
	/// <summary>
	/// The code tree of a Method or Constructor element: its Instruction and Exception elements, in order.
	/// </summary>
	internal class CodeTreeXml : CodeTree {
		public CodeTreeXml (XPathNavigator nav) {
			// The union select returns both element kinds in document order, and one loop tells
			// them apart by local name.
			XPathNodeIterator i = nav.Select (InstructionAdapter.Instance.TagName + "|" + ExceptionAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				XPathNavigator n = i.Current;
				if (n.LocalName == InstructionAdapter.Instance.TagName) {
					// isHasThis is written only for opcodes with a method operand.
					Add (new CodeNodeInstruction (n.GetAttribute ("label", ""), OpCodesList.GetOpCode (n.GetAttribute ("opCode", "")),
						n.GetAttribute ("operand", ""), Utils.IsAttributeTrue (n, "isHasThis")));
				} else {
					Add (new CodeNodeException (n.GetAttribute ("kind", ""), n.GetAttribute ("catchType", ""),
						n.GetAttribute ("tryStart", ""), n.GetAttribute ("tryEnd", ""), n.GetAttribute ("handlerStart", ""),
						n.GetAttribute ("handlerEnd", ""), n.GetAttribute ("filterStart", "")));
				}
			}
		}
	}
}
