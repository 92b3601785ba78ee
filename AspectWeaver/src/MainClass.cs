/*
 * Entry point that sets WorkDir from the configuration file's directory and has
 * ConfigurationVerifier rewrite the configuration. It then resolves the base, output and aspect
 * assembly paths into static fields and runs the Weaver. Relative paths are resolved by the same
 * separator-or-colon rule that ConfigurationVerifier uses. Temp files are removed only after a
 * successful weave, and only when the root's cleanTempFiles attribute is "true".
 */
using System;
using System.IO;
using System.Xml;

namespace AspectWeaver
{
	public class MainClass
	{
        /// <summary>
        /// Subdirectory under WorkDir holding the disassembled ilml files, shared with
        /// ConfigurationVerifier and CleanTempFiles.
        /// </summary>
        public const string TEMP_DIR = "_aspectweavertempdir";

        /// <summary>
        /// Directory of the configuration file, kept with one trailing separator so file names can
        /// be appended directly; ConfigurationVerifier reads it, so it must be set before DoVerify.
        /// </summary>
        public static string WorkDir;
		public static string BaseAssemblyPath;
		public static string OutputAssemblyPath;
		/// <summary>
		/// Stays null when the configuration has no AspectAssembly.
		/// </summary>
		public static string[] AspectAssemblyPaths;


		public MainClass()
		{
		}

		public static void PrintUsage()
		{
			Console.Write("Usage:\nAspectWeaver.exe Path_to_AspectWeaverConfiguration.xml\n\n");
		}

		public static void CleanTempFiles()
		{
			if(Directory.Exists(WorkDir + MainClass.TEMP_DIR))
			{
				// The recursive delete also removes every ilml file inside.
				Directory.Delete(WorkDir + MainClass.TEMP_DIR, true);
			}
		}

		[STAThread]
		public static void Main(string[] args)
		{
			Console.Write("Quillon's Aspect Weaver Version 0.7.0\n\n");

			if(args != null && args.Length>0)
			{
				// A bare file name such as "config.xml" has an empty directory name, so WorkDir
				// becomes "." plus a separator; "cfg/config.xml" gives "cfg/" after trimming and
				// re-adding the separator.
				if (Path.GetDirectoryName(args[0]) == "")
				{
					WorkDir = "." + Path.DirectorySeparatorChar;
				}
				else
				{
					WorkDir = Path.GetDirectoryName(args[0]).TrimEnd(new char[] {Path.DirectorySeparatorChar}) + Path.DirectorySeparatorChar;
				}

				ConfigurationVerifier verifier = new ConfigurationVerifier(args[0]);

				XmlDocument docConfig = verifier.DoVerify();

				// A null result means verification failed and its exception has already been
				// printed.
				if(docConfig != null)
				{
					BaseAssemblyPath = docConfig.SelectSingleNode("//BaseAssembly").InnerXml;
					if (!(BaseAssemblyPath.StartsWith(Path.DirectorySeparatorChar) || BaseAssemblyPath.IndexOf(":")>0))
					{
						BaseAssemblyPath = WorkDir + BaseAssemblyPath;
					}

					OutputAssemblyPath = docConfig.SelectSingleNode("//OutputAssembly").InnerXml;
					if (!(OutputAssemblyPath.StartsWith(Path.DirectorySeparatorChar) || OutputAssemblyPath.IndexOf(":")>0))
					{
						OutputAssemblyPath = WorkDir + OutputAssemblyPath;
					}

					XmlNodeList aspectAssemblies = docConfig.SelectNodes("//AspectAssembly");
					if(aspectAssemblies.Count >0)
					{
						AspectAssemblyPaths = new string[aspectAssemblies.Count];

						int i=0;
						foreach(XmlNode assemblyNode in aspectAssemblies)
						{
							AspectAssemblyPaths[i] = assemblyNode.Attributes["path"].InnerXml;
							if (!(AspectAssemblyPaths[i].StartsWith(Path.DirectorySeparatorChar) || AspectAssemblyPaths[i].IndexOf(":")>0))
							{
								AspectAssemblyPaths[i] = WorkDir + AspectAssemblyPaths[i];
							}
							++i;
						}
					}

					Weaver weaver = new Weaver(docConfig);
					if(weaver.DoWeave() == true)
					{
						//Whether delete the temp files after weaving.
						XmlAttribute cleanTempFilesAttr = docConfig.SelectSingleNode("/Configuration").Attributes["cleanTempFiles"];
						// Only the exact text "true" turns cleanup on; a failed weave returns
						// before this check and leaves the temp directory in place.
						if(cleanTempFilesAttr != null && cleanTempFilesAttr.InnerXml == "true")
						{
							MainClass.CleanTempFiles();
						}
					}
					else
					{
						Console.Write("Weaving error!\n\n");
						return;
					}

				}
				else
				{
					Console.Write("Configuration format error!\n\n");
					return;
				}
			}
			else
			{
				Console.Write("Incorrect arguments!\n\n");				
				PrintUsage();
			}
		}
	}
}
