// Stand-in for the Rail library, over Mono.Cecil: only the members that Ilml calls (see README, stubs/).
using System;
using System.Collections;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Rail.MSIL;
using CallingConventions = System.Reflection.CallingConventions;

namespace Rail.Reflect {
	/// <summary>
	/// An assembly, read from a file or defined to be written.
	/// </summary>
	public class RAssemblyDef : RCustomAttributeProvider {
		private readonly AssemblyDefinition m_assembly;
		private readonly string m_path;

		private RAssemblyDef (AssemblyDefinition assembly, string path) : base (assembly) {
			m_assembly = assembly;
			m_path = path;
		}

		public RAssemblyDef (string name, Version version) : this (AssemblyDefinition.CreateAssembly (
			new AssemblyNameDefinition (name, version), name, ModuleKind.Dll), null) {
		}

		/// <summary>
		/// Reads the whole file first: the output may overwrite it.
		/// </summary>
		public static RAssemblyDef LoadAssembly (string path) {
			return new RAssemblyDef (AssemblyDefinition.ReadAssembly (new MemoryStream (File.ReadAllBytes (path))), path);
		}

		public string Name {
			get { return m_assembly.Name.Name; }
		}

		public Version Version {
			get { return m_assembly.Name.Version; }
		}

		public RModule[] GetModules () {
			RModule[] modules = new RModule [m_assembly.Modules.Count];
			for (int i = 0; i < modules.Length; i++) {
				ModuleDefinition m = m_assembly.Modules [i];
				modules [i] = new RModuleDef (m, Path.Combine (Path.GetDirectoryName (m_path), m.Name));
			}
			return modules;
		}

		public RModuleDef DefineModuleDef (string name, string fullName) {
			m_assembly.MainModule.Name = name;
			return new RModuleDef (m_assembly.MainModule, fullName);
		}

		/// <summary>
		/// A type outside the assembly. The primitive types are the module's own, as the signatures need them.
		/// </summary>
		public RType DefineTypeReference (string fullName, string assemblyName, bool isValueType, RType declaringType) {
			ModuleDefinition module = m_assembly.MainModule;
			RType primitive = GetPrimitiveType (fullName, assemblyName);
			if (primitive != null) return primitive;
			string name = fullName.Substring (fullName.LastIndexOf ('/') + 1);
			int dot = declaringType == null ? name.LastIndexOf ('.') : -1;
			TypeReference t = new TypeReference (dot < 0 ? "" : name.Substring (0, dot), name.Substring (dot + 1), module,
				GetAssemblyReference (assemblyName), isValueType);
			if (declaringType != null) t.DeclaringType = declaringType.Reference;
			return new RType (t);
		}

		/// <summary>
		/// The module's own type for System.String, System.Int32 and the other primitives; null for other types.
		/// </summary>
		public RType GetPrimitiveType (string fullName, string coreLibrary) {
			System.Reflection.PropertyInfo p = fullName.LastIndexOf ('.') == 6 && fullName.StartsWith ("System.") ?
				typeof (TypeSystem).GetProperty (fullName.Substring (7)) : null;
			if (p == null || p.PropertyType != typeof (TypeReference)) return null;
			// Referenced before the type system is first asked, so that it finds the core library
			GetAssemblyReference (coreLibrary);
			return new RType ((TypeReference)p.GetValue (m_assembly.MainModule.TypeSystem));
		}

		private AssemblyNameReference GetAssemblyReference (string fullName) {
			foreach (AssemblyNameReference a in m_assembly.MainModule.AssemblyReferences) {
				if (a.FullName == fullName) return a;
			}
			AssemblyNameReference reference = AssemblyNameReference.Parse (fullName);
			m_assembly.MainModule.AssemblyReferences.Add (reference);
			return reference;
		}

		public void SaveAssembly (string fileName) {
			foreach (TypeDefinition t in m_assembly.MainModule.Types) {
				foreach (MethodDefinition m in t.Methods) {
					if (m.HasBody) m.Body.OptimizeMacros ();
				}
			}
			m_assembly.Write (fileName);
		}
	}

	public class RModule : RCustomAttributeProvider {
		internal readonly ModuleDefinition m_module;
		private readonly string m_fullName;

		internal RModule (ModuleDefinition module, string fullName) : base (module) {
			m_module = module;
			m_fullName = fullName;
		}

		public string Name {
			get { return m_module.Name; }
		}

		public string FullyQualifiedName {
			get { return m_fullName; }
		}

		public RType[] GetTypes () {
			ArrayList types = new ArrayList ();
			foreach (TypeDefinition t in m_module.Types) {
				if (t.Name != "<Module>") types.Add (new RTypeDef (t));
			}
			return (RType[])types.ToArray (typeof (RType));
		}

		public RType[] GetTypeReferences () {
			ArrayList types = new ArrayList ();
			foreach (TypeReference t in m_module.GetTypeReferences ()) {
				types.Add (new RType (t));
			}
			return (RType[])types.ToArray (typeof (RType));
		}
	}

	public class RModuleDef : RModule {
		internal RModuleDef (ModuleDefinition module, string fullName) : base (module, fullName) {
		}

		public RTypeDef DefineType (string fullName, System.Reflection.TypeAttributes attributes) {
			int dot = fullName.LastIndexOf ('.');
			TypeDefinition t = new TypeDefinition (dot < 0 ? "" : fullName.Substring (0, dot), fullName.Substring (dot + 1),
				(TypeAttributes)attributes);
			m_module.Types.Add (t);
			return new RTypeDef (t);
		}
	}

	public class RType : RCustomAttributeProvider {
		internal readonly TypeReference Reference;

		internal RType (TypeReference type) : base (type as ICustomAttributeProvider) {
			Reference = type;
		}

		public string FullName {
			get { return Reference.FullName; }
		}

		public bool IsValueType {
			get { return Reference.IsValueType; }
		}

		public string AssemblyName {
			get {
				AssemblyNameReference a = Reference.Scope as AssemblyNameReference;
				return a != null ? a.FullName : Reference.Scope.Name;
			}
		}

		public virtual RMethod[] GetMethods () {
			return new RMethod [0];
		}

		public RType MakeArrayType () {
			return new RType (new ArrayType (Reference));
		}

		public RType MakeByRefType () {
			return new RType (new ByReferenceType (Reference));
		}

		public RType MakePointerType () {
			return new RType (new PointerType (Reference));
		}

		/// <summary>
		/// A method of this type that the assembly does not define: a reference, never resolved.
		/// </summary>
		public RMethod GetMethodReference (string name, RType returnType, RType[] parameterTypes, bool hasThis) {
			MethodReference m = new MethodReference (name, returnType.Reference, Reference);
			m.HasThis = hasThis;
			foreach (RType p in parameterTypes) {
				m.Parameters.Add (new ParameterDefinition (p.Reference));
			}
			return new RMethod (m);
		}

		public RField GetFieldReference (string name, RType fieldType) {
			return new RField (new FieldReference (name, fieldType.Reference, Reference));
		}
	}

	public class RTypeDef : RType {
		private readonly TypeDefinition m_type;

		internal RTypeDef (TypeDefinition type) : base (type) {
			m_type = type;
		}

		public string Name {
			get { return m_type.Name; }
		}

		public System.Reflection.TypeAttributes Attributes {
			get { return (System.Reflection.TypeAttributes)m_type.Attributes; }
		}

		public RType BaseType {
			get { return m_type.BaseType == null ? null : new RType (m_type.BaseType); }
			set { m_type.BaseType = value.Reference; }
		}

		public override RMethod[] GetMethods () {
			RMethod[] methods = new RMethod [m_type.Methods.Count];
			for (int i = 0; i < methods.Length; i++) {
				methods [i] = new RMethodDef (m_type.Methods [i]);
			}
			return methods;
		}

		public RFieldDef[] GetFields () {
			RFieldDef[] fields = new RFieldDef [m_type.Fields.Count];
			for (int i = 0; i < fields.Length; i++) {
				fields [i] = new RFieldDef (m_type.Fields [i]);
			}
			return fields;
		}

		public RPropertyDef[] GetProperties () {
			RPropertyDef[] properties = new RPropertyDef [m_type.Properties.Count];
			for (int i = 0; i < properties.Length; i++) {
				properties [i] = new RPropertyDef (m_type.Properties [i]);
			}
			return properties;
		}

		public RMethodDef DefineMethod (string name, RType returnType, RParameter[] parameters, System.Reflection.MethodAttributes attributes) {
			MethodDefinition m = new MethodDefinition (name, (MethodAttributes)attributes, returnType.Reference);
			foreach (RParameter p in parameters) {
				m.Parameters.Add (p.Definition);
			}
			m_type.Methods.Add (m);
			return new RMethodDef (m);
		}

		public RFieldDef DefineField (string name, RType fieldType, System.Reflection.FieldAttributes attributes) {
			FieldDefinition f = new FieldDefinition (name, (FieldAttributes)attributes, fieldType.Reference);
			m_type.Fields.Add (f);
			return new RFieldDef (f);
		}

		public RPropertyDef DefineProperty (string name, RType propertyType, System.Reflection.PropertyAttributes attributes) {
			PropertyDefinition p = new PropertyDefinition (name, (PropertyAttributes)attributes, propertyType.Reference);
			m_type.Properties.Add (p);
			return new RPropertyDef (p);
		}
	}

	public class RMethod : RCustomAttributeProvider {
		internal readonly MethodReference Reference;

		internal RMethod (MethodReference method) : base (method as ICustomAttributeProvider) {
			Reference = method;
		}

		public string Name {
			get { return Reference.Name; }
		}

		public string FullName {
			get { return Reference.FullName; }
		}
	}

	public class RMethodDef : RMethod {
		private readonly MethodDefinition m_method;

		internal RMethodDef (MethodDefinition method) : base (method) {
			m_method = method;
		}

		public bool IsConstructor {
			get { return m_method.IsConstructor; }
		}

		public RReturnType ReturnType {
			get { return new RReturnType (m_method.MethodReturnType); }
		}

		public CallingConventions CallingConventions {
			get {
				CallingConventions c = m_method.CallingConvention == MethodCallingConvention.VarArg ?
					CallingConventions.VarArgs : CallingConventions.Standard;
				if (m_method.HasThis) c |= CallingConventions.HasThis;
				if (m_method.ExplicitThis) c |= CallingConventions.ExplicitThis;
				return c;
			}
			set {
				m_method.HasThis = (value & CallingConventions.HasThis) != 0;
				m_method.ExplicitThis = (value & CallingConventions.ExplicitThis) != 0;
				if ((value & CallingConventions.Any) == CallingConventions.VarArgs) m_method.CallingConvention = MethodCallingConvention.VarArg;
			}
		}

		public System.Reflection.MethodAttributes Attributes {
			get { return (System.Reflection.MethodAttributes)m_method.Attributes; }
		}

		public System.Reflection.MethodImplAttributes MethodImplementationFlags {
			get { return (System.Reflection.MethodImplAttributes)m_method.ImplAttributes; }
			set { m_method.ImplAttributes = (MethodImplAttributes)value; }
		}

		public RParameter[] GetParameters () {
			RParameter[] parameters = new RParameter [m_method.Parameters.Count];
			for (int i = 0; i < parameters.Length; i++) {
				parameters [i] = new RParameter (m_method.Parameters [i]);
			}
			return parameters;
		}

		public bool IsPInvoke {
			get { return m_method.IsPInvokeImpl; }
		}

		public RPInvokeInfo PInvokeInfo {
			get { return new RPInvokeInfo (m_method.PInvokeInfo); }
		}

		public void DefinePInvokeInfo (string entryPoint, string module, int attributes) {
			ModuleReference reference = null;
			foreach (ModuleReference r in m_method.Module.ModuleReferences) {
				if (r.Name == module) reference = r;
			}
			if (reference == null) m_method.Module.ModuleReferences.Add (reference = new ModuleReference (module));
			m_method.PInvokeInfo = new PInvokeInfo ((PInvokeAttributes)attributes, entryPoint, reference);
		}

		public MethodBody MethodBody {
			get { return m_method.HasBody ? new MethodBody (m_method) : null; }
		}

		public MethodBody DefineMethodBody () {
			return new MethodBody (m_method);
		}
	}

	public class RField : RCustomAttributeProvider {
		internal readonly FieldReference Reference;

		internal RField (FieldReference field) : base (field as ICustomAttributeProvider) {
			Reference = field;
		}

		public string FullName {
			get { return Reference.FullName; }
		}
	}

	public class RFieldDef : RField {
		private readonly FieldDefinition m_field;

		internal RFieldDef (FieldDefinition field) : base (field) {
			m_field = field;
		}

		public string Name {
			get { return m_field.Name; }
		}

		public RType FieldType {
			get { return new RType (m_field.FieldType); }
		}

		public System.Reflection.FieldAttributes Attributes {
			get { return (System.Reflection.FieldAttributes)m_field.Attributes; }
		}
	}

	public class RPropertyDef : RCustomAttributeProvider {
		private readonly PropertyDefinition m_property;

		internal RPropertyDef (PropertyDefinition property) : base (property) {
			m_property = property;
		}

		public string Name {
			get { return m_property.Name; }
		}

		public RType PropertyType {
			get { return new RType (m_property.PropertyType); }
		}

		public System.Reflection.PropertyAttributes Attributes {
			get { return (System.Reflection.PropertyAttributes)m_property.Attributes; }
		}

		public RMethod GetGetMethod () {
			return m_property.GetMethod == null ? null : new RMethod (m_property.GetMethod);
		}

		public RMethod GetSetMethod () {
			return m_property.SetMethod == null ? null : new RMethod (m_property.SetMethod);
		}

		public void SetGetMethod (RMethod m) {
			m_property.GetMethod = (MethodDefinition)m.Reference;
		}

		public void SetSetMethod (RMethod m) {
			m_property.SetMethod = (MethodDefinition)m.Reference;
		}
	}

	public class RParameter : RCustomAttributeProvider {
		internal readonly ParameterDefinition Definition;

		internal RParameter (ParameterDefinition parameter) : base (parameter) {
			Definition = parameter;
		}

		public RParameter (string name, RType parameterType, System.Reflection.ParameterAttributes attributes)
			: this (new ParameterDefinition (name, (ParameterAttributes)attributes, parameterType.Reference)) {
		}

		public string Name {
			get { return Definition.Name; }
		}

		public RType ParameterType {
			get { return new RType (Definition.ParameterType); }
		}

		public System.Reflection.ParameterAttributes Attributes {
			get { return (System.Reflection.ParameterAttributes)Definition.Attributes; }
		}
	}

	public class RReturnType : RCustomAttributeProvider {
		private readonly MethodReturnType m_returnType;

		internal RReturnType (MethodReturnType returnType) : base (returnType) {
			m_returnType = returnType;
		}

		public RType ReturnType {
			get { return new RType (m_returnType.ReturnType); }
		}
	}

	public class RPInvokeInfo {
		private readonly PInvokeInfo m_info;

		internal RPInvokeInfo (PInvokeInfo info) {
			m_info = info;
		}

		public string EntryPoint {
			get { return m_info.EntryPoint; }
		}

		public string Module {
			get { return m_info.Module.Name; }
		}

		public int Attributes {
			get { return (int)m_info.Attributes; }
		}
	}

	public class RCustomAttrib {
		private readonly CustomAttribute m_attribute;

		internal RCustomAttrib (CustomAttribute attribute) {
			m_attribute = attribute;
		}

		public RMethod Constructor {
			get { return new RMethod (m_attribute.Constructor); }
		}

		public byte[] Data {
			get { return m_attribute.GetBlob (); }
		}
	}
}
