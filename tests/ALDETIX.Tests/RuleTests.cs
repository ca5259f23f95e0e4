/*
 * Drives compiled rules directly. A template is compiled against the shipped functions, and its
 * action is created with the same capture dictionary later passed to TryMatch. The tests check the
 * resulting matches, captures, positions and action output. Further tests cover how empty matches
 * advance, how a throwing action stays confined to its own match, the error texts for a broken
 * pattern or snippet, and a function file made from the shipped template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sydevan.ALDETIX.Properties;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    /// <summary>
    /// Rules run as DataHandler runs them; TryCompile itself stops at the licence check here.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The action is created with the same RegExVariableDictionary the caller later passes to
        /// TryMatch, so it reads the captures of the match being handled.
        /// </summary>
        static DataHandlerRule CreateRule(GlobalVariableDictionary G, RegExVariableDictionary R, string regEx, string action)
        {
            var template = TestFunctions.CompileRule(G, regEx, action);
            return new DataHandlerRule(template, template.RegExCompiled, (IAction)Compiler.InstanciateDynamicClass(template.ActionCompiled, G, R, null));
        }

        [Fact]
        public void RuleFiresOncePerMatchAndResumesAfterTheLastMatch()
        {
            var G = new GlobalVariableDictionary();
            G["REG_ITEM"] = @"(?<data>\w+);";
            var R = new RegExVariableDictionary();
            var rule = CreateRule(G, R, @"G[""REG_ITEM""]", @"M.LogActionOutput(""out"", R[""data""].ToString())");

            var matches = new List<DataHandlerRuleMatch>();
            // Positions are absolute: ab; spans 10 to 12 and cd; spans 13 to 15. The trailing e
            // has no semicolon and does not match.
            rule.TryMatch(new DataWindow(10, "ab;cd;e"), R, matches);

            Assert.Equal(new[] { "(10)[ab;](12)", "(13)[cd;](15)" }, matches.Select(m => m.MatchWindow.ToString()));
            Assert.Equal(new[] { "out: ab", "out: cd" }, matches.Select(m => m.TotalActionOutput));
            // After matching, the dictionary holds the captures of the last match.
            Assert.Equal("cd", R["data"]);

            var more = new List<DataHandlerRuleMatch>();
            // The wider window starts at 10 again, but matching resumes after the last end, 15, so
            // only ef; at 16 to 18 fires.
            rule.TryMatch(new DataWindow(10, "ab;cd;ef;"), R, more);

            Assert.Equal("(16)[ef;](18)", more.Single().MatchWindow.ToString());
            Assert.Equal(18, rule.LatestMatchEndPosition);
        }

        [Fact]
        public void PatternMatchingEmptyTextMovesOnAfterEachEmptyMatch()
        {
            var G = new GlobalVariableDictionary();
            var R = new RegExVariableDictionary();
            var rule = CreateRule(G, R, @"@""(?<data>\w*)""", @"M.LogActionOutput(""out"", R[""data""].ToString())");

            var matches = new BoundedMatches();
            rule.TryMatch(new DataWindow(0, "ab cd"), R, matches);

            // The matches are ab at 0, an empty match at 2, cd at 3 and an empty match at the end.
            // After each empty match the search moves on by one character, and BoundedMatches
            // guards this.
            Assert.Equal(new[] { "ab", "", "cd", "" }, matches.Select(m => m.MatchWindow.Data));
        }

        /// <summary>
        /// Fails the test, instead of hanging it, when a rule keeps matching the same text.
        /// </summary>
        sealed class BoundedMatches : System.Collections.ObjectModel.Collection<DataHandlerRuleMatch>
        {
            /// <summary>
            /// Collection.Add goes through InsertItem, so an eleventh match in one call fails the
            /// test.
            /// </summary>
            protected override void InsertItem(int index, DataHandlerRuleMatch item)
            {
                Assert.True(Count < 10, "the rule keeps matching at the same index");
                base.InsertItem(index, item);
            }
        }

        [Fact]
        public void ThrowingActionMarksOnlyItsOwnMatch()
        {
            var G = new GlobalVariableDictionary();
            var R = new RegExVariableDictionary();
            var rule = CreateRule(G, R, @"@""(?<data>\w)""", @"if (R[""data""].ToString() == ""x"") throw new InvalidOperationException(""bad data"")");

            var matches = new List<DataHandlerRuleMatch>();
            rule.TryMatch(new DataWindow(0, "xy"), R, matches);

            // The exception from the x match is stored in that match's ActionError, and matching
            // continues with y.
            Assert.Equal(2, matches.Count);
            Assert.Contains("bad data", matches[0].ActionError);
            Assert.False(matches[1].HasActionError);
        }

        [Fact]
        public void InvalidPatternAndBrokenSnippetReportTheirErrors()
        {
            var G = new GlobalVariableDictionary();
            G["BROKEN"] = "(unclosed";

            // The expression is evaluated against the dictionary first, so the message quotes the
            // resulting pattern text rather than the expression.
            var pattern = Assert.Throws<Exception>(() => Compiler.EvaluateRegEx(@"G[""BROKEN""]", G, TestFunctions.Assembly));
            Assert.Equal(string.Format(Resources.NotAValidRegularExpressionX0, "(unclosed"), pattern.Message);

            var snippet = Assert.Throws<Exception>(() => Compiler.CompileAction("this is not C#", TestFunctions.Assembly));
            Assert.StartsWith("Could not compile source code", snippet.Message);
        }

        [Fact]
        public void TryCompileIsRefusedByTheLicence()
        {
            var template = new DataHandlerRuleTemplate("dh", @"G[""REG_ALL""]", "", true);
            // This only makes sure the unsigned activation exists, which grants 0 for DataHandler.
            var unused = TestLicence.Default;

            Assert.False(template.TryCompile(new GlobalVariableDictionary(), TestFunctions.Assembly));
            Assert.Equal(string.Format(Resources.MaxNumModuleExceeded, "DataHandler", 0), template.Error);
            // Without a functions assembly, Error reports that problem instead of the licence
            // refusal.
            Assert.False(template.TryCompile(new GlobalVariableDictionary(), null));
            Assert.Equal("Functions did not compile to DynamicBase class", template.Error);
        }

        [Fact]
        public void NewFunctionFromTemplateCompilesWithTheShippedFunctions()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aldetix-functions-" + Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(Path.Combine(TestFunctions.ShippedPath, "DynamicBase.cs"), Path.Combine(folder, "DynamicBase.cs"));
            // Every occurrence of FunctionTemplate in the resource text is replaced by Beep,
            // giving a new function file next to DynamicBase.cs.
            File.WriteAllText(Path.Combine(folder, "Beep.cs"), Resources.FunctionTemplate.Replace("FunctionTemplate", "Beep"));

            var results = Compiler.Compile(Directory.GetFiles(folder), null);

            Assert.False(results.Errors.HasErrors);
            Assert.NotNull(results.CompiledAssembly.GetTypes()[0].GetMethod("Beep"));
        }
    }
}
