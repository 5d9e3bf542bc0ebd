using System;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    /// <summary>
    /// A language as the agent and the editor see it. Identifier is the LSP language id, Name the
    /// display name, which for Roslyn's languages is theirs (LanguageNames).
    /// </summary>
    public record Language(string Identifier, string Name, bool IsIntelliSenseDisabled, bool IsBraceSimulationSupported);

    /// <summary>
    /// Finds the language of a document from its content type first and its file extension next.
    /// </summary>
    [Export(typeof(LanguageMapper))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LanguageMapper
    {
        private record Entry(Language Language, string ContentType, params string[] Extensions);

        /// <summary>
        /// Only C# and Visual Basic take proposals while IntelliSense is open; the others hide them
        /// then. Brace simulation needs the language's own brace completion.
        /// </summary>
        private static readonly Entry[] Entries =
        {
            new Entry(new Language(Constants.LangId.CSharp, LanguageNames.CSharp, false, true), Constants.ContentTypes.CSharp, "cs", "csx"),
            new Entry(new Language("vb", LanguageNames.VisualBasic, false, false), "Basic", "vb"),
            new Entry(new Language("fsharp", LanguageNames.FSharp, true, false), "F#", "fs", "fsi", "fsx"),
            new Entry(new Language("cpp", "C++", true, true), "C/C++", "cpp", "cc", "cxx", "c", "h", "hpp"),
            new Entry(new Language("razor", "Razor", true, false), "Razor", "cshtml", "razor"),
            new Entry(new Language("typescript", "TypeScript", true, true), "TypeScript", "ts", "tsx"),
            new Entry(new Language("javascript", "JavaScript", true, true), "JavaScript", "js", "jsx", "mjs"),
            new Entry(new Language("json", "JSON", true, false), "JSON", "json"),
            new Entry(new Language("xml", "XML", true, false), "XML", "xml", "xaml", "csproj", "props", "targets"),
            new Entry(new Language("html", "HTML", true, false), "HTML", "html", "htm"),
            new Entry(new Language("css", "CSS", true, false), "CSS", "css", "scss", "less"),
            new Entry(new Language("python", "Python", true, false), "Python", "py"),
            new Entry(new Language("powershell", "PowerShell", true, false), "PowerShell", "ps1", "psm1"),
            new Entry(new Language("sql", "SQL", true, false), "SQL Server Tools", "sql"),
            new Entry(new Language("markdown", "Markdown", true, false), "markdown", "md"),
            new Entry(new Language("yaml", "YAML", true, false), "YAML", "yml", "yaml"),
        };

        /// <summary>
        /// An unknown language keeps its extension (or "plaintext") as the id and the content
        /// type's name.
        /// </summary>
        public Language GetLanguage(IContentType contentType, string fileExtension)
        {
            var entry = Entries.FirstOrDefault(e => contentType != null && contentType.IsOfType(e.ContentType))
                ?? Entries.FirstOrDefault(e => e.Extensions.Contains(fileExtension ?? string.Empty, StringComparer.OrdinalIgnoreCase));
            if (entry != null)
            {
                return entry.Language;
            }

            var identifier = string.IsNullOrEmpty(fileExtension) ? "plaintext" : fileExtension.ToLowerInvariant();
            return new Language(identifier, contentType?.DisplayName ?? identifier, true, false);
        }
    }
}
