namespace Ilml.Adapters {
	/// <summary>
	/// Base of the adapters: each one reads and writes one ILML element.
	/// </summary>
	internal abstract class XmlAdapter {
		private readonly string m_tagName;

		protected XmlAdapter (string tagName) {
			m_tagName = tagName;
		}

		public string TagName {
			get { return m_tagName; }
		}
	}
}
