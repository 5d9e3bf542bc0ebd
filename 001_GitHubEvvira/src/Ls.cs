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
};

/// <summary>
/// Position is left out of the JSON, so only doc and options are sent.
/// </summary>
public record GetCompletionsRequest([property: JsonProperty("doc")] Document Document, [property: JsonIgnore] SnapshotPoint? Position = null, [property: JsonProperty("options")] object Options = null);

public record GetPanelCompletionsRequest([property: JsonProperty("doc")] Document Document, [property: JsonProperty("panelId")] string PanelId, [property: JsonProperty("options")] object Options = null);
