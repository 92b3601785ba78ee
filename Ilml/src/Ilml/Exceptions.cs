using System;

namespace Ilml
{
	/// <summary>
	/// The input could not be read as an assembly or as ILML.
	/// </summary>
	public class AssemblyLoadException : Exception
	{
		public AssemblyLoadException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	/// <summary>
	/// An assembly could not be written as ILML.
	/// </summary>
	public class DisassembleException : Exception
	{
		public DisassembleException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	/// <summary>
	/// ILML could not be written as an assembly.
	/// </summary>
	public class AssembleException : Exception
	{
		public AssembleException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
