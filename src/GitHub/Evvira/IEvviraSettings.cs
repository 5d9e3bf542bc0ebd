using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace GitHub.Evvira
{
    /// <summary>
    /// The extension's settings. PropertyChanged names the setting that changed, and
    /// "IsEnabled.&lt;language&gt;" for a language toggle.
    /// </summary>
    public interface IEvviraSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Globally enabled and not switched off for this instance after an agent failure.
        /// </summary>
        bool IsExtensionEnabled { get; }

        bool IsInstanceEnabled { get; }

        bool IsGloballyEnabled { get; set; }

        bool UseCompletionSignatures { get; set; }

        bool AcceptNonTrustedCertificatesAutomatically { get; set; }

        bool SignInWithDeviceFlow { get; set; }

        bool AutoDetectSignInFlow { get; set; }

        FormatOption FormatSuggestion { get; set; }

        DateTimeOffset? LastPressedShortcutDate { get; set; }

        Task<bool> IsSemanticFilteringEnabledAsync();

        Task<bool> IsLineCompletionsDisabledAsync();

        bool IsCompletionOnNewLineDisabled();

        bool IsCompatibleTextView(ITextView view);

        bool IsEnabledForTextView(ITextView view);

        bool IsEnabledForBuffer(ITextBuffer buffer);

        bool IsEnabledForLanguage(string languageId);

        /// <summary>
        /// Returns the new state.
        /// </summary>
        bool ToggleForLanguage(string languageId);

        bool IsEnabledForSolution();

        /// <summary>
        /// Returns the new state; must run on the UI thread.
        /// </summary>
        bool ToggleForSolution();

        bool ShouldShow(string id);

        void DontShowAgain(string id);

        Task DisableCurrentInstanceAsync();
    }
}
