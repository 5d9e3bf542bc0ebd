/*
 * Tests the C# allowlist filter, which rejects a completion when a diagnostic id appears in a
 * scope that does not allow it: the document, the prediction text or the prediction line. Apply
 * passes per-id counts for the document and the line and a list for the prediction. It returns the
 * filter's error, where null means the completion passes.
 */
using System.Collections.Generic;
using GitHub.Evvira.CSharpFilters;
using Microsoft.CodeAnalysis;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class RoslynAllowlistFiltersTests
    {
        private static readonly Completion Completion = new Completion("x", new Range(new Position(0, 0), new Position(0, 0)), "x", new Position(0, 0), "1");

        private static Diagnostic Diagnostic(string id)
            => Microsoft.CodeAnalysis.Diagnostic.Create(new DiagnosticDescriptor(id, "title", "message", "category", DiagnosticSeverity.Error, true), Location.None);

        private static string Apply(Dictionary<string, int> document, List<Diagnostic> withinPrediction, Dictionary<string, int> onLine)
            => new RoslynAllowlistFilters().ApplyFilters(Completion, document, withinPrediction, onLine).Error;

        [Fact]
        public void ADiagnosticOutsideItsScopesAllowlistRejectsTheCompletion()
        {
            // A count of 1 for CS0001 in the document rejects the completion, and the error names
            // both the id and the scope.
            Assert.Contains("CS0001 in document", Apply(new Dictionary<string, int> { ["CS0001"] = 1 }, new List<Diagnostic>(), new Dictionary<string, int>()));
            Assert.Contains("CS0001 on prediction text", Apply(new Dictionary<string, int>(), new List<Diagnostic> { Diagnostic("CS0001") }, new Dictionary<string, int>()));
            // CS1061 may stand in the document but not on the prediction line.
            Assert.Contains("CS1061 on prediction line", Apply(new Dictionary<string, int> { ["CS1061"] = 1 }, new List<Diagnostic>(), new Dictionary<string, int> { ["CS1061"] = 1 }));
        }

        [Fact]
        public void AllowlistedOrUncountedDiagnosticsLetTheCompletionPass()
        {
            // CS0103 twice in the document and CS1002 in the prediction and on its line are
            // allowed there. CS0001 with a count of 0 is not counted, so the error is null.
            Assert.Null(Apply(
                new Dictionary<string, int> { ["CS0103"] = 2, ["CS0001"] = 0 },
                new List<Diagnostic> { Diagnostic("CS1002") },
                new Dictionary<string, int> { ["CS1002"] = 1 }));
        }
    }
}
