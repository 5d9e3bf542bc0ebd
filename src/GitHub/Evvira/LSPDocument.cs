namespace GitHub.Evvira;

/// <summary>
/// The LSP interface DocumentUri.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specifications/specification-current/#uri"/>.
internal record LSPDocument(
    string uri);

/// <summary>
/// The LSP interface VersionedTextDocumentIdentifier.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#versionedTextDocumentIdentifier"/>.
internal record LSPVersionedDocument(
    string uri,
    int version);

/// <summary>
/// The LSP interfaces VersionedTextDocumentIdentifier and TextDocumentItem, combined.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#versionedTextDocumentIdentifier"/>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#textDocumentItem"/>
internal record LSPVersionedDocumentWithContent(
    string uri,
    int version,
    string languageId,
    string text);

/// <summary>
/// The LSP interface TextDocumentContentChangeEvent.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#textDocumentContentChangeEvent"/>
internal record LSPChange(
    LSPRange range,
    int rangeLength,
    string text);

/// <summary>
/// The LSP interface Range.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#range"/>
internal record LSPRange(
    LSPPosition start,
    LSPPosition end);

/// <summary>
/// The LSP interface Position.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#position"/>
internal record LSPPosition(
    int line,
    int character);

/// <summary>
/// The LSP interface WorkspaceFoldersChangeEvent.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#workspaceFoldersChangeEvent"/>
internal record LSPWorkspaceFoldersChangeEvent(LSPWorkspaceFolder[] added, LSPWorkspaceFolder[] removed);

/// <summary>
/// The LSP interface WorkspaceFolder.
/// </summary>
/// <see href="https://microsoft.github.io/language-server-protocol/specification#workspaceFolder"/>
internal record LSPWorkspaceFolder(
    string uri,
    string name);

/// <summary>
/// Similar to LanguageServerConfiguration, but sent to Workspace/DidChangeConfiguration
/// </summary>
/// <see href="./Microsoft.VisualStudio.LanguageServices/Client/LanguageServerConfiguration.cs"/>
internal record LSPConfigurationSettings(
    bool delayCompletions,
    bool filterCompletions,
    bool showEditorCompletions = false,
    bool enableAutoCompletions = true);
