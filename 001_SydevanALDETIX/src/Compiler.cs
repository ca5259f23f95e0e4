/*
 * Turns user-written C# snippets into classes at run time with CodeDOM and runs them. An action
 * body or a pattern-producing expression is wrapped in a uniquely named class deriving from
 * DynamicUser. That class is compiled against the given assembly, this assembly and a fixed set of
 * framework assemblies, and the first type of the result is returned. InstanciateDynamicClass
 * creates that type, converts it to a DynamicBase through its ToDynamicBase method and hands it G,
 * R and S before a method is invoked on it by name. Compile errors are raised as one exception
 * listing each error's line and text.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Sydevan.ALDETIX.Properties;
using Microsoft.CSharp;

namespace Sydevan.ALDETIX
{
    public static class Compiler
    {
        const string DynamicClassName = "DynamicUser";

        /// <summary>
        /// A fresh instance is built on every call, so state set on one dynamic object is not seen
        /// by the next; the method is invoked with no arguments.
        /// </summary>
        public static object InvokeDynamicMethod(string methodName, Type type, GlobalVariableDictionary G, RegExVariableDictionary R, IDataSource S)
        {
            var obj = InstanciateDynamicClass(type, G, R, S);
            return type.InvokeMember(methodName, BindingFlags.InvokeMethod, null, obj, null);
        }

        public static DynamicBase InstanciateDynamicClass(Type dynamicBaseType, GlobalVariableDictionary G, RegExVariableDictionary R, IDataSource S)
        {
            // Needs a public parameterless constructor. ToDynamicBase is reached by reflection
            // because the compiled type is only known at run time.
            var iDynamicUser = Activator.CreateInstance(dynamicBaseType);
            var dynamicBase = (DynamicBase)iDynamicUser.GetType().InvokeMember("ToDynamicBase", BindingFlags.InvokeMethod, null, iDynamicUser, null);
            dynamicBase.G = G;
            dynamicBase.R = R;
            dynamicBase.S = S;
            return dynamicBase;
        }

        /// <summary>
        /// Emits the using lines, then a class in the Sydevan.ALDETIX namespace deriving from
        /// DynamicUser and implementing IAction. Its Action method holds the snippet followed by a
        /// semicolon, which is harmless if the snippet already ends with one.
        /// </summary>
        static string ContructSourceCodeFromAction(string action)
        {
            return ConstructUsingStatements()
                + " namespace Sydevan.ALDETIX \n{\npublic class " + GenerateRandomClassName() + " : " + DynamicClassName + ", IAction\n{\n"
                + ConstructActionMethod(action) + "\n\n}\n}";
        }

        /// <summary>
        /// The snippet must be a single expression, because it is placed after return (string) and
        /// followed by a semicolon. No using lines are added here, so types other than keywords
        /// need full names.
        /// </summary>
        static string ContructSourceCodeFromRegEx(string regEx)
        {
            return "namespace Sydevan.ALDETIX \n{\npublic class " + GenerateRandomClassName() + " : " + DynamicClassName + "\n{\n" + ConstructRegExMethod(regEx) + "\n\n}\n}";
        }

        static string ConstructRegExMethod(string methodBody)
        {
            return "\npublic string RegEx() \n{ return (string) " + methodBody + ";\n}";
        }

        static string ConstructActionMethod(string methodBody)
        {
            return "\npublic void Action() \n{\n" + methodBody + ";\n}";
        }

        static string ConstructUsingStatements()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("using System;");
            sb.AppendLine("using System.Windows.Forms;");
            sb.AppendLine("using System.Collections;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.IO;");
		    sb.AppendLine("using System.Data;");
			sb.AppendLine("using System.Data.SqlClient;");
            sb.AppendLine("using System.Net;");
			sb.AppendLine("using System.Net.Sockets;");
            sb.AppendLine("using System.Linq;");
            sb.AppendLine("using System.Text;");
			sb.AppendLine("using Microsoft.VisualBasic;");
			sb.AppendLine("using System.Diagnostics;");
			sb.AppendLine("using System.Threading;");
            sb.AppendLine();
            return sb.ToString();
        }
        static string[] ConstructCommonAssemblyReferences()
        {
            return new string[] { 
								"System.dll",
								"System.Windows.Forms.dll",
								"System.Data.dll",
								"System.Xml.dll",
								"System.Xml.Linq.dll",
								"System.Core.dll",
								"System.Data.dll",
								"Microsoft.VisualBasic.dll"};
        }

        /// <summary>
        /// Order is caller references, then this assembly's file so generated code can use its
        /// types, then the fixed framework list.
        /// </summary>
        static string[] ConstructAssemblyReferences(string[] assemblyReferences)
        {
            var asmRefs = new List<string>();
            if (assemblyReferences != null)
            {
                asmRefs.AddRange(assemblyReferences);
            }
            asmRefs.Add(Assembly.GetExecutingAssembly().Location);
            asmRefs.AddRange(ConstructCommonAssemblyReferences());
            return asmRefs.ToArray();
        }
        
        /// <summary>
        /// The assembly is written to a file rather than kept only in memory, with debug
        /// information. Temporary files go under the directory named by the TEMP environment
        /// variable and are not kept.
        /// </summary>
        static CompilerParameters ConstructCompilerParameters(string[] assemblyReferences)
        {
            CompilerParameters cParams = new CompilerParameters(ConstructAssemblyReferences(assemblyReferences));

            cParams.GenerateExecutable = false;
            cParams.GenerateInMemory = false;
            cParams.IncludeDebugInformation = true;
           
           cParams.TempFiles = new TempFileCollection(Environment.GetEnvironmentVariable("TEMP"), true);
            cParams.TempFiles.KeepFiles = false;
            return cParams;
        }

        public static CompilerResults Compile(string source, string[] assemblyReferences)
        {

            CodeDomProvider cdp = new CSharpCodeProvider();
            CompilerParameters cParams = ConstructCompilerParameters(assemblyReferences);
            return cdp.CompileAssemblyFromSource(cParams, new[] { source });
        }

        public static CompilerResults Compile(string[] sourceFiles, string[] assemblyReferences)
        {
            CodeDomProvider cdp = CodeDomProvider.CreateProvider("CSharp");
            CompilerParameters cParams = ConstructCompilerParameters(assemblyReferences);
            return cdp.CompileAssemblyFromFile(cParams, sourceFiles);
        }

        public static Type CompileRegEx(string regEx, Assembly assembly)
        {
            return CompileType(ContructSourceCodeFromRegEx(regEx), assembly);
        }

        public static Type CompileAction(string action, Assembly assembly)
        {
            return CompileType(ContructSourceCodeFromAction(action), assembly);
        }

        public static Regex EvaluateRegEx(string regEx, GlobalVariableDictionary G, Assembly assembly)
        {
            // Only G is supplied; R and S are null inside the RegEx snippet.
            var evaluatedStr = (string)InvokeDynamicMethod("RegEx", CompileRegEx(regEx, assembly), G, null,null);
            if (IsValidRegex(evaluatedStr))
            {
                // ExplicitCapture makes only named groups capture, so plain parentheses in the
                // produced pattern only group.
                return new Regex(evaluatedStr, RegexOptions.ExplicitCapture);
            }
			throw new System.Exception(string.Format(Resources.NotAValidRegularExpressionX0,evaluatedStr));
        }

        public static void CompileAPIDestination()
        {
        }

        public static Type CompileType(string source, Assembly assembly)
        {
            return GetTypeFromCompilation(Compile(source, new string[] { assembly.Location }), source);
        }

        public static Type CompileType(string[] sourceFiles)
        {
            return GetTypeFromCompilation(Compile(sourceFiles, null), null);
        }
        private static Type GetTypeFromCompilation(CompilerResults compilerResults, string source)
        {
            if (compilerResults.Errors.Count == 0)
            {
                // Takes the first type in the assembly, which for snippet sources is the single
                // generated class; file compiles depend on the wanted type coming first.
                return compilerResults.CompiledAssembly.GetTypes()[0];
            }
            else
            {
                var errorString = "";
                foreach (CompilerError err in compilerResults.Errors)
                {
                    // Each error becomes a line of the form file(line): text. The file name is
                    // printed only for file compiles, where source is null.
                    errorString += string.Format("{0}({1}): {2}\n", (source == null) ? err.FileName : String.Empty, err.Line, err.ErrorText);
                }
                throw new Exception(string.Format(Resources.CouldNotCompileSourceCodeNNX0NNERRORSNX1, source, errorString));
            }
        }

        static string GenerateRandomClassName()
        {
            Guid g = Guid.NewGuid();
            // A new GUID without dashes gives each compilation its own class name, DynamicClass_
            // followed by 32 hex digits; CreateValidIdentifier escapes the result if it clashed
            // with a keyword.
            return CodeDomProvider.CreateProvider("CSharp").CreateValidIdentifier("DynamicClass_" + g.ToString().Replace("-", ""));
        }

        private static bool IsValidRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return false;
            try
            {
                // Matching against an empty string just forces Regex to parse the pattern. A
                // malformed pattern throws ArgumentException and is reported as invalid; null or
                // empty patterns are rejected before this.
                Regex.Match("", pattern);
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }
    }
}
