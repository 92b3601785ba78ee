/*
 * Converts method definitions to and from XML elements and keeps a cache of the methods it has
 * built or found, keyed by signature. ToXml writes one element per method with its name, signature
 * and return type, plus one true/false attribute per calling-convention, attribute and
 * implementation flag. Child elements follow, written by the other adapter singletons: custom
 * attributes, return type, parameters, P/Invoke data, locals, instructions and exception blocks.
 * FromXml rebuilds such an element on a type definition, recreating each flag set by ORing the
 * values whose attributes read true. GetMethod resolves a signature through the cache, then the
 * declaring type's methods, then the loaded XML, and can fall back to a method reference.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Reflection;
using System.Collections;
using Rail;
using Rail.Utils;
using Rail.Reflect;
using Rail.MSIL;
using MethodBody = Rail.MSIL.MethodBody;

namespace Ilml.Adapters {
	/// <summary>
	/// Summary description for MethodAdapter.
	/// </summary>
	internal class MethodAdapter : XmlAdapter {
		#region Singleton
		/// <summary>
		/// Shared instance used by the other adapters; because m_methods lives on it, everything
		/// cached persists for the life of the process and is shared by all callers.
		/// </summary>
		static readonly public MethodAdapter Instance = new MethodAdapter ();
		private MethodAdapter () : base ("Method") {
			m_methods = new Hashtable ();
		}
		#endregion

		#region Data Members
		public const string ConstructorTagName = "Constructor";
		/// <summary>
		/// Maps a signature string, as produced by Utils.GetSignature, to the RMethod defined,
		/// found or referenced for it; Hashtable indexing yields null for a missing key, which
		/// GetMethod relies on to fall through to its next lookup.
		/// </summary>
		private IDictionary m_methods;
		#endregion

		#region Properties
		/// <summary>
		/// Returns the live cache, not a copy, so entries changed through it affect later lookups
		/// and FromXml's duplicate check.
		/// </summary>
		public IDictionary Methods {
			get { return m_methods; }
		}
		#endregion

		#region Persistence Methods
		public void ToXml (RMethodDef m, XmlWriter writer) {
			// Constructors get their own element name; GetMethod's XPath query searches both
			// names, so either kind can be found by signature.
			writer.WriteStartElement (m.IsConstructor ? ConstructorTagName : TagName, "");
			writer.WriteAttributeString ("name", "", m.Name);
			writer.WriteAttributeString ("signature", "", Utils.GetSignature (m));
			writer.WriteAttributeString ("returnType", "", 
				Utils.GetFullyQualifiedName (m.ReturnType.ReturnType));
			// CallingConventions
			bool bTrue = (m.CallingConventions & CallingConventions.Standard) == CallingConventions.Standard;
			writer.WriteAttributeString ("isStandard", "", bTrue.ToString());
			bTrue = (m.CallingConventions & CallingConventions.VarArgs) == CallingConventions.VarArgs;
			writer.WriteAttributeString ("isVarArgs", "", bTrue.ToString());
			// Any is the union of Standard and VarArgs, so a method with convention Any writes
			// true for isStandard, isVarArgs and isAny: for value 3, 3&1==1, 3&2==2 and 3&3==3,
			// and FromXml ORs them back to 3.
			bTrue = (m.CallingConventions & CallingConventions.Any) == CallingConventions.Any;
			writer.WriteAttributeString ("isAny", "", bTrue.ToString());
			bTrue = (m.CallingConventions & CallingConventions.HasThis) == CallingConventions.HasThis;
			writer.WriteAttributeString ("isHasThis", "", bTrue.ToString());
			bTrue = (m.CallingConventions & CallingConventions.ExplicitThis) == CallingConventions.ExplicitThis;
			writer.WriteAttributeString ("isExplicitThis", "", bTrue.ToString());
			// Attributes
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.PrivateScope;
			writer.WriteAttributeString ("isPrivateScope", "", bTrue.ToString());
			// Access levels are small integers inside MemberAccessMask rather than separate bits,
			// so each test compares the masked value for equality and at most one of these seven
			// attributes is true; Family is 4, so isFamily is true while isPrivate (1) and
			// isPublic (6) are false.
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Private;
			writer.WriteAttributeString ("isPrivate", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.FamANDAssem;
			writer.WriteAttributeString ("isFamANDAssem", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Assembly;
			writer.WriteAttributeString ("isAssembly", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Family;
			writer.WriteAttributeString ("isFamily", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.FamORAssem;
			writer.WriteAttributeString ("isFamORAssem", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public;
			writer.WriteAttributeString ("isPublic", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.Static) == MethodAttributes.Static;
			writer.WriteAttributeString ("isStatic", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.Final) == MethodAttributes.Final;
			writer.WriteAttributeString ("isFinal", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.Virtual) == MethodAttributes.Virtual;
			writer.WriteAttributeString ("isVirtual", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.HideBySig) == MethodAttributes.HideBySig;
			writer.WriteAttributeString ("isHideBySig", "", bTrue.ToString());
			// ReuseSlot is zero within VtableLayoutMask, so isReuseSlot is true exactly when
			// NewSlot is not set.
			bTrue = (m.Attributes & MethodAttributes.VtableLayoutMask) == MethodAttributes.ReuseSlot;
			writer.WriteAttributeString ("isReuseSlot", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.VtableLayoutMask) == MethodAttributes.NewSlot;
			writer.WriteAttributeString ("isNewSlot", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.Abstract) == MethodAttributes.Abstract;
			writer.WriteAttributeString ("isAbstract", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.SpecialName) == MethodAttributes.SpecialName;
			writer.WriteAttributeString ("isSpecialName", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.PinvokeImpl) == MethodAttributes.PinvokeImpl;
			writer.WriteAttributeString ("isPinvokeImpl", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.UnmanagedExport) == MethodAttributes.UnmanagedExport;
			writer.WriteAttributeString ("isUnmanagedExport", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.RTSpecialName) == MethodAttributes.RTSpecialName;
			writer.WriteAttributeString ("isRTSpecialName", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.HasSecurity) == MethodAttributes.HasSecurity;
			writer.WriteAttributeString ("isHasSecurity", "", bTrue.ToString());
			bTrue = (m.Attributes & MethodAttributes.RequireSecObject) == MethodAttributes.RequireSecObject;
			writer.WriteAttributeString ("isRequireSecObject", "", bTrue.ToString());
			// MethodImplementationFlags
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.IL;
			// The code type is the CodeTypeMask field with IL as zero, so isIL is true only when
			// none of Native, OPTIL or Runtime is; Runtime (3) sets only isRuntime because each
			// test compares for equality rather than testing bits.
			writer.WriteAttributeString ("isIL", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Native;
			writer.WriteAttributeString ("isNative", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.OPTIL;
			writer.WriteAttributeString ("isOPTIL", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Runtime;
			writer.WriteAttributeString ("isRuntime", "", bTrue.ToString());
			// Managed is zero within ManagedMask, so exactly one of isUnmanaged and isManaged is
			// true.
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.ManagedMask) == MethodImplAttributes.Unmanaged;
			writer.WriteAttributeString ("isUnmanaged", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.ManagedMask) == MethodImplAttributes.Managed;
			writer.WriteAttributeString ("isManaged", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.ForwardRef) == MethodImplAttributes.ForwardRef;
			writer.WriteAttributeString ("isForwardRef", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.PreserveSig) == MethodImplAttributes.PreserveSig;
			writer.WriteAttributeString ("isPreserveSig", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.InternalCall) == MethodImplAttributes.InternalCall;
			writer.WriteAttributeString ("isInternalCall", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.Synchronized) == MethodImplAttributes.Synchronized;
			writer.WriteAttributeString ("isSynchronized", "", bTrue.ToString());
			bTrue = (m.MethodImplementationFlags & MethodImplAttributes.NoInlining) == MethodImplAttributes.NoInlining;
			writer.WriteAttributeString ("isNoInlining", "", bTrue.ToString());
			// CustomAttributes
			foreach (RCustomAttrib custom in m.GetCustomAttributes (false)) {
				// Child elements are written inside the method element in this order: custom
				// attributes, return type, parameters, P/Invoke data, then locals and code.
				AttributeAdapter.Instance.ToXml (custom, writer);
			}
			// ReturnType
			ReturnTypeAdapter.Instance.ToXml (m.ReturnType, writer);
			// Parameters
			foreach (RParameter p in m.GetParameters ()) {
				ParameterAdapter.Instance.ToXml (p, writer);
			}
			// PInvokeInfo
			if (m.IsPInvoke) PInvokeAdapter.Instance.ToXml (m.PInvokeInfo, writer);
			// MethodBody
			if (m.MethodBody != null && m.MethodBody.Code != null) {
				// Locals
				for (int i = 0; i < m.MethodBody.LocalVarsCount; i++) {
					// Locals are passed with their zero-based index and are all written before any
					// instruction.
					LocalAdapter.Instance.ToXml (m.MethodBody.GetLocalVar (i), i, writer);
				}
				// CodeTreeReflect turns the body into a linked list of nodes walked from Root
				// through Next; nodes that are neither instructions nor exception blocks are
				// skipped and produce no XML.
				CodeTree t = new CodeTreeReflect (m.MethodBody);
				for (CodeNode n = t.Root; n != null; n = n.Next) {
					if (n is CodeNodeInstruction) {
						InstructionAdapter.Instance.ToXml ((CodeNodeInstruction)n, writer);
					} else if (n is CodeNodeException) {
						ExceptionAdapter.Instance.ToXml ((CodeNodeException)n, writer);
					}
				}
			}
			writer.WriteEndElement ();
		}
		
		public void FromXml (RTypeDef t, XPathNavigator nav) {
			// Returns at once when the signature is already cached, so reading the same element
			// twice, or an element whose signature GetMethod already found or referenced, defines
			// nothing new.
			if (m_methods.Contains (Utils.GetSignature (nav))) return;
			// Process Attributes
			MethodAttributes attrs = (MethodAttributes)0;
			// isPrivateScope is not read because PrivateScope is zero; the access values are
			// integers, not bits, so the single true access attribute ToXml writes rebuilds the
			// level exactly, e.g. isFamANDAssem alone gives 2.
			if (Utils.IsAttributeTrue (nav, "isPrivate")) attrs |= MethodAttributes.Private;
			if (Utils.IsAttributeTrue (nav, "isFamANDAssem")) attrs |= MethodAttributes.FamANDAssem;
			if (Utils.IsAttributeTrue (nav, "isAssembly")) attrs |= MethodAttributes.Assembly;
			if (Utils.IsAttributeTrue (nav, "isFamily")) attrs |= MethodAttributes.Family;
			if (Utils.IsAttributeTrue (nav, "isFamORAssem")) attrs |= MethodAttributes.FamORAssem;
			if (Utils.IsAttributeTrue (nav, "isPublic")) attrs |= MethodAttributes.Public;
			if (Utils.IsAttributeTrue (nav, "isStatic")) attrs |= MethodAttributes.Static;
			if (Utils.IsAttributeTrue (nav, "isFinal")) attrs |= MethodAttributes.Final;
			if (Utils.IsAttributeTrue (nav, "isVirtual")) attrs |= MethodAttributes.Virtual;
			if (Utils.IsAttributeTrue (nav, "isHideBySig")) attrs |= MethodAttributes.HideBySig;
			// ReuseSlot is zero, so leaving NewSlot unset is enough to restore it.
			if (Utils.IsAttributeTrue (nav, "isNewSlot")) attrs |= MethodAttributes.NewSlot;
			if (Utils.IsAttributeTrue (nav, "isAbstract")) attrs |= MethodAttributes.Abstract;
			if (Utils.IsAttributeTrue (nav, "isSpecialName")) attrs |= MethodAttributes.SpecialName;
			if (Utils.IsAttributeTrue (nav, "isPinvokeImpl")) attrs |= MethodAttributes.PinvokeImpl;
			if (Utils.IsAttributeTrue (nav, "isUnmanagedExport")) attrs |= MethodAttributes.UnmanagedExport;
			if (Utils.IsAttributeTrue (nav, "isRTSpecialName")) attrs |= MethodAttributes.RTSpecialName;
			if (Utils.IsAttributeTrue (nav, "isHasSecurity")) attrs |= MethodAttributes.HasSecurity;
			if (Utils.IsAttributeTrue (nav, "isRequireSecObject")) attrs |= MethodAttributes.RequireSecObject;
			// Define Method
			RMethodDef m = t.DefineMethod (nav.GetAttribute ("name", ""), 
				TypeAdapter.Instance.GetType (nav.GetAttribute ("returnType", "")),
				ParameterAdapter.Instance.FromXml (nav.Select (ParameterAdapter.Instance.TagName)),
				attrs);
			// CallingConventions
			CallingConventions conventions = (CallingConventions)0;
			// The method was defined with its name, a return type resolved through TypeAdapter and
			// parameters built from its parameter child elements; calling conventions and
			// implementation flags are assigned afterwards on the new definition.
			if (Utils.IsAttributeTrue (nav, "isStandard")) conventions |= CallingConventions.Standard;
			if (Utils.IsAttributeTrue (nav, "isVarArgs")) conventions |= CallingConventions.VarArgs;
			if (Utils.IsAttributeTrue (nav, "isAny")) conventions |= CallingConventions.Any;
			if (Utils.IsAttributeTrue (nav, "isHasThis")) conventions |= CallingConventions.HasThis;
			if (Utils.IsAttributeTrue (nav, "isExplicitThis")) conventions |= CallingConventions.ExplicitThis;
			m.CallingConventions = conventions;
			// MethodImplementationFlags
			MethodImplAttributes impl = (MethodImplAttributes)0;
			// IL and Managed are zero and need no test; ORing the code-type values works because
			// ToXml marks at most one of Native, OPTIL and Runtime true.
			if (Utils.IsAttributeTrue (nav, "isNative")) impl |= MethodImplAttributes.Native;
			if (Utils.IsAttributeTrue (nav, "isOPTIL")) impl |= MethodImplAttributes.OPTIL;
			if (Utils.IsAttributeTrue (nav, "isRuntime")) impl |= MethodImplAttributes.Runtime;
			if (Utils.IsAttributeTrue (nav, "isUnmanaged")) impl |= MethodImplAttributes.Unmanaged;
			if (Utils.IsAttributeTrue (nav, "isForwardRef")) impl |= MethodImplAttributes.ForwardRef;
			if (Utils.IsAttributeTrue (nav, "isPreserveSig")) impl |= MethodImplAttributes.PreserveSig;
			if (Utils.IsAttributeTrue (nav, "isInternalCall")) impl |= MethodImplAttributes.InternalCall;
			if (Utils.IsAttributeTrue (nav, "isSynchronized")) impl |= MethodImplAttributes.Synchronized;
			if (Utils.IsAttributeTrue (nav, "isNoInlining")) impl |= MethodImplAttributes.NoInlining;
			m.MethodImplementationFlags = impl;
			// Mark Cache
			m_methods.Add (Utils.GetSignature (nav), m);
			// CustomAttributes
			XPathNodeIterator i = nav.Select (AttributeAdapter.Instance.TagName);
			// The definition was cached just before this, ahead of custom attributes, return type
			// and body, so any GetMethod call for this signature made while they are read gets it
			// from the cache instead of reaching FromXml again; Hashtable.Add would throw if the
			// signature were already present, a case the early return at the start handles.
			while (i.MoveNext ()) {
				AttributeAdapter.Instance.FromXml (m, i.Current);
			}
			// ReturnType
			i = nav.Select (ReturnTypeAdapter.Instance.TagName);
			// Every matching return-type child is applied, in document order, to the
			// already-defined method.
			while (i.MoveNext ()) {
				ReturnTypeAdapter.Instance.FromXml (m, i.Current);
			}
			// PInvokeInfo
			i = nav.Select(PInvokeAdapter.Instance.TagName);
			while (i.MoveNext ()) {
				PInvokeAdapter.Instance.FromXml (m, i.Current);
			}
			// Method Body
			int bodySize = nav.Select (InstructionAdapter.Instance.TagName).Count;
			// A body is created only when at least one instruction element exists, so a method
			// element with locals but no instructions gets no body and its locals are not read.
			if (bodySize > 0) {
				// CodeTreeXml builds a node list from this method element, matching the
				// CodeTreeReflect walk that ToXml uses.
				CodeTree tree = new CodeTreeXml (nav);
				MethodBody body = m.DefineMethodBody ();
				// Locals
				i = nav.Select (LocalAdapter.Instance.TagName);
				while (i.MoveNext ()) {
					LocalAdapter.Instance.FromXml (body, i.Current);
				}
				// Locals were added before this loop; nodes are handed over in list order and
				// other node kinds are skipped.
				for (CodeNode c = tree.Root; c != null; c = c.Next) {
					if (c is CodeNodeInstruction) {
						InstructionAdapter.Instance.FromXml (body, (CodeNodeInstruction)c);
					} else if (c is CodeNodeException) {
						ExceptionAdapter.Instance.FromXml (body, (CodeNodeException)c);
					}
				}
			}
		}
		#endregion

		#region Data Access Object
		/// <summary>
		/// Looks a signature up in three stages, stopping at the first hit: the cache, the methods
		/// of the type named in the signature, then Method or Constructor elements in the loaded
		/// assembly XML; returns null when all three fail.
		/// </summary>
		public RMethod GetMethod (string signature) {
			RMethod m = null;
			// Check Cache
			m = (RMethod)m_methods [signature];
			// Read From Type
			if (m == null) {
				// Methods found on the type are cached too, so its method list is scanned only
				// once per signature.
				RType t = TypeAdapter.Instance.GetType (Utils.GetMemberTypeInSigOrDef (signature));
				foreach (RMethod method in t.GetMethods ()) {
					if (Utils.GetSignature(method) == signature) {
						m = method;
						break;
					}
				}
				// Mark Cache
				if (m != null) m_methods [signature] = m;
			}
			// Read From Xml
			if (m == null) {
				// Each match is defined on its parent type, cast to RTypeDef, and the result is
				// taken from the cache FromXml fills; with several matches only the first is
				// defined, since later FromXml calls find the signature cached.
				XPathNodeIterator i = AssemblyAdapter.Instance.Navigator.Select (
					String.Format ("//Method[@signature={0}] | //Constructor[@signature={0}]", 
					QuoteXPathLiteral (signature)));
				while (i.MoveNext ()) {
					RTypeDef t = (RTypeDef)TypeAdapter.Instance.GetType (Utils.GetParentFullName (i.Current));
					FromXml (t, i.Current);
					m = (RMethod)m_methods [signature];
				}
			}
			return m;
		}

		/// <summary>
		/// A method that the ILML may not define: outside the assembly, it is a reference built from the signature.
		/// </summary>
		public RMethod GetMethod (string signature, bool hasThis) {
			// A reference is built only when GetMethod finds nothing; its declaring type, name,
			// return type and parameter types all come from the signature, each resolved through
			// TypeAdapter.
			RMethod m = GetMethod (signature);
			if (m == null) {
				string[] types = Utils.GetParameterTypesInSig (signature);
				RType[] parameters = new RType [types.Length];
				for (int k = 0; k < types.Length; k++) {
					parameters [k] = TypeAdapter.Instance.GetType (types [k]);
				}
				m = TypeAdapter.Instance.GetType (Utils.GetMemberTypeInSigOrDef (signature)).GetMethodReference (
					Utils.GetMemberNameInSig (signature), TypeAdapter.Instance.GetType (Utils.GetReturnTypeInSig (signature)),
					parameters, hasThis);
				// Mark Cache
				m_methods [signature] = m;
			}
			// Caching the reference means later calls with this signature return the same object,
			// and a later FromXml for an element with this signature defines nothing.
			return m;
		}

		/// <summary>
		/// XPath 1.0 literals have no escape character, so the string is wrapped in whichever quote
		/// it lacks and split into a concat() call only when it holds both; a'b"c becomes
		/// concat('a', "'", 'b"c'), and null yields the empty literal ''.
		/// </summary>
		internal static string QuoteXPathLiteral (string s) {
			if (s == null) return "''";
			if (s.IndexOf ('\'') < 0) return "'" + s + "'";
			if (s.IndexOf ('"') < 0) return "\"" + s + "\"";
			return "concat('" + s.Replace ("'", "', \"'\", '") + "')";
		}
		#endregion
	}
}
