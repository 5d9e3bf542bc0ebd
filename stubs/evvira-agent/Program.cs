// Stand-in for the completion agent (service\dist\evvira-agent-win.exe) that the extension starts
// and talks to over stdio; the real agent is not available. It speaks LSP framing, tracks the
// documents it is sent, and suggests the rest of a line from other lines of those documents that
// start with the same text. Sign-in is a plain stand-in: it identifies the account, then answers
// NotAuthorized, never OK, since no subscription can be had here; the extension's own check then
// holds. The completion requests answer for tracked documents without a sign-in check of their own,
// so the completion logic can be tried directly, behind the extension's check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvviraAgent
{
    /// <summary>
    /// Runs the agent loop over the process's standard input and output. Agent.Run reads one
    /// Content-Length framed JSON message at a time and sends messages without an id to
    /// OnNotification. OnNotification keeps each opened document's text and version in a dictionary
    /// keyed by URI and edits the text range by range. All other messages are answered through
    /// OnRequest, and unknown methods get a -32601 error. Each reply is written first, followed by
    /// any panel notifications queued while handling it. getCompletions requests compare the
    /// request's version with the tracked one and return no suggestions when they differ. The loop
    /// ends on exit or when the input runs out, returning 0.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            return new Agent(Console.OpenStandardInput(), Console.OpenStandardOutput()).Run();
        }
    }

    internal class Agent
    {
        private const string VerificationUri = "https://github.com/login/device";
        private static readonly string[] LineBreaks = { "\r\n", "\r", "\n", "\u0085", "\u2028", "\u2029" };

        private readonly Stream _input;
        private readonly Stream _output;
        private readonly Dictionary<string, TrackedDocument> _documents = new Dictionary<string, TrackedDocument>();
        /// <summary>
        /// Notifications that must follow the reply to the request that caused them.
        /// </summary>
        private readonly List<JObject> _pendingNotifications = new List<JObject>();
        private readonly Random _random = new Random();
        private string _user;
        private string _userCode;

        public Agent(Stream input, Stream output)
        {
            _input = input;
            _output = output;
        }

        public int Run()
        {
            JObject message;
            while ((message = ReadMessage()) != null)
            {
                var method = (string)message["method"];
                if (method == "exit")
                {
                    break;
                }

                if (message["id"] == null)
                {
                    OnNotification(method, message["params"] as JObject);
                    continue;
                }

                var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"] };
                try
                {
                    // Service calls come through a proxy with positional arguments: one record in
                    // an array. The LSP handshake sends a named object.
                    var args = message["params"] is JArray positional ? positional.FirstOrDefault() : message["params"];
                    reply["result"] = OnRequest(method, args) ?? JValue.CreateNull();
                }
                catch (MissingMethodException)
                {
                    reply["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found: " + method };
                }

                WriteMessage(reply);
                _pendingNotifications.ForEach(WriteMessage);
                _pendingNotifications.Clear();
            }

            return 0;
        }

        private void OnNotification(string method, JObject args)
        {
            switch (method)
            {
                case "textDocument/didOpen":
                    var item = args["textDocument"];
                    _documents[(string)item["uri"]] = new TrackedDocument((int)item["version"], (string)item["text"]);
                    break;
                case "textDocument/didChange":
                    if (_documents.TryGetValue((string)args["textDocument"]["uri"], out var document))
                    {
                        // Each change is measured against the text left by the changes before it.
                        foreach (var change in args["contentChanges"])
                        {
                            document.Apply(change["range"] as JObject, (string)change["text"]);
                        }

                        document.Version = (int)args["textDocument"]["version"];
                    }

                    break;
                case "textDocument/didClose":
                    _documents.Remove((string)args["textDocument"]["uri"]);
                    break;
            }
        }

        private JToken OnRequest(string method, JToken args)
        {
            switch (method)
            {
                case "initialize":
                    // No text sync capability: the extension sends document changes itself.
                    return new JObject { ["capabilities"] = new JObject(), ["serverInfo"] = new JObject { ["name"] = "evvira-agent stand-in" } };
                case "shutdown":
                    return null;
                case "setEditorInfo":
                    return "OK";
                case "checkStatus":
                    return Status();
                case "signInInitiate":
                    // Never OK, so every flow gets a new code.
                    _userCode = $"{_random.Next(0x10000):X4}-{_random.Next(0x10000):X4}";
                    return new JObject { ["status"] = Status()["status"], ["userCode"] = _userCode, ["verificationUri"] = VerificationUri };
                case "signInConfirm":
                    if (_userCode != null)
                    {
                        _user = Environment.UserName;
                        _userCode = null;
                    }

                    return Status();
                case "signInWithGithubToken":
                    if (!string.IsNullOrEmpty((string)args["githubToken"]))
                    {
                        _user = (string)args["user"] ?? Environment.UserName;
                    }

                    return Status();
                case "signOut":
                    _user = null;
                    return Status();
                case "getCompletions":
                    return Completions(args["doc"] as JObject, cycling: false);
                case "getCompletionsCycling":
                    return Completions(args["doc"] as JObject, cycling: true);
                case "getPanelCompletions":
                    return PanelCompletions(args["doc"] as JObject, (string)args["panelId"]);
                case "notifyShown":
                case "notifyAccepted":
                case "notifyRejected":
                case "telemetryAuthNotifyShown":
                case "telemetryAuthNotifyDismissed":
                case "telemetryNewGitHubLogin":
                case "telemetryGitHubLoginSuccess":
                    return "OK";
                default:
                    throw new MissingMethodException(method);
            }
        }

        /// <summary>
        /// A signed-in account has no subscription here.
        /// </summary>
        private JObject Status() => new JObject { ["status"] = _user == null ? "NotSignedIn" : "NotAuthorized" };

        private JObject Completions(JObject doc, bool cycling)
        {
            var completions = new JArray();
            var result = new JObject { ["completions"] = completions };
            if (!_documents.TryGetValue((string)doc["uri"], out var document))
            {
                return result;
            }

            if (document.Version != (int)doc["version"])
            {
                result["cancellationReason"] = "documentVersionMismatch";
                return result;
            }

            foreach (var candidate in Candidates(doc, document).Take(cycling ? int.MaxValue : 1))
            {
                completions.Add(candidate);
            }

            return result;
        }

        private JObject PanelCompletions(JObject doc, string panelId)
        {
            var solutions = _documents.TryGetValue((string)doc["uri"], out var document)
                ? Candidates(doc, document).ToList()
                : new List<JObject>();
            for (var i = 0; i < solutions.Count; i++)
            {
                var s = solutions[i];
                _pendingNotifications.Add(Notification("PanelSolution", panelId, s["range"], s["text"], s["displayText"], 1.0 / (i + 1), s["uuid"]));
            }

            _pendingNotifications.Add(Notification("PanelSolutionsDone", panelId, "OK"));
            return new JObject { ["solutionCount"] = solutions.Count };
        }

        /// <summary>
        /// Lines that start, after their indentation, with the text before the cursor; the rest of
        /// each is a candidate. Lines of the same document come first, nearest first.
        /// </summary>
        private IEnumerable<JObject> Candidates(JObject doc, TrackedDocument document)
        {
            int lineNumber = (int)doc["position"]["line"];
            int character = (int)doc["position"]["character"];
            var lines = document.Lines();
            if (lineNumber >= lines.Count)
            {
                yield break;
            }

            var line = lines[lineNumber];
            character = Math.Min(character, line.Length);
            var prefix = line.Substring(0, character);
            var suffix = line.Substring(character).Trim();

            // With an IntelliSense item selected, the item's text stands in for the span it replaces.
            if (doc["selectedCompletionInfo"] is JObject selected && (int)selected["range"]["start"]["line"] == lineNumber)
            {
                prefix = line.Substring(0, Math.Min((int)selected["range"]["start"]["character"], line.Length)) + (string)selected["text"];
            }

            var key = prefix.TrimStart();
            if (key.Trim().Length == 0)
            {
                yield break;
            }

            var sources = lines.Select((text, index) => (text, distance: Math.Abs(index - lineNumber) * 2 + (index > lineNumber ? 1 : 0), index))
                .Where(l => l.index != lineNumber)
                .OrderBy(l => l.distance)
                .Select(l => l.text)
                .Concat(_documents.Values.Where(d => d != document).SelectMany(d => d.Lines()));

            var seen = new HashSet<string>();
            foreach (var source in sources)
            {
                var trimmed = source.TrimStart();
                if (trimmed.Length <= key.Length || !trimmed.StartsWith(key, StringComparison.Ordinal))
                {
                    continue;
                }

                var rest = trimmed.Substring(key.Length);
                // Text already after the cursor is not suggested again.
                if (suffix.Length > 0 && rest.EndsWith(suffix, StringComparison.Ordinal))
                {
                    rest = rest.Substring(0, rest.Length - suffix.Length);
                }

                if (rest.Trim().Length == 0 || !seen.Add(rest))
                {
                    continue;
                }

                var position = new JObject { ["line"] = lineNumber, ["character"] = character };
                yield return new JObject
                {
                    ["text"] = prefix + rest,
                    ["range"] = new JObject { ["start"] = new JObject { ["line"] = lineNumber, ["character"] = 0 }, ["end"] = position },
                    ["displayText"] = rest,
                    ["position"] = position,
                    ["uuid"] = Guid.NewGuid().ToString(),
                };
            }
        }

        private static JObject Notification(string method, params object[] args)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JArray.FromObject(args) };
        }

        private JObject ReadMessage()
        {
            int length = -1;
            string header;
            while ((header = ReadHeaderLine()) != null && header.Length > 0)
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    length = int.Parse(header.Substring("Content-Length:".Length).Trim());
                }
            }

            if (header == null || length < 0)
            {
                return null;
            }

            var body = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                if ((n = _input.Read(body, read, length - read)) == 0)
                {
                    return null;
                }
            }

            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private string ReadHeaderLine()
        {
            var line = new StringBuilder();
            int b;
            while ((b = _input.ReadByte()) != -1)
            {
                if (b == '\n')
                {
                    return line.ToString().TrimEnd('\r');
                }

                line.Append((char)b);
            }

            return null;
        }

        private void WriteMessage(JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            _output.Write(header, 0, header.Length);
            _output.Write(body, 0, body.Length);
            _output.Flush();
        }

        private class TrackedDocument
        {
            public TrackedDocument(int version, string text)
            {
                Version = version;
                Text = text;
            }

            public int Version { get; set; }

            public string Text { get; private set; }

            public List<string> Lines() => Text.Split(LineBreaks, StringSplitOptions.None).ToList();

            /// <summary>
            /// Replaces the range, given in lines and characters, with text.
            /// </summary>
            public void Apply(JObject range, string text)
            {
                int start = Offset((int)range["start"]["line"], (int)range["start"]["character"]);
                int end = Offset((int)range["end"]["line"], (int)range["end"]["character"]);
                Text = Text.Substring(0, start) + text + Text.Substring(end);
            }

            private int Offset(int line, int character)
            {
                int offset = 0;
                for (int current = 0; current < line && offset < Text.Length; offset++)
                {
                    // A CR LF pair ends one line, not two.
                    if (Text[offset] == '\r' && offset + 1 < Text.Length && Text[offset + 1] == '\n')
                    {
                        offset++;
                    }

                    if (LineBreaks.Contains(Text[offset].ToString()))
                    {
                        current++;
                    }
                }

                return Math.Min(offset + character, Text.Length);
            }
        }
    }
}
