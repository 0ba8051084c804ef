/*
 * Compiles a CodeDom namespace into an assembly, either in memory or to a file. The namespace is
 * rendered to C# text and helper source from an embedded resource is appended. For file output,
 * assembly attributes carrying the configured versions are prepended. Compiler errors are gathered
 * into one exception.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;

using System.IO;

namespace Sage.Data.Pervasive
{
	/// <summary>
	/// This compiles CodeDom code into a managed assembly
	/// </summary>
	internal class xSQLCompiler
	{
		/// <summary>
		/// Version strings used only when compiling to a file; both default to 1.0.0.0.
		/// </summary>
		string _fileVersion = "1.0.0.0";
		public string FileVersion
		{
			get{ return _fileVersion; }
			set{ _fileVersion = value; }
		}

		string _assemblyVersion = "1.0.0.0";
		public string AssemblyVersion
		{
			get{ return _assemblyVersion; }
			set{ _assemblyVersion = value; }
		}

		public Assembly Compile(CodeNamespace nameSpace, string targetFile)
		{
			// An empty target file selects an in-memory build.
			bool inMemoryCompile = (targetFile.Length == 0);

			CSharpCodeProvider csProvider = new CSharpCodeProvider();
			ICodeGenerator csGenerator = csProvider.CreateGenerator();
			ICodeCompiler csCompiler = csProvider.CreateCompiler();
			StringWriter strWriter = new StringWriter();

			CodeGeneratorOptions codeGenOptions = new CodeGeneratorOptions();
			codeGenOptions.BlankLinesBetweenMembers = false;
			codeGenOptions.BracingStyle = "C";
			csGenerator.GenerateCodeFromNamespace(nameSpace, strWriter, codeGenOptions);
			string fullClass = strWriter.ToString();

			// The helper source is appended to the same compilation unit as the generated class.
			fullClass += GetHelperCode();

			// Each line is prepended, so the using directives added last end up first, ahead of
			// the assembly attributes, as C# requires.
			if (!inMemoryCompile)
			{
				fullClass= "[assembly: AssemblyDelaySign(false)]" + fullClass;
				fullClass= "[assembly: AssemblyKeyFile(\"\")]" + fullClass;
				fullClass= String.Format("[assembly: AssemblyFileVersionAttribute(\"{0}\")]", _fileVersion) + fullClass;
				fullClass= String.Format("[assembly: AssemblyInformationalVersionAttribute(\"{0}\")]", _fileVersion) + fullClass;
				fullClass= String.Format("[assembly: AssemblyVersion(\"{0}\")]", _assemblyVersion) + fullClass;
				fullClass= "[assembly: AssemblyCompany(\"Sage Software, Inc.\")]\r\n" + fullClass;
				fullClass= "[assembly: AssemblyCopyright(\"© 2005 Sage Software, Inc. All rights reserved.\")]" + fullClass;
				fullClass= "[assembly: AssemblyTrademark(\"® 2005 Sage Software, Inc. All rights reserved.\")]" + fullClass;
				fullClass= "[assembly: AssemblyKeyName(\"SolvinorKey\")]\r\n" + fullClass;
				fullClass= "using System.Reflection;\r\nusing System.Runtime.CompilerServices;\r\n\r\n" + fullClass;
			}

			CompilerParameters prms = new CompilerParameters();
			if (inMemoryCompile)
			{
				// In-memory builds still set an output name, and a file with that name is deleted
				// after compiling if it exists.
				prms.OutputAssembly = "garbageassembly.trash";
				prms.GenerateInMemory = true;
			}
			else
			{
				prms.OutputAssembly = targetFile;
				prms.GenerateInMemory = false;
			}
			prms.GenerateExecutable = false;

            // Get the directory where this assembly is located.
			string currPath = System.IO.Path.GetDirectoryName( this.GetType().Assembly.Location );
			// The data bridge assemblies are referenced from this assembly's directory when the
			// interfaces DLL is there; otherwise they are referenced by bare file name for the
			// compiler to resolve.
			if (System.IO.File.Exists(System.IO.Path.Combine(currPath,"tsDataBridgeInterfaces.dll")))
			{
			    prms.ReferencedAssemblies.Add(System.IO.Path.Combine(currPath,"tsDataBridgeInterfaces.dll"));
			    prms.ReferencedAssemblies.Add(System.IO.Path.Combine(currPath,"tsDataBridgeExceptions.dll"));
			    prms.ReferencedAssemblies.Add(System.IO.Path.Combine(currPath,"tsStoredProcedureMetaInfo.dll"));
			}
			else
			{
			    prms.ReferencedAssemblies.Add("tsDataBridgeInterfaces.dll");
			    prms.ReferencedAssemblies.Add("tsDataBridgeExceptions.dll");
			    prms.ReferencedAssemblies.Add("tsStoredProcedureMetaInfo.dll");
			}
            
			prms.ReferencedAssemblies.Add("System.dll");
			prms.ReferencedAssemblies.Add("System.Xml.dll");
			prms.ReferencedAssemblies.Add("System.Data.dll");

			CompilerResults results = csCompiler.CompileAssemblyFromSource(prms, fullClass);

			if (results.Errors.HasErrors)
			{
				string errorMessages = "";
				// Each error becomes one line of number, text, line and column, for example
				// CS1002: ; expected (12,5).
				foreach (CompilerError ce in results.Errors)
				{
					errorMessages += String.Format("{0}: {1} ({2},{3})\n", ce.ErrorNumber, ce.ErrorText, ce.Line, ce.Column);
				}
				throw new xSQLCompilerException("Compiler errors\n" + errorMessages);
			}

			if (System.IO.File.Exists("garbageassembly.trash"))
			{
				System.IO.File.Delete("garbageassembly.trash");
			}

			return results.CompiledAssembly;
		}

		/// <summary>
		/// The helper text is returned verbatim, with no placeholder substitution.
		/// </summary>
		private string GetHelperCode()
		{
			Stream xstream = this.GetType().Assembly.GetManifestResourceStream("xSQL.helperfunctions.cs");
			TextReader reader = new StreamReader( xstream );
			string snippet = reader.ReadToEnd();
			return snippet;
		}

	}
}
