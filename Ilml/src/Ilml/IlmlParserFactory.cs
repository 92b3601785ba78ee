namespace Ilml
{
	/// <summary>
	/// Hands out the parser.
	/// </summary>
	public sealed class IlmlParserFactory
	{
		private IlmlParserFactory()
		{
		}

		public static IIlmlParser GetParser()
		{
			return new RailParser();
		}
	}
}
