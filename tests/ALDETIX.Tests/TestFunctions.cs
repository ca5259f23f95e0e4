using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    /// <summary>
    /// The Functions folder shipped beside the program, compiled once as Controller compiles it,
    /// and rule templates compiled against it as TryCompile does behind the licence check.
    /// </summary>
    public static class TestFunctions
    {
        public static readonly string ShippedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData", "Functions");

        static readonly Lazy<Assembly> assembly = new Lazy<Assembly>(() =>
        {
            var results = Compiler.Compile(Directory.GetFiles(ShippedPath), null);
            Assert.False(results.Errors.HasErrors);
            return results.CompiledAssembly;
        });

        public static Assembly Assembly { get { return assembly.Value; } }

        public static DataHandlerRuleTemplate CompileRule(GlobalVariableDictionary G, string regEx, string action)
        {
            var template = new DataHandlerRuleTemplate("dh", regEx, action, true);
            template.RegExCompiled = Compiler.EvaluateRegEx(regEx, G, Assembly);
            template.ActionCompiled = Compiler.CompileAction(action, Assembly);
            return template;
        }
    }
}
