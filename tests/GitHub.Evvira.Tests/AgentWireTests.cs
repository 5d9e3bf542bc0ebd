/*
 * Checks the JSON exchanged with the agent, using the serializer that StreamJsonRpc's
 * JsonMessageFormatter builds, so property names and enum spellings match the real connection. A
 * request is written and its properties inspected. A response with a cancellation reason is
 * written and read back. A completion reply is read into a response.
 */
using System.IO;
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Xunit;

namespace GitHub.Evvira.Tests
{
    /// <summary>
    /// The JSON the agent sees and sends, through the serializer of the JSON-RPC connection.
    /// </summary>
    public class AgentWireTests
    {
        /// <summary>
        /// Reusing the formatter's serializer instead of a new one keeps the connection's
        /// serializer settings in force.
        /// </summary>
        private static readonly JsonSerializer Serializer = new JsonMessageFormatter().JsonSerializer;

        private static T Read<T>(string json) => Serializer.Deserialize<T>(new JsonTextReader(new StringReader(json)));

        [Fact]
        public void GetCompletionsSendsTheDocumentAndOptionsButNotThePosition()
        {
            var document = new Document("file:///src/a.cs", 3, new Position(2, 15), true, 4, "csharp", "/src/a.cs");
            var caret = new SnapshotPoint(new TextModel("abc").Current, 1);

            var json = JObject.FromObject(new GetCompletionsRequest(document, caret, new { }), Serializer);

            // The snapshot caret given to the request is not written: only doc and options appear,
            // in that order, and the position travels inside doc.
            Assert.Equal(new[] { "doc", "options" }, new[] { ((JProperty)json.First).Name, ((JProperty)json.Last).Name });
            Assert.Equal(2, json.Count);
            Assert.Equal("file:///src/a.cs", (string)json["doc"]["uri"]);
            Assert.Equal(3, (int)json["doc"]["version"]);
            Assert.Equal(15, (int)json["doc"]["position"]["character"]);
        }

        [Fact]
        public void CancellationReasonTravelsUnderItsJsonRpcEnumName()
        {
            var written = JObject.FromObject(new GetCompletionsResponse(new Completion[0], CancellationReason.DocumentVersionMismatch), Serializer);

            // Enum members are written and read as camel-cased strings such as
            // documentVersionMismatch, not as numbers.
            Assert.Equal("documentVersionMismatch", (string)written["cancellationReason"]);
            Assert.Equal(CancellationReason.EvviraNotAvailable, Read<GetCompletionsResponse>("{\"completions\":[],\"cancellationReason\":\"evviraNotAvailable\"}").CancellationReason);
        }

        [Fact]
        public void AGetCompletionsReplyReadsIntoTheResponse()
        {
            var response = Read<GetCompletionsResponse>(
                "{\"completions\":[{\"text\":\"    Console.WriteLine(x);\",\"range\":{\"start\":{\"line\":3,\"character\":0},\"end\":{\"line\":3,\"character\":15}}," +
                "\"displayText\":\"teLine(x);\",\"position\":{\"line\":3,\"character\":15},\"uuid\":\"u1\"}]}");

            var completion = Assert.Single(response.Completions);
            // A reply with no cancellationReason property leaves the reason null.
            Assert.Null(response.CancellationReason);
            Assert.Equal(new Completion("    Console.WriteLine(x);", new Range(new Position(3, 0), new Position(3, 15)), "teLine(x);", new Position(3, 15), "u1"), completion);
        }
    }
}
