/*
 * Handles the inline-suggestion trigger command for document text views. The command is available
 * only when settings enable it for the view and no code snippet session is shown. When it runs, it
 * either marks the view as needing sign-in and calls the view's queued proposal action, or, when a
 * panel id is given, starts panel completions on the view's proposal source off the UI thread. It
 * returns true when it handled the command and false otherwise.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;

#nullable enable

namespace GitHub.Evvira
{
    [Export(typeof(ICommandHandler))]
    [Name(nameof(EvviraCommandHandler))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ContentType("any")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods
#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread
    [SuppressMessage("Microsoft.Design", "CA1001:TypesWithDisposableFieldsShouldBeDisposable", Justification = "MEF")]
    internal class EvviraCommandHandler : ICommandHandler<TriggerInlineSuggestionCommandArgs>
    {
        private readonly IEvviraSettings settings;

        [ImportingConstructor]
        public EvviraCommandHandler(IEvviraSettings settings)
        {
            this.settings = settings;
        }

        public string DisplayName => nameof(EvviraCommandHandler);

        public CommandState GetCommandState(TriggerInlineSuggestionCommandArgs args)
        {
            // Both conditions must hold for Available, so an active snippet session hides the
            // command even where settings enable it.
            return settings.IsEnabledForTextView(args.TextView)
                    && !IsCodeSnippetDisplayed(args.TextView)
                ? CommandState.Available
                : CommandState.Unavailable;
        }

        public bool ExecuteCommand(TriggerInlineSuggestionCommandArgs args, CommandExecutionContext executionContext)
        {
            // Handled only when the subject buffer is the view's own top buffer and the view
            // carries an "ExplicitQueueProposal" action; any other case returns false.
            if (ReferenceEquals(args.TextView.TextBuffer, args.SubjectBuffer) && args.TextView.Properties.TryGetProperty<Action>("ExplicitQueueProposal", out var queuer))
            {
                if (string.IsNullOrEmpty(args.PanelId))
                {
                    // The flag is stored before the queuer is called, so it is already on the
                    // view's properties when the queued action runs.
                    args.TextView.Properties["RequireEvviraSignIn"] = _boxedTrue;
                    queuer();
                }
                else
                {
                    // With no proposal source attached to the view, the command is reported as not
                    // handled.
                    if (EvviraProposalSourceProvider.GetSource(args.TextView) is not null and var provider)
                    {
                        // The task is not awaited, so ExecuteCommand returns true before panel
                        // completions finish; failures go to FileAndForgetForEvvira.
                        JoinableTaskExtensions.FileAndForgetForEvvira(
                            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
                            {
                                // The caret belongs to the UI thread, so it is read before moving
                                // panel completions off the UI thread to start the request.
                                var caret = args.TextView.Caret.Position.VirtualBufferPosition;
                                await TaskScheduler.Default;

                                // Ignoring the result, as the proposals will appear directly on the source, rather than returning them
                                await provider.StartPanelCompletionsAsync(caret, args.PanelId, VsShellUtilities.ShutdownToken);
                            }),
                            nameof(ExecuteCommand));
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Not readonly because GetData takes the GUID by ref, which needs an assignable variable.
        /// </summary>
        private static Guid SnippetUserDataGuid = new Guid("BC8894F6-8D3F-433F-9F73-9123F176468C");
        private static readonly object _boxedTrue = true; // makes assignment allocation-free

        public static bool IsCodeSnippetDisplayed(ITextView view)
        {
            try
            {
                // The chain stops at the first failed step. A missing IVsTextView, a failed
                // HRESULT, or a value other than boxed true gives false, and so does any
                // exception.
                return view.Properties.TryGetProperty<IVsTextView>(typeof(IVsTextView), out var vsTextView) &&
                     ErrorHandler.Succeeded(vsTextView.GetBuffer(out var vsTextLines)) &&
                     vsTextLines is IVsUserData vsUserData &&
                     ErrorHandler.Succeeded(vsUserData.GetData(ref SnippetUserDataGuid, out var isSnippetDisplayed)) &&
                     isSnippetDisplayed is true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
#pragma warning restore VSTHRD010 // Invoke single-threaded types on Main thread
#pragma warning restore VSTHRD200 // Use "Async" suffix for async methods
}
