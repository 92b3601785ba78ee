// Stand-in for the Rail library, over Mono.Cecil: only the members that Ilml calls (see README, stubs/).
using Mono.Cecil;
using Rail.Reflect;

namespace Rail {
	/// <summary>
	/// What carries custom attributes: assemblies, modules, types, members, parameters, return types.
	/// </summary>
	public abstract class RCustomAttributeProvider {
		private readonly ICustomAttributeProvider m_provider;

		internal RCustomAttributeProvider (ICustomAttributeProvider provider) {
			m_provider = provider;
		}

		public RCustomAttrib[] GetCustomAttributes (bool inherit) {
			if (m_provider == null || !m_provider.HasCustomAttributes) return new RCustomAttrib [0];
			RCustomAttrib[] result = new RCustomAttrib [m_provider.CustomAttributes.Count];
			for (int i = 0; i < result.Length; i++) {
				result [i] = new RCustomAttrib (m_provider.CustomAttributes [i]);
			}
			return result;
		}

		public void DefineCustomAttribute (RMethod constructor, byte[] data) {
			m_provider.CustomAttributes.Add (new CustomAttribute (constructor.Reference, data));
		}
	}
}
