/*
 * Rewrites the base assembly through its ilml XML. It disassembles the base and loads each aspect
 * assembly's ilml, copying into the base the TypeReference elements that the aspects need. It then
 * applies the configuration's advices in order and assembles the changed XML into the output
 * assembly. Weave pairs pointcut targets with aspect elements and dispatches on the advice name:
 * Introduce copies whole elements, while every inline advice ends in Insert, which relabels,
 * reindexes and splices an aspect method's locals, instructions and handlers into a base method.
 * All edits go to the one shared baseIlml document.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection.Emit;
using System.Xml;
using Ilml;
using Rail.Reflect;

namespace AspectWeaver
{
	/// <summary>
	/// Weaves the advices of a verified configuration into the base assembly: the element that an
	/// advice's Code selects in an aspect assembly's ilml goes where its Pointcut selects in the base's.
	/// </summary>
	public class Weaver
	{
		private const string GetContextInfoSignature = "System.String AspectWeaver.Aspects.Aspect::GetContextInfo()";
		private const string GetArgumentsSignature = "System.Object[] AspectWeaver.Aspects.Aspect::GetArguments()";

		/// <summary>
		/// The verified configuration, read for its AspectAssembly elements and its Advices.
		/// </summary>
		private XmlDocument config;
		private XmlDocument baseIlml;
		/// <summary>
		/// Aspect ilml documents keyed by uniqueName; a key that is not present reads back as null
		/// in Weave.
		/// </summary>
		private Hashtable aspectIlmlDocs = new Hashtable();
		/// <summary>
		/// Counts Insert calls so each splice gets its own prefix (AW1_, AW2_, …), keeping labels
		/// apart when one method receives the same aspect code twice.
		/// </summary>
		private int insertions;

		public Weaver(XmlDocument config)
		{
			this.config = config;
		}

		/// <summary>
		/// Returns true once the output is written. Any exception on the way, a duplicate
		/// uniqueName rejected by Hashtable.Add included, is printed and gives false, and nothing
		/// is assembled.
		/// </summary>
		public bool DoWeave()
		{
			try
			{
				IIlmlParser ilmlParser = IlmlParserFactory.GetParser();
				baseIlml = new XmlDocument();
				// Every selection and edit made by Weave works on this document, so it is loaded
				// before any advice runs.
				baseIlml.Load(ilmlParser.Disassemble(new FileInfo(MainClass.BaseAssemblyPath)));

				//The aspect assemblies' ilml, as the ConfigurationVerifier left it in the temp dir.
				foreach (XmlNode assemblyNode in config.SelectNodes("//AspectAssembly"))
				{
					string uniqueName = assemblyNode.Attributes["uniqueName"].InnerXml;
					XmlDocument ilmlDoc = new XmlDocument();
					// With no resolver, loading fetches no external DTD or entity.
					ilmlDoc.XmlResolver = null;
					ilmlDoc.Load(MainClass.WorkDir + MainClass.TEMP_DIR + Path.DirectorySeparatorChar + uniqueName + ".ilml.xml");
					aspectIlmlDocs.Add(uniqueName, ilmlDoc);

					//The types that the aspects' code takes from other assemblies.
					foreach (XmlElement typeRef in ilmlDoc.DocumentElement.SelectNodes("TypeReference"))
					{
						// A reference is copied only when the base has none with the same
						// fullName, so two aspects that need one outside type add it once; when
						// assembling, TypeAdapter.GetType finds the types that spliced code names
						// among these elements.
						if (baseIlml.DocumentElement.SelectSingleNode("TypeReference[@fullName='" + typeRef.GetAttribute("fullName") + "']") == null)
						{
							// ImportNode makes a deep copy that baseIlml owns; an element from
							// another document cannot be appended as it is.
							baseIlml.DocumentElement.AppendChild(baseIlml.ImportNode(typeRef, true));
						}
					}
				}

				// Advices run in document order, each seeing the edits of the ones before it; for
				// example, a method added by an earlier Introduce can be selected by a later
				// pointcut.
				foreach (XmlElement advice in config.SelectNodes("/Configuration/Advices/*"))
				{
					Weave(advice);
				}

				// The logs are saved before assembling, so they survive an exception thrown by
				// Assemble.
				Logger.SaveIlml(baseIlml);
				Logger.SaveWeaving();
				Logger.SaveWarnings();

				FileInfo output = new FileInfo(MainClass.OutputAssemblyPath);
				// Creates the output folder if it is missing; Create does nothing when the folder
				// exists.
				output.Directory.Create();
				ilmlParser.Assemble(baseIlml, output);
				return true;
			}
			catch (Exception e)
			{
				Console.Write(e.ToString() + "\n\n");
				return false;
			}
		}

		private void Weave(XmlElement advice)
		{
			// The advice needs Pointcut and Code children; a missing one is null here, and the
			// resulting exception ends in DoWeave's catch.
			string targetXPath = advice["Pointcut"].GetAttribute("targetXPath");
			XmlElement code = advice["Code"];
			XmlDocument aspectDoc = (XmlDocument)aspectIlmlDocs[code.GetAttribute("aspectAssemblyUniqueName")];
			if (aspectDoc == null)
			{
				throw new Exception("No aspect assembly is named '" + code.GetAttribute("aspectAssemblyUniqueName") + "'");
			}
			// Both lists are snapshots, so nodes that this advice inserts never become new targets
			// or aspects during the loop.
			ArrayList targets = Select(baseIlml, targetXPath);
			ArrayList aspects = Select(aspectDoc, code.GetAttribute("aspectXPath"));
			// If both lists are empty, the warning names the target xpath; either way nothing is
			// woven.
			if (targets.Count == 0 || aspects.Count == 0)
			{
				Logger.LogWarning(string.Format("{0}: nothing matches '{1}'\n", advice.Name,
					targets.Count == 0 ? targetXPath : code.GetAttribute("aspectXPath")));
				return;
			}

			// Every target gets every aspect: 2 targets and 3 aspects give 6 weavings and 6 log
			// entries.
			foreach (XmlElement target in targets)
			{
				foreach (XmlElement aspect in aspects)
				{
					switch (advice.Name)
					{
						case "Introduce":
							Introduce(target, aspect);
							break;
						case "InlineAtStart":
							InlineAtStart(target, aspect);
							break;
						case "InlineBeforeReturn":
							InlineBeforeReturn(target, aspect);
							break;
						case "AroundBody":
							// The start is done first, then every ret; each Insert gets its own
							// prefix.
							InlineAtStart(target, aspect);
							InlineBeforeReturn(target, aspect);
							break;
						case "BeforeMethodCall":
						case "BeforeConstructorCall":
							// Here the target is the callee rather than a method to edit; the
							// calls to it are searched across the whole base.
							InlineAtCalls(target, aspect, true);
							break;
						case "AfterMethodCall":
						case "AfterConstructorCall":
							InlineAtCalls(target, aspect, false);
							break;
						default:
							// An unknown name aborts the whole weave, and the edits of earlier
							// advices are lost because nothing is assembled.
							throw new Exception("Unknown advice " + advice.Name);
					}
					Logger.Log(advice, Describe(target), Describe(aspect));
				}
			}
		}

		/// <summary>
		/// Copies the aspect element into the target: a type into a module, a member into a type,
		/// its signatures naming the target type. What the target already has stays.
		/// </summary>
		private void Introduce(XmlElement target, XmlElement aspect)
		{
			XmlElement copy = (XmlElement)baseIlml.ImportNode(aspect, true);
			if (aspect.LocalName != "Type")
			{
				// Only the copied element's own attributes are rewritten, not its children's. With
				// aspect type Asp.Log and target Base.Foo, "System.Void Asp.Log::Trace()" becomes
				// "System.Void Base.Foo::Trace()".
				string aspectType = ((XmlElement)aspect.ParentNode).GetAttribute("fullName") + "::";
				foreach (XmlAttribute attribute in copy.Attributes)
				{
					attribute.Value = attribute.Value.Replace(aspectType, target.GetAttribute("fullName") + "::");
				}
			}
			foreach (XmlNode node in target.ChildNodes)
			{
				// A duplicate has the same element name and the same Describe key, compared after
				// the rewrite, so a member whose signature the target already has is not added.
				if (node.LocalName == copy.LocalName && Describe((XmlElement)node) == Describe(copy))
				{
					Logger.LogWarning(string.Format("Introduce: {0} has {1} already\n", Describe(target), Describe(copy)));
					return;
				}
			}
			target.AppendChild(copy);
		}

		private void InlineAtStart(XmlElement method, XmlElement aspect)
		{
			// Insert runs without takeLabel, so method entry falls into the aspect code while
			// branches to this instruction's label still go past it.
			XmlElement first = (XmlElement)method.SelectSingleNode("Instruction");
			if (first == null)
			{
				Logger.LogWarning(string.Format("{0} has no code\n", Describe(method)));
				return;
			}
			Insert(method, aspect, first, false);
		}

		private void InlineBeforeReturn(XmlElement method, XmlElement aspect)
		{
			// Each ret gets its own copy of the code: a method with three rets gets three splices.
			// A method with no ret is left unchanged, with no warning.
			foreach (XmlElement ret in Select(method, "Instruction[@opCode='ret']"))
			{
				Insert(method, aspect, ret, true);
			}
		}

		/// <summary>
		/// Inserts the aspect's code before or after every call of the callee, in any method of the base.
		/// </summary>
		private void InlineAtCalls(XmlElement callee, XmlElement aspect, bool before)
		{
			int count = 0;
			// A snapshot of every call, callvirt and newobj in the base, so calls inside aspect
			// code that this loop splices in are not visited again.
			foreach (XmlElement call in Select(baseIlml, "//Instruction[@opCode='call' or @opCode='callvirt' or @opCode='newobj']"))
			{
				// The operand must equal the callee's signature as an exact string.
				if (call.GetAttribute("operand") == callee.GetAttribute("signature"))
				{
					XmlElement method = (XmlElement)call.ParentNode;
					if (before)
					{
						// Taking the label means branches that aimed at the call now run the
						// aspect code first.
						Insert(method, aspect, call, true);
					}
					else
					{
						// The next instruction keeps its label, so only the fall-through from the
						// call runs the code, and branches to that instruction go past it.
						Insert(method, aspect, (XmlElement)call.SelectSingleNode("following-sibling::Instruction"), false);
					}
					++count;
				}
			}
			if (count == 0)
			{
				Logger.LogWarning(string.Format("Nothing calls {0}\n", Describe(callee)));
			}
		}

		/// <summary>
		/// Inserts the aspect method's code before the instruction 'at' of the method: with fresh labels,
		/// every ret a branch to 'at', its locals after the method's, its exception handlers before the
		/// method's (they are the inner ones). With takeLabel, what branched to 'at' reaches the code first.
		/// </summary>
		private void Insert(XmlElement method, XmlElement aspect, XmlElement at, bool takeLabel)
		{
			// For example, the fourth insertion uses "AW4_", and the aspect label IL_0003 becomes
			// AW4_IL_0003.
			string prefix = "AW" + (++insertions) + "_";
			if (takeLabel)
			{
				// The nop inherits at's old label, so anything that branched to at reaches the
				// nop, falls into the aspect code and then reaches at under its new label, which
				// is the bare prefix.
				method.InsertBefore(NewInstruction(at.GetAttribute("label"), OpCodes.Nop.Name, null), at);
				at.SetAttribute("label", prefix);
			}
			// Aspect rets branch to end, and aspect handlers' empty labels point to it.
			string end = at.GetAttribute("label");

			// For example, a method with 3 locals turns aspect local 0 into 3 and local 1 into 4.
			int localOffset = method.SelectNodes("Local").Count;
			XmlNode firstInstruction = method.SelectSingleNode("Instruction");
			foreach (XmlElement local in aspect.SelectNodes("Local"))
			{
				XmlElement copy = (XmlElement)baseIlml.ImportNode(local, true);
				copy.SetAttribute("index", (int.Parse(local.GetAttribute("index")) + localOffset).ToString());
				// Inserting before the first Instruction keeps the locals ahead of the code and
				// after the method's own locals, in the aspect's order.
				method.InsertBefore(copy, firstInstruction);
			}

			foreach (XmlElement instruction in aspect.SelectNodes("Instruction"))
			{
				foreach (XmlElement copy in CopyInstruction(instruction, prefix, localOffset, end, method))
				{
					// Each copy goes just ahead of at, and so after the previous copy, which keeps
					// the aspect's order.
					method.InsertBefore(copy, at);
				}
			}

			XmlNode firstException = method.SelectSingleNode("Exception");
			foreach (XmlElement exception in aspect.SelectNodes("Exception"))
			{
				XmlElement copy = (XmlElement)baseIlml.ImportNode(exception, true);
				foreach (XmlAttribute label in copy.Attributes)
				{
					if (label.Name != "kind" && label.Name != "catchType")
					{
						// An empty label meant the end of the aspect method, which here is at; any
						// other label is prefixed, so "IL_0004" becomes "AW4_IL_0004".
						label.Value = label.Value == "" ? end : prefix + label.Value;
					}
				}
				// When the method has no Exception, firstException is null and InsertBefore
				// appends.
				method.InsertBefore(copy, firstException);
			}
		}

		/// <summary>
		/// An aspect instruction as it lands in the method. Aspect.GetContextInfo() becomes the method's
		/// signature, Aspect.GetArguments() its arguments.
		/// </summary>
		private XmlElement[] CopyInstruction(XmlElement instruction, string prefix, int localOffset, string end, XmlElement method)
		{
			// This is the same prefix that Insert gives the branch operands, so prefixed branches
			// find these labels.
			string label = prefix + instruction.GetAttribute("label");
			string operand = instruction.GetAttribute("operand");
			OpCode opCode = OpCodesList.GetOpCode(instruction.GetAttribute("opCode"));
			if (opCode == OpCodes.Ret)
			{
				// The ret's label is kept on the br, so branches that aimed at the ret still land
				// on it.
				return new XmlElement[] { NewInstruction(label, OpCodes.Br.Name, end) };
			}
			if (operand == GetContextInfoSignature)
			{
				return new XmlElement[] { NewInstruction(label, OpCodes.Ldstr.Name, method.GetAttribute("signature")) };
			}
			if (operand == GetArgumentsSignature)
			{
				// The first generated instruction takes the call's label, so jumps to the call
				// land at the start of the sequence.
				return GetArguments(label, method);
			}

			XmlElement copy = (XmlElement)baseIlml.ImportNode(instruction, true);
			copy.SetAttribute("label", label);
			if (opCode.OperandType == OperandType.InlineBrTarget || opCode.OperandType == OperandType.InlineSwitch)
			{
				// A switch operand "L1,L2" with prefix AW2_ becomes "AW2_L1,AW2_L2".
				copy.SetAttribute("operand", prefix + operand.Replace(",", "," + prefix));
			}
			else if (opCode.OperandType == OperandType.InlineVar && opCode.Name.IndexOf("loc") >= 0)
			{
				// Only opcodes with "loc" in their name are shifted, so argument indexes stay;
				// with an offset of 3, ldloc 1 becomes ldloc 3+1=4.
				copy.SetAttribute("operand", (int.Parse(operand) + localOffset).ToString());
			}
			return new XmlElement[] { copy };
		}

		/// <summary>
		/// A new object[] of the method's arguments, this excluded, each boxed: box leaves a reference as it is.
		/// </summary>
		private XmlElement[] GetArguments(string label, XmlElement method)
		{
			XmlNodeList parameters = method.SelectNodes("Parameter");
			// An instance method has this at argument 0, so parameter i is loaded as ldarg i+1.
			int first = method.GetAttribute("isHasThis") == "True" ? 1 : 0;
			ArrayList code = new ArrayList();
			// Two parameters give ldc.i4 2 and newarr, then five instructions each, 12 in all,
			// labeled label, label_1 … label_11.
			code.Add(NewInstruction(label, OpCodes.Ldc_I4.Name, parameters.Count.ToString()));
			code.Add(NewInstruction(label + "_" + code.Count, OpCodes.Newarr.Name, "System.Object"));
			for (int i = 0; i < parameters.Count; ++i)
			{
				// dup keeps a reference to the array under the one that stelem.ref consumes, so
				// the filled array is what remains on the stack.
				code.Add(NewInstruction(label + "_" + code.Count, OpCodes.Dup.Name, null));
				code.Add(NewInstruction(label + "_" + code.Count, OpCodes.Ldc_I4.Name, i.ToString()));
				code.Add(NewInstruction(label + "_" + code.Count, OpCodes.Ldarg.Name, (i + first).ToString()));
				code.Add(NewInstruction(label + "_" + code.Count, OpCodes.Box.Name, ((XmlElement)parameters[i]).GetAttribute("type")));
				code.Add(NewInstruction(label + "_" + code.Count, OpCodes.Stelem_Ref.Name, null));
			}
			return (XmlElement[])code.ToArray(typeof(XmlElement));
		}

		private XmlElement NewInstruction(string label, string opCode, string operand)
		{
			XmlElement instruction = baseIlml.CreateElement("Instruction");
			instruction.SetAttribute("label", label);
			instruction.SetAttribute("opCode", opCode);
			// Operand-less opcodes such as nop, dup and stelem.ref get no operand attribute.
			if (operand != null)
			{
				instruction.SetAttribute("operand", operand);
			}
			return instruction;
		}

		/// <summary>
		/// The nodes that the xpath selects, taken before the document changes.
		/// </summary>
		private static ArrayList Select(XmlNode node, string xpath)
		{
			// Callers insert nodes while they iterate; copying into an ArrayList fixes the set of
			// nodes first.
			ArrayList nodes = new ArrayList();
			foreach (XmlNode n in node.SelectNodes(xpath))
			{
				nodes.Add(n);
			}
			return nodes;
		}

		private static string Describe(XmlElement element)
		{
			// The first of these attributes present wins; with none, the element name, such as
			// "Instruction", is used.
			foreach (string name in new string[] { "signature", "fullName", "name" })
			{
				if (element.HasAttribute(name))
				{
					return element.GetAttribute(name);
				}
			}
			return element.Name;
		}
	}
}
