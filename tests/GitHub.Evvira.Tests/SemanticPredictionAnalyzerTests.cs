/*
 * Tests the semantic check of one completion against a Roslyn ad hoc workspace. The helper builds
 * a C# document whose caret follows a half-typed "System.Console.Wri" and collects the diagnostics
 * of that unedited text. It then calls the private per-completion step by reflection, passing the
 * caret, completion, document, those diagnostics and the source text.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GitHub.Evvira.Completions;
using GitHub.Evvira.CSharpFilters;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class SemanticPredictionAnalyzerTests
    {
        private const string Before = "class C\n{\n    void M()\n    {\n        System.Console.Wri";
        private const string Text = Before + "\n    }\n}\n";

        /// <summary>
        /// AnalyzeAsync starts on ThreadHelper, which needs WPF; the per-completion step it calls
        /// runs here.
        /// </summary>
        private static async Task<CompletionAnalysisResult> AnalyzeAsync(string completionText)
        {
            var workspace = new AdhocWorkspace();
            // The reference to the assembly that defines object lets core library types bind in
            // the ad hoc project.
            var project = workspace.AddProject("p", LanguageNames.CSharp).AddMetadataReference(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));
            var document = project.AddDocument("a.cs", Text);
            var original = (await document.GetSemanticModelAsync()).GetDiagnostics();
            var caret = new SnapshotPoint(new TextModel(Text).Current, Before.Length);
            // The caret line "        System.Console.Wri" is 26 characters long, so the range
            // covers the line up to the caret. The display text is what follows column 26, for
            // example "teLine(2);".
            var completion = new Completion(completionText, new Range(new Position(4, 0), new Position(4, 26)), completionText.Substring(26), new Position(4, 26), "1");

            // The method is found by its name as a string, so renaming it or changing its
            // parameters breaks this call at run time rather than at compile time.
            var analyze = typeof(SemanticPredictionAnalyzer).GetMethod("AnalyzeCompletionAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            return await (Task<CompletionAnalysisResult>)analyze.Invoke(new SemanticPredictionAnalyzer(), new object[] { caret, completion, document, original, SourceText.From(Text), CancellationToken.None });
        }

        [Fact]
        public async Task TheWholeLineSuggestionReplacesTheCaretLine()
        {
            Assert.Null((await AnalyzeAsync("        System.Console.WriteLine(2);")).Error);
            // A member that Console lacks is reported in the error under its diagnostic id,
            // CS0117.
            Assert.Contains("CS0117", (await AnalyzeAsync("        System.Console.Wrong(2);")).Error);
        }
    }
}
