/*
 * Converts assemblies to XML and back through the Rail reflection library. To disassemble, it
 * loads an RAssemblyDef and has AssemblyAdapter write XML, either to a file or to a string that is
 * returned as an XmlReader. Assembling loads XML from a file or a reader into an XmlDocument and
 * rebuilds the assembly with AssemblyAdapter.FromXml. Load failures are wrapped in
 * AssemblyLoadException and conversion failures in DisassembleException or AssembleException. An
 * exception that already has the matching type is rethrown unchanged.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

using Ilml.Adapters;
using Rail.Reflect;

namespace Ilml
{
	/// <summary>
	/// The rail parser.
	/// </summary>
	class RailParser : IIlmlParser
	{
		#region IIlmlParser Members

		public void Disassemble(FileInfo input, FileInfo output)
		{
			RAssemblyDef asm = null;
			try
			{
				// load the assembly
				asm = RAssemblyDef.LoadAssembly(input.FullName);
			}
			catch(Exception e)
			{
				throw new AssemblyLoadException("Error while loading assembly", e);
			}

			// Dissassemble the result
			try
			{			
				// File output is UTF-8 and indented; the in-memory overload uses the writer's
				// defaults.
				XmlTextWriter xmlOutput = new XmlTextWriter(output.FullName, System.Text.Encoding.UTF8);
				xmlOutput.Formatting = Formatting.Indented;
				AssemblyAdapter.Instance.ToXml(asm, xmlOutput);
				xmlOutput.Flush();
				xmlOutput.Close();
			}
			catch(DisassembleException)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new DisassembleException("Error while disassembling assembly", e);
			}
		}

		public XmlReader Disassemble(FileInfo input)
		{
			StringWriter stringWriter = new StringWriter();
			XmlWriter output = new XmlTextWriter(stringWriter);
			// load the assembly
			RAssemblyDef asm = null;
			XmlTextReader textReader = null;

			try
			{
				asm = RAssemblyDef.LoadAssembly(input.FullName);
			}
			catch(Exception e)
			{
				throw new AssemblyLoadException("Error while loading assembly", e);
			}

			// Dissassemble the result			
			try
			{
				AssemblyAdapter.Instance.ToXml(asm, output);
				// All the XML is held in one string, and the reader parses it as a whole document;
				// closing the reader is left to the caller.
				textReader = new XmlTextReader(stringWriter.GetStringBuilder().ToString(), XmlNodeType.Document, null);
			}
			catch(DisassembleException)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new DisassembleException("Error while disassembling assembly", e);
			}
			return textReader;
		}

		public void Assemble(FileInfo input, FileInfo output)
		{
			XmlDocument doc = null;
			try
			{
				doc = new XmlDocument();
				// With no resolver, external DTDs and entities named in the file are not fetched;
				// the reader overload does not set this.
				doc.XmlResolver = null;
				// Load the stream as xml
				doc.Load(input.FullName);
			}
			catch(Exception e)
			{
				throw new AssemblyLoadException("Error while loading assembly", e);
			}

			// Assemble the result
			try
			{
				// Make it an XPathNavigator
				Assemble(doc, output);
			}
			catch(AssembleException)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new AssembleException("Error while assembling assembly", e);
			}
		}

		public void Assemble(XmlReader ilasm, FileInfo output)
		{
			XmlDocument doc = null;
			try
			{
				doc = new XmlDocument();
				// Load the stream as xml			
				doc.Load(ilasm);
			}
			catch(Exception e)
			{
				throw new AssemblyLoadException("Error while loading assembly", e);
			}

			// Assemble the result
			try
			{
				// Make it an XPathNavigator
				Assemble(doc, output);
			}
			catch(AssembleException)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new AssembleException("Error while assembling assembly", e);
			}			
		}

		public void Assemble(XmlDocument doc, FileInfo output)
		{
			XPathNavigator nav = doc.CreateNavigator();
			// Move to <assembly/>
			nav.MoveToFirstChild();
			RAssemblyDef asm = AssemblyAdapter.Instance.FromXml(nav);
			ClearPreviousResults(output);
			// Saving uses only the file name, so the assembly is written to the current directory
			// and then moved into place. For example, C:\out\a.dll is written as a.dll and moved,
			// along with a.pdb.
			asm.SaveAssembly(output.Name);
			MoveResults(output);
		}

		private FileInfo GetPdb(FileInfo asm)
		{
			// Everything after the last dot of the full path is cut off, so C:\out\app.exe becomes
			// C:\out\app.pdb; a path with no dot makes Substring throw.
			string desiredName = asm.FullName.Substring(0, asm.FullName.LastIndexOf("."));
			return new FileInfo(desiredName + ".pdb");
		}

		private void ClearPreviousResults(FileInfo output)
		{
			if (File.Exists(output.FullName))
			{
				File.Delete(output.FullName);
			}
			FileInfo pdb = GetPdb(output);
			if (File.Exists(pdb.FullName))
			{
				File.Delete(pdb.FullName);
			}
		}

		private void MoveResults(FileInfo output)
		{
			FileInfo pdb = GetPdb(output);
			FileInfo[] files = new FileInfo[] { output, pdb };
			foreach (FileInfo file in files)
			{
				// A file is moved only if it exists in the current directory and not yet at its
				// target. A missing pdb, or a current directory that is the output directory,
				// means nothing is moved.
				if (File.Exists(file.Name) && !File.Exists(file.FullName))
				{
					File.Move(file.Name, file.FullName);
				}
			}
		}
		#endregion
	}
}
