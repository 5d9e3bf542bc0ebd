using System;
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json;

namespace GitHub.Evvira;

public record EvviraProposedEdit(SnapshotSpan Span, string ReplacementText);

/// <summary>
/// With no JsonProperty, these lowercase parameter names are the JSON field names as written.
/// </summary>
public record NotifyShownParam(string uuid);

public record NotifyAcceptedParam(string uuid);

public record NotifyRejectedParam(string[] uuids);

public record TelemetryAuthNotifyShownParam([property: JsonProperty("authSource")] string authSource);

public record TelemetryNewGitHubLoginParam([property: JsonProperty("authSource")] string authSource, [property: JsonProperty("authType")] string authType);

public record TelemetryGitHubLoginSuccessParam([property: JsonProperty("authType")] string authType);

public record GithubTokenParam(string githubToken, string user);

public record GenericParam([property: JsonProperty("options")] object Options = null)
{
    /// <summary>
    /// Shared instance with null options; positional record properties are init-only, so it cannot
    /// be altered.
    /// </summary>
    public static readonly GenericParam Empty = new GenericParam();
}

/// <summary>
/// Position is left out of the JSON, so only doc and options are sent.
/// </summary>
public record GetCompletionsRequest([property: JsonProperty("doc")] Document Document, [property: JsonIgnore] SnapshotPoint? Position = null, [property: JsonProperty("options")] object Options = null);

public record GetPanelCompletionsRequest([property: JsonProperty("doc")] Document Document, [property: JsonProperty("panelId")] string PanelId, [property: JsonProperty("options")] object Options = null);

/// <summary>
/// Zero-based line and character, as LSP counts them.
/// </summary>
public record Position([property: JsonProperty("line")] int Line, [property: JsonProperty("character")] int Character);

public record Range([property: JsonProperty("start")] Position Start, [property: JsonProperty("end")] Position End);

/// <summary>
/// The IntelliSense item shown at the caret: the agent completes the text as if Text replaced
/// Range, since the editor commits the item before inserting the suggestion.
/// </summary>
public record SelectedCompletionInfo([property: JsonProperty("text")] string Text, [property: JsonProperty("range")] Range Range);

/// <summary>
/// The document as the agent tracks it: Version must equal the version sent in the last
/// didOpen or didChange, or the agent answers with a version mismatch.
/// </summary>
public record Document(
    [property: JsonProperty("uri")] string Uri,
    [property: JsonProperty("version")] int Version,
    [property: JsonProperty("position")] Position Position,
    [property: JsonProperty("insertSpaces")] bool InsertSpaces,
    [property: JsonProperty("tabSize")] int TabSize,
    [property: JsonProperty("languageId")] string LanguageId,
    [property: JsonProperty("path")] string Path,
    [property: JsonProperty("selectedCompletionInfo")] SelectedCompletionInfo SelectedCompletionInfo = null,
    [property: JsonProperty("tooltipSignature")] string TooltipSignature = null);

/// <summary>
/// Text is the whole line as it reads with the suggestion, Range the part of the document it
/// replaces, and DisplayText what is inserted at Position.
/// </summary>
public record Completion(
    [property: JsonProperty("text")] string Text,
    [property: JsonProperty("range")] Range Range,
    [property: JsonProperty("displayText")] string DisplayText,
    [property: JsonProperty("position")] Position Position,
    [property: JsonProperty("uuid")] string Uuid);

/// <summary>
/// The reason travels under its JsonRpcEnum name, which differs from the member name.
/// </summary>
public record GetCompletionsResponse(
    [property: JsonProperty("completions")] Completion[] Completions,
    [property: JsonProperty("cancellationReason"), JsonConverter(typeof(JsonRpcEnumConverter))] CancellationReason? CancellationReason = null);

/// <summary>
/// The solutions themselves follow as PanelSolution notifications.
/// </summary>
public record GetPanelCompletionsResponse([property: JsonProperty("solutionCount")] int SolutionCount);

/// <summary>
/// Built from the PanelSolution notification's positional arguments, not read as an object.
/// </summary>
public record Solution(string PanelId, string SolutionId, string Text, Range Range, string DisplayText, double Score);

public record SolutionsDone(string PanelId, string Status);

public record AuthStatusResponse([property: JsonProperty("status")] AuthStatus Status);

/// <summary>
/// Status is OK when the agent is already signed in; otherwise the user enters UserCode at
/// VerificationUri before signInConfirm.
/// </summary>
public record SignInResponse(
    [property: JsonProperty("status")] AuthStatus Status,
    [property: JsonProperty("userCode")] string UserCode = null,
    [property: JsonProperty("verificationUri")] string VerificationUri = null);

/// <summary>
/// Read from the statusNotification name, case-insensitively.
/// </summary>
public enum ProgressStatus
{
    Begin,
    Report,
    End,
    Warning,
    Error,
    Inactive,
}

public record ProgressNotification(ProgressStatus Status, string Message);

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

public record LogNotification(LogLevel Level, string Message, string MetadataStr, string[] Extra);

/// <summary>
/// RejectUnauthorized is null when there are no settings to ask.
/// </summary>
public record NetworkProxySettings([property: JsonProperty("host")] string Host, [property: JsonProperty("port")] int Port, [property: JsonProperty("rejectUnauthorized")] bool? RejectUnauthorized);

public record NameVersion([property: JsonProperty("name")] string Name, [property: JsonProperty("version")] string Version);

public record SetEditorInfoRequest(
    [property: JsonProperty("editorInfo")] NameVersion EditorInfo,
    [property: JsonProperty("editorPluginInfo")] NameVersion EditorPluginInfo,
    [property: JsonProperty("networkProxy")] NetworkProxySettings NetworkProxy = null);
