using System;

namespace Mono.PEToolkit.Metadata
{
	/// <summary>
	/// Thrown when metadata cannot be read.
	/// </summary>
	public class BadMetaDataException : Exception
	{
		public BadMetaDataException()
		{
		}

		public BadMetaDataException(string msg) : base(msg)
		{
		}
	}
}
