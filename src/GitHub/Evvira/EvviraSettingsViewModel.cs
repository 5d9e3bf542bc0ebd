/*
 * Exposes extension settings as a property-grid-style model, where the Category, DisplayName,
 * Description and DefaultValue attributes supply grouping and labels. Refresh pulls current values
 * from an IEvviraSettings source and raises PropertyChanged only for the properties whose value
 * differs. The property setters raise nothing, so bound views learn of changes only through
 * Refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GitHub.Evvira
{
    class EvviraSettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// DefaultValue is only metadata for designers and does not set the value, so
        /// IsGloballyEnabled starts as false until Refresh copies a value in.
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Globally")]
        [DefaultValue(true)]
        public bool IsGloballyEnabled { get; set; }

        [Category("General")]
        [DisplayName("Use Signature Tooltips")]
        [DefaultValue(false)]
        public bool UseCompletionSignatures { get; set; }

        [Category("General")]
        [DisplayName("Accept non-trusted certificates automatically")]
        [Description("Accept non-trusted certificates automatically")]
        [DefaultValue(false)]
        public bool AcceptNonTrustedCertificatesAutomatically { get; set; }

        [Category("Fomatting")]
        [DisplayName("Format")]
        [Description("How to format an accepted suggestion")]
        [DefaultValue(FormatOption.Selection)]
        public FormatOption FormatSuggestion { get; set; }

        [Category("General")]
        [DisplayName("Sign in with Device Flow")]
        [Description("Sign in with Device Flow. Requires VS restart.")]
        [DefaultValue(false)]
        public bool SignInWithDeviceFlow { get; set; }

        /// <summary>
        /// Each property is compared and then copied, so a refresh where only FormatSuggestion
        /// differs raises exactly one event. A second call with the same settings raises none. A
        /// null settings argument throws on the first comparison.
        /// </summary>
        public void Refresh(IEvviraSettings settings)
        {
            // Patch up properties that have changed
            if (IsGloballyEnabled != settings.IsGloballyEnabled)
            {
                IsGloballyEnabled = settings.IsGloballyEnabled;
                OnPropertyChanged(nameof(IsGloballyEnabled));
            }

            if (UseCompletionSignatures != settings.UseCompletionSignatures)
            {
                UseCompletionSignatures = settings.UseCompletionSignatures;
                OnPropertyChanged(nameof(UseCompletionSignatures));
            }

            if (FormatSuggestion != settings.FormatSuggestion)
            {
                FormatSuggestion = settings.FormatSuggestion;
                OnPropertyChanged(nameof(FormatSuggestion));
            }

            if (AcceptNonTrustedCertificatesAutomatically != settings.AcceptNonTrustedCertificatesAutomatically)
            {
                AcceptNonTrustedCertificatesAutomatically = settings.AcceptNonTrustedCertificatesAutomatically;
                OnPropertyChanged(nameof(AcceptNonTrustedCertificatesAutomatically));
            }

            if (SignInWithDeviceFlow != settings.SignInWithDeviceFlow)
            {
                SignInWithDeviceFlow = settings.SignInWithDeviceFlow;
                OnPropertyChanged(nameof(SignInWithDeviceFlow));
            }
        }

        void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, the null-conditional skips the call, and the assignment in
            // Refresh still takes effect.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
