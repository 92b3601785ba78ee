// Stand-in for the Rail library, over Mono.Cecil: only the members that Ilml calls (see README, stubs/).
using System.Reflection.Emit;

namespace Rail.Utils {
	/// <summary>
	/// A method's code as a list of nodes: its instructions, then its exception handlers.
	/// </summary>
	public abstract class CodeTree {
		private CodeNode m_root;
		private CodeNode m_last;

		public CodeNode Root {
			get { return m_root; }
		}

		protected void Add (CodeNode node) {
			if (m_root == null) m_root = node;
			else m_last.Next = node;
			m_last = node;
		}
	}

	public abstract class CodeNode {
		public CodeNode Next;
	}

	/// <summary>
	/// An instruction: its label, its opcode and its operand as ILML writes it.
	/// </summary>
	public class CodeNodeInstruction : CodeNode {
		public readonly string Label;
		public readonly OpCode OpCode;
		public readonly string Operand;
		public readonly bool HasThis;

		public CodeNodeInstruction (string label, OpCode opCode, string operand, bool hasThis) {
			Label = label;
			OpCode = opCode;
			Operand = operand;
			HasThis = hasThis;
		}
	}

	/// <summary>
	/// An exception handler: its kind (Catch, Filter, Finally, Fault), catch type and labels;
	/// an empty label is the end of the method.
	/// </summary>
	public class CodeNodeException : CodeNode {
		public readonly string Kind;
		public readonly string CatchType;
		public readonly string TryStart;
		public readonly string TryEnd;
		public readonly string HandlerStart;
		public readonly string HandlerEnd;
		public readonly string FilterStart;

		public CodeNodeException (string kind, string catchType, string tryStart, string tryEnd,
			string handlerStart, string handlerEnd, string filterStart) {
			Kind = kind;
			CatchType = catchType;
			TryStart = tryStart;
			TryEnd = tryEnd;
			HandlerStart = handlerStart;
			HandlerEnd = handlerEnd;
			FilterStart = filterStart;
		}
	}
}
