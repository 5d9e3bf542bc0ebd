/*
 * Hosts a Windows Forms PropertyGrid inside the WPF options dialog so the user edits a settings
 * view model, and moves values between that view model and the settings service found through the
 * component model. Loading refreshes the view model from the service and saving copies five values
 * back. When the service cannot be found, neither does anything.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;

namespace GitHub.Evvira
{
    [Guid(Constants.SettingsOptionPageGuidString)]
    class EvviraOptionPage : UIElementDialogPage, IServiceProvider
    {
        private WindowsFormsHost view;
        private EvviraSettingsViewModel viewModel;

        public EvviraOptionPage()
        {
            this.viewModel = new EvviraSettingsViewModel();
            // The grid edits the view model itself, so changes stay there until
            // SaveSettingsToStorage copies them to the settings service.
            this.view = new WindowsFormsHost
            {
                Child = new PropertyGrid
                {
                    SelectedObject = viewModel,
                }
            };
            this.view.DataContext = this.viewModel;
        }

        protected override UIElement Child => this.view;

        public override void LoadSettingsFromStorage()
        {
            var settings = this.GetEvviraSettings();
            if (settings != null)
            {
                this.viewModel.Refresh(settings);
            }
        }

        public override void SaveSettingsToStorage()
        {
            var settings = this.GetEvviraSettings();
            if (settings != null)
            {
                // Adding a property to the view model also needs a line here, or edits to it are
                // not persisted.
                settings.IsGloballyEnabled = this.viewModel.IsGloballyEnabled;
                settings.UseCompletionSignatures = this.viewModel.UseCompletionSignatures;
                settings.FormatSuggestion = this.viewModel.FormatSuggestion;
                settings.AcceptNonTrustedCertificatesAutomatically = this.viewModel.AcceptNonTrustedCertificatesAutomatically;
                settings.SignInWithDeviceFlow = this.viewModel.SignInWithDeviceFlow;
            }
        }

        /// <summary>
        /// A missing component model or settings export yields null, which the load and save
        /// methods treat as nothing to do.
        /// </summary>
        private IEvviraSettings GetEvviraSettings() => ((IServiceProvider)this).GetService<SComponentModel, IComponentModel>()?.GetService<IEvviraSettings>();

        /// <summary>
        /// Explicit implementation routes the extension-method lookup in GetEvviraSettings through
        /// the dialog page's own service provider.
        /// </summary>
        object IServiceProvider.GetService(Type serviceType) => base.GetService(serviceType);
    }
}
