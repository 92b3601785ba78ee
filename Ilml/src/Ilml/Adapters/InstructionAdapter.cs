/*
 * Writes a code tree's instruction as an Instruction element. When assembling, it turns the
 * operand text into the object that body.Emit expects, chosen by the opcode's operand type. Types
 * and members are resolved through the Type, Method and Field adapters, which search
 * AssemblyAdapter's navigator.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Reflection.Emit;
using Rail.MSIL;
using Rail.Utils;

namespace Ilml.Adapters {
	/// <summary>
	/// The Instruction element: label, opCode and operand. A member operand is the member's signature;
	/// a method's also says whether it has this.
	/// </summary>
	internal sealed class InstructionAdapter : XmlAdapter {
		#region Singleton
		static readonly public InstructionAdapter Instance = new InstructionAdapter ();
		private InstructionAdapter () : base ("Instruction") {
		}
		#endregion

		#region Persistence Methods
		public void ToXml (CodeNodeInstruction n, XmlWriter writer) {
			writer.WriteStartElement (TagName, "");
			writer.WriteAttributeString ("label", "", n.Label);
			writer.WriteAttributeString ("opCode", "", n.OpCode.Name);
			if (n.Operand != null) writer.WriteAttributeString ("operand", "", n.Operand);
			// Only InlineMethod opcodes carry isHasThis.
			if (n.OpCode.OperandType == OperandType.InlineMethod) writer.WriteAttributeString ("isHasThis", "", n.HasThis.ToString ());
			writer.WriteEndElement ();
		}

		public void FromXml (MethodBody body, CodeNodeInstruction n) {
			string text = n.Operand;
			object operand = null;
			switch (n.OpCode.OperandType) {
			case OperandType.InlineNone:
				break;
			case OperandType.InlineBrTarget:
			case OperandType.ShortInlineBrTarget:
			case OperandType.InlineString:
				// Labels and strings pass through as text.
				operand = text;
				break;
			case OperandType.InlineSwitch:
				// "L1,L2,L3" becomes three labels.
				operand = text.Split (',');
				break;
			case OperandType.InlineMethod:
				operand = MethodAdapter.Instance.GetMethod (text, n.HasThis);
				break;
			case OperandType.InlineField:
				operand = FieldAdapter.Instance.GetField (text);
				break;
			case OperandType.InlineType:
				operand = TypeAdapter.Instance.GetType (text);
				break;
			case OperandType.InlineTok:
				// The text decides the token's kind: no "::" means a type, "::" without "(" a
				// field, anything else a method. For example, "Ns.T::f" is a field.
				if (text.IndexOf ("::") < 0) operand = TypeAdapter.Instance.GetType (text);
				else if (text.IndexOf ('(') < 0) operand = FieldAdapter.Instance.GetField (text);
				else operand = MethodAdapter.Instance.GetMethod (text, n.HasThis);
				break;
			case OperandType.InlineI8:
				// Invariant culture makes the parse independent of the machine's locale.
				operand = Int64.Parse (text, CultureInfo.InvariantCulture);
				break;
			case OperandType.InlineR:
				operand = Double.Parse (text, CultureInfo.InvariantCulture);
				break;
			case OperandType.ShortInlineR:
				operand = Single.Parse (text, CultureInfo.InvariantCulture);
				break;
			case OperandType.InlineI:
			case OperandType.ShortInlineI:
			case OperandType.InlineVar:
			case OperandType.ShortInlineVar:
				operand = Int32.Parse (text, CultureInfo.InvariantCulture);
				break;
			default:
				// Any other operand type throws, which aborts assembling.
				throw new AssembleException ("The operand of " + n.OpCode.Name + " is not supported", null);
			}
			body.Emit (n.Label, n.OpCode, operand);
		}
		#endregion
	}
}
