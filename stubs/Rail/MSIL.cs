// Stand-in for the Rail library, over Mono.Cecil: only the members that Ilml calls (see README, stubs/).
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Rail.Reflect;
using Rail.Utils;
using OpCode = System.Reflection.Emit.OpCode;
using OperandType = System.Reflection.Emit.OperandType;

namespace Rail.MSIL {
	/// <summary>
	/// A method's body: read, or defined instruction by instruction. Labels may be used before
	/// the instruction that carries them is emitted.
	/// </summary>
	public class MethodBody {
		private static readonly Hashtable s_opCodes = new Hashtable ();
		private readonly MethodDefinition m_method;
		private readonly Hashtable m_labels = new Hashtable ();

		static MethodBody () {
			foreach (FieldInfo f in typeof (OpCodes).GetFields (BindingFlags.Public | BindingFlags.Static)) {
				Mono.Cecil.Cil.OpCode o = (Mono.Cecil.Cil.OpCode)f.GetValue (null);
				s_opCodes [o.Value] = o;
			}
		}

		internal MethodBody (MethodDefinition method) {
			m_method = method;
		}

		internal Mono.Cecil.Cil.MethodBody Body {
			get { return m_method.Body; }
		}

		public object Code {
			get { return Body.Instructions; }
		}

		public int LocalVarsCount {
			get { return Body.Variables.Count; }
		}

		public LocalVar GetLocalVar (int index) {
			return new LocalVar (Body.Variables [index]);
		}

		public void DeclareLocal (RType type, bool pinned) {
			Body.Variables.Add (new VariableDefinition (pinned ? new PinnedType (type.Reference) : type.Reference));
			Body.InitLocals = true;
		}

		/// <summary>
		/// Operands: a label, labels, a local or argument index, a literal, or an RType, RMethod or RField.
		/// </summary>
		public void Emit (string label, OpCode opCode, object operand) {
			Instruction i = GetLabel (label);
			i.OpCode = (Mono.Cecil.Cil.OpCode)s_opCodes [opCode.Value];
			switch (opCode.OperandType) {
			case OperandType.InlineBrTarget:
			case OperandType.ShortInlineBrTarget:
				i.Operand = GetLabel ((string)operand);
				break;
			case OperandType.InlineSwitch:
				i.Operand = Array.ConvertAll ((string[])operand, GetLabel);
				break;
			case OperandType.InlineVar:
			case OperandType.ShortInlineVar:
				int index = (int)operand;
				if (opCode.Name.IndexOf ("arg") < 0) i.Operand = Body.Variables [index];
				else if (!m_method.HasThis) i.Operand = m_method.Parameters [index];
				else i.Operand = index == 0 ? Body.ThisParameter : m_method.Parameters [index - 1];
				break;
			case OperandType.ShortInlineI:
				i.Operand = opCode.Value == OpCodes.Ldc_I4_S.Value ? (object)(sbyte)(int)operand : (byte)(int)operand;
				break;
			default:
				if (operand is RType) i.Operand = ((RType)operand).Reference;
				else if (operand is RMethod) i.Operand = ((RMethod)operand).Reference;
				else if (operand is RField) i.Operand = ((RField)operand).Reference;
				else i.Operand = operand;
				break;
			}
			Body.Instructions.Add (i);
		}

		public void DefineException (string kind, RType catchType, string tryStart, string tryEnd,
			string handlerStart, string handlerEnd, string filterStart) {
			ExceptionHandler h = new ExceptionHandler ((ExceptionHandlerType)Enum.Parse (typeof (ExceptionHandlerType), kind));
			if (catchType != null) h.CatchType = catchType.Reference;
			h.TryStart = GetLabel (tryStart);
			h.TryEnd = GetLabel (tryEnd);
			h.HandlerStart = GetLabel (handlerStart);
			h.HandlerEnd = GetLabel (handlerEnd);
			h.FilterStart = GetLabel (filterStart);
			Body.ExceptionHandlers.Add (h);
		}

		private Instruction GetLabel (string label) {
			if (label == null || label == "") return null;
			Instruction i = (Instruction)m_labels [label];
			if (i == null) m_labels [label] = i = Instruction.Create (OpCodes.Nop);
			return i;
		}
	}

	public class LocalVar {
		public readonly RType LocalType;
		public readonly bool IsPinned;

		internal LocalVar (VariableDefinition v) {
			IsPinned = v.IsPinned;
			LocalType = new RType (IsPinned ? ((PinnedType)v.VariableType).ElementType : v.VariableType);
		}
	}

	/// <summary>
	/// The code tree of a method read from an assembly, in long instruction forms.
	/// </summary>
	public class CodeTreeReflect : CodeTree {
		public CodeTreeReflect (MethodBody body) {
			body.Body.SimplifyMacros ();
			foreach (Instruction i in body.Body.Instructions) {
				OpCode[] table = i.OpCode.Size == 1 ? OpCodesList.OneByteCode : OpCodesList.TwoByteCode;
				if (i.OpCode.Op2 >= table.Length || table [i.OpCode.Op2].Size == 0) {
					throw new NotSupportedException ("The opcode " + i.OpCode.Name + " is not in OpCodesList");
				}
				MethodReference method = i.Operand as MethodReference;
				Add (new CodeNodeInstruction (Label (i), table [i.OpCode.Op2], Operand (i.Operand), method != null && method.HasThis));
			}
			foreach (ExceptionHandler h in body.Body.ExceptionHandlers) {
				Add (new CodeNodeException (h.HandlerType.ToString (), h.CatchType == null ? null : h.CatchType.FullName,
					Label (h.TryStart), Label (h.TryEnd), Label (h.HandlerStart), Label (h.HandlerEnd), Label (h.FilterStart)));
			}
		}

		private static string Label (Instruction i) {
			return i == null ? "" : "IL_" + i.Offset.ToString ("x4");
		}

		private static string Operand (object operand) {
			if (operand == null) return null;
			if (operand is Instruction) return Label ((Instruction)operand);
			if (operand is Instruction[]) return String.Join (",", Array.ConvertAll ((Instruction[])operand, Label));
			if (operand is VariableDefinition) return ((VariableDefinition)operand).Index.ToString ();
			if (operand is ParameterDefinition) return ((ParameterDefinition)operand).Sequence.ToString ();
			if (operand is MemberReference) return ((MemberReference)operand).FullName;
			return Convert.ToString (operand, CultureInfo.InvariantCulture);
		}
	}
}
