using System.IO;
using System.Xml;

namespace Ilml
{
	/// <summary>
	/// Turns assemblies into ILML and ILML back into assemblies.
	/// </summary>
	public interface IIlmlParser
	{
		void Disassemble(FileInfo input, FileInfo output);
		XmlReader Disassemble(FileInfo input);
		void Assemble(FileInfo input, FileInfo output);
		void Assemble(XmlReader ilasm, FileInfo output);
		void Assemble(XmlDocument doc, FileInfo output);
	}
}
