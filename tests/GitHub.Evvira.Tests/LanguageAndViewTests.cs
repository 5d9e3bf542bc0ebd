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

            Assert.Equal((Constants.LangId.CSharp, LanguageNames.CSharp, false), (csharp.Identifier, csharp.Name, csharp.IsIntelliSenseDisabled));
            Assert.Equal("python", python.Identifier);
            Assert.Equal(("xyz", "text", true), (unknown.Identifier, unknown.Name, unknown.IsIntelliSenseDisabled));
        }

        [Fact]
        public void AViewTakesTheFileOfItsDocumentBufferOrOfASourceBuffer()
        {
            var withFile = new TextModel("x").Buffer;
            var projection = new Mock<IProjectionBuffer>();
            projection.SetupGet(p => p.SourceBuffers).Returns(new[] { new TextModel("y").Buffer, withFile });
            var document = new Mock<ITextDocument>();
            document.SetupGet(d => d.FilePath).Returns("/missing/folder/Form.VB");
            var factory = new Mock<ITextDocumentFactoryService>();
            var found = document.Object;
            factory.Setup(f => f.TryGetTextDocument(withFile, out found)).Returns(true);

            var fileView = View(withFile, factory.Object);
            var projectionView = View(projection.Object, factory.Object);
            var fileLessView = View(new TextModel("z").Buffer, factory.Object);

            Assert.Equal("VB", fileView.FileExtension);
            Assert.Equal("VB", projectionView.FileExtension);
            Assert.Null(fileLessView.FileExtension);
            // Neither is a file on disk, so neither goes to the agent.
            Assert.False(fileView.IsEvviraCompatible);
            Assert.False(fileLessView.IsEvviraCompatible);
        }

        private static ViewInfo View(ITextBuffer documentBuffer, ITextDocumentFactoryService factory)
        {
            var view = new Mock<ITextView>();
            view.SetupGet(v => v.TextDataModel.DocumentBuffer).Returns(documentBuffer);
            return new ViewInfo(view.Object, factory);
        }
    }
}
