/*
 * Tests how a language is picked for a buffer and what a view records about its file.
 * LanguageMapper uses a known content type first and falls back to the file extension. ViewInfo
 * asks the document factory for the path of the view's document buffer, or of a projection's
 * source buffer, and counts as compatible only when that file exists.
 */
using System.IO;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Moq;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class LanguageAndViewTests
    {
        [Fact]
        public void LanguageComesFromTheContentTypeThenTheExtension()
        {
            var mapper = new LanguageMapper();

            var csharp = mapper.GetLanguage(TextModel.ContentType("CSharp").Object, "txt");
            var python = mapper.GetLanguage(TextModel.ContentType("text").Object, "py");
            var unknown = mapper.GetLanguage(TextModel.ContentType("text").Object, "Xyz");

            // The C# content type wins even though the extension is txt.
            Assert.Equal((Constants.LangId.CSharp, LanguageNames.CSharp, false), (csharp.Identifier, csharp.Name, csharp.IsIntelliSenseDisabled));
            Assert.Equal("python", python.Identifier);
            // An unknown extension is lowercased into the identifier, the name falls back to text,
            // and IntelliSense is disabled.
            Assert.Equal(("xyz", "text", true), (unknown.Identifier, unknown.Name, unknown.IsIntelliSenseDisabled));
        }

        [Fact]
        public void AViewTakesTheFileOfItsDocumentBufferOrOfASourceBuffer()
        {
            var withFile = new TextModel("x").Buffer;
            var projection = new Mock<IProjectionBuffer>();
            // The first source buffer has no document, so the extension has to come from the
            // second.
            projection.SetupGet(p => p.SourceBuffers).Returns(new[] { new TextModel("y").Buffer, withFile });
            var factory = new Mock<ITextDocumentFactoryService>();
            Document(factory, withFile, "/missing/folder/Form.VB");

            var fileView = View(withFile, factory.Object);
            var projectionView = View(projection.Object, factory.Object);
            var fileLessView = View(new TextModel("z").Buffer, factory.Object);

            // The extension is kept in its own case without the dot, and the folder need not
            // exist.
            Assert.Equal("VB", fileView.FileExtension);
            Assert.Equal("VB", projectionView.FileExtension);
            Assert.Null(fileLessView.FileExtension);
        }

        [Fact]
        public void OnlyAViewOfAFileOnDiskIsCompatible()
        {
            var onDisk = new TextModel("x").Buffer;
            var missing = new TextModel("y").Buffer;
            var factory = new Mock<ITextDocumentFactoryService>();
            // BufferInfo reads paths the Windows way; on Linux a leading double slash still names
            // the same file and reads as an absolute path there.
            var file = Path.GetTempFileName();
            Document(factory, onDisk, Path.DirectorySeparatorChar == '/' ? "/" + file : file);
            Document(factory, missing, Path.Combine(Path.GetTempPath(), "missing", "a.cs"));

            try
            {
                Assert.True(View(onDisk, factory.Object).IsEvviraCompatible);
                // A path whose file is absent and a buffer with no document both give a view that
                // is not compatible.
                Assert.False(View(missing, factory.Object).IsEvviraCompatible);
                Assert.False(View(new TextModel("z").Buffer, factory.Object).IsEvviraCompatible);
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static void Document(Mock<ITextDocumentFactoryService> factory, ITextBuffer buffer, string filePath)
        {
            var document = new Mock<ITextDocument>();
            document.SetupGet(d => d.FilePath).Returns(filePath);
            var found = document.Object;
            // The factory hands back the document through the out parameter for this buffer only;
            // other buffers get Moq's default of false.
            factory.Setup(f => f.TryGetTextDocument(buffer, out found)).Returns(true);
        }

        private static ViewInfo View(ITextBuffer documentBuffer, ITextDocumentFactoryService factory)
        {
            var view = new Mock<ITextView>();
            // Moq creates the intermediate TextDataModel mock itself for this chained setup.
            view.SetupGet(v => v.TextDataModel.DocumentBuffer).Returns(documentBuffer);
            return new ViewInfo(view.Object, factory);
        }
    }
}
