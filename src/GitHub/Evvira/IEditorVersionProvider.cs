using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GitHub.Evvira
{
    internal interface IEditorVersionProvider
    {
        /// <summary>
        /// The running Visual Studio version, such as "17.8.34330.188", or null when the shell
        /// does not tell.
        /// </summary>
        Task<string> GetEditorVersionAsync();
    }

    [Export(typeof(IEditorVersionProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class EditorVersionProvider : IEditorVersionProvider
    {
        private readonly IAsyncServiceProvider _serviceProvider;

        [ImportingConstructor]
        public EditorVersionProvider([Import(typeof(SAsyncServiceProvider))] IAsyncServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<string> GetEditorVersionAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            // The release version reads like "17.8.34330.188 D17.8"; the agent wants the number only.
            if (await _serviceProvider.GetServiceAsync(typeof(SVsShell)) is IVsShell shell
                && ErrorHandler.Succeeded(shell.GetProperty((int)__VSSPROPID5.VSSPROPID_ReleaseVersion, out var value)) && value is string version)
            {
                return version.Split(' ')[0];
            }

            return null;
        }
    }
}
