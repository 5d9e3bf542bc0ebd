/*
 * Runs a Visual Studio tool window that lists alternative completions ("solutions") for one caret
 * position in an editor view. Show starts a request by clearing old items, storing the view, panel
 * id and caret point, and opening the frame. The client manager's PanelSolution and
 * PanelSolutionsDone events are handled on the UI thread; results for any other panel id are
 * dropped, and each new distinct text gets a colorized preview and is pushed to a panel suggestion
 * provider. Selection methods move the IsSelected flag and ask that provider to display or accept
 * a completion. Hiding the frame runs ClearSolutions, which resets the shared request state so
 * late events are ignored.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static GitHub.Evvira.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;

namespace GitHub.Evvira
{
    [Guid(Constants.ToolWindowPaneGuidString)]
    public class EvviraToolWindow : ToolWindowPane, IEvviraWindow, INotifyPropertyChanged, IVsWindowFrameEvents, IVsWindowFrameNotify
    {
        /// <summary>
        /// Closing with NoSave discards the frame without a save prompt; AcceptSolution uses this
        /// after forwarding a choice.
        /// </summary>
        private const uint FrameCloseOptions = (uint)__FRAMECLOSE.FRAMECLOSE_NoSave;

        private readonly PanelSuggestionManager panelSuggestionManager;
        private readonly IEvviraClientManager clientManager;
        /// <summary>
        /// Weak, so the window does not keep the editor view alive; the target is null before Show
        /// and after ClearSolutions, and the handlers treat a missing target as no open request.
        /// </summary>
        private readonly WeakReference<ITextView> textViewReference = new WeakReference<ITextView>(null);

        private ColorizedTextFactory colorizedTextFactory;
        private IEditorCommandHandlerServiceFactory commandHandlerServiceFactory;

        private uint windowFrameEventsCookie;
        private uint windowFrameNotifyCookie;
        /// <summary>
        /// Identifies the current request; solution and done events that carry another panel id are
        /// dropped.
        /// </summary>
        private string panelId;
        /// <summary>
        /// Caret point captured by Show; null means no request is open, and ClearSolutions sets it
        /// back to null.
        /// </summary>
        private SnapshotPoint? position;

        public ObservableCollection<SolutionItem> Solutions { get; } = new ObservableCollection<SolutionItem>();
        /// <summary>
        /// True from Show until the first matching solution or done event; the private setter means
        /// every change raises PropertyChanged by hand.
        /// </summary>
        public bool IsEvviraActive { get; private set; }
        public bool IsVisible { get; private set; }
        /// <summary>
        /// Set by OnActiveFrameChanged and raises no change notification.
        /// </summary>
        public bool IsActivated { get; private set; }

        private int _solutionsCount;
        private int _loadedSolutions;
        private bool _doneSolutionsLoading;

        /// <summary>
        /// First item flagged IsSelected, or null; DisplaySolution keeps at most one item flagged.
        /// </summary>
        public SolutionItem SelectedSolution => Solutions.FirstOrDefault(x => x.IsSelected);

        /// <summary>
        /// Expected total passed to Show; LoadedSolutions counts the items that actually arrived.
        /// Each setter raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public int SolutionsCount
        {
            get { return _solutionsCount; }
            set
            {
                _solutionsCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SolutionsCount)));
            }
        }

        /// <summary>
        /// Raised and lowered together with adds and removals in Solutions, and reset to 0 by
        /// ClearSolutions.
        /// </summary>
        public int LoadedSolutions
        {
            get { return _loadedSolutions; }
            set
            {
                _loadedSolutions = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoadedSolutions)));
            }
        }

        /// <summary>
        /// Set to true only by OnPanelSolutionsDone for the current request; ClearSolutions resets
        /// it to false.
        /// </summary>
        public bool DoneSolutionsLoading
        {
            get { return _doneSolutionsLoading; }
            set
            {
                _doneSolutionsLoading = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DoneSolutionsLoading)));
            }
        }

        /// <summary>
        /// The event handlers stay attached until the window is disposed. Results from requests
        /// the window no longer tracks are filtered out inside the handlers.
        /// </summary>
        public EvviraToolWindow() : base(null)
        {
            Caption = ThisAssembly.Project.Title;
            Content = new EvviraWindowControl(this);

            // The constructor resolves its services through the global provider; the lazily
            // fetched factories below use the pane's own GetService.
            var componentModel = ServiceProvider.GlobalProvider.GetService<SComponentModel, IComponentModel>();
            panelSuggestionManager = componentModel.GetService<PanelSuggestionManager>();
            clientManager = componentModel.GetService<IEvviraClientManager>();
            // Subscribed once per window; Dispose removes both handlers.
            clientManager.PanelSolution += OnPanelSolution;
            clientManager.PanelSolutionsDone += OnPanelSolutionsDone;
        }

        /// <summary>
        /// Registers for frame events from every frame in the shell and for notifications from this
        /// pane's own frame; the cookies are kept so Dispose can unregister them.
        /// </summary>
        protected override void Initialize()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Initialize));

            base.Initialize();

            if (GetService(typeof(SVsUIShell)) is IVsUIShell7 uiShell)
            {
                windowFrameEventsCookie = uiShell.AdviseWindowFrameEvents(this);
            }

            if (Frame is IVsWindowFrame2 frame2)
            {
                frame2.Advise(this, out windowFrameNotifyCookie);
            }
        }

        protected override void Dispose(bool disposing)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Dispose));

            if (disposing)
            {
                // A zero cookie means the shell registration never happened, so there is nothing
                // to unadvise.
                if (windowFrameEventsCookie != 0 && GetService(typeof(SVsUIShell)) is IVsUIShell7 uiShell)
                {
                    uiShell.UnadviseWindowFrameEvents(windowFrameEventsCookie);
                }

                if (Frame is IVsWindowFrame2 frame2)
                {
                    frame2.Unadvise(windowFrameNotifyCookie);
                }

                // The client manager outlives the window, so its events must not keep calling it.
                clientManager.PanelSolution -= OnPanelSolution;
                clientManager.PanelSolutionsDone -= OnPanelSolutionsDone;
            }

            // Runs whether or not disposing is true, so the preview items are released in both
            // cases.
            ClearSolutions();
            base.Dispose(disposing);
        }

        private IEditorCommandHandlerServiceFactory CommandHandlerServiceFactory
        {
            get
            {
                return commandHandlerServiceFactory ??= ((IComponentModel)GetService(typeof(SComponentModel))).GetService<IEditorCommandHandlerServiceFactory>();
            }
        }

        /// <summary>
        /// Resolved from the component model on first use and cached in the field afterwards.
        /// </summary>
        private ColorizedTextFactory ColorizedTextFactory
        {
            get
            {
                return colorizedTextFactory ??= ((IComponentModel)GetService(typeof(SComponentModel))).GetService<ColorizedTextFactory>();
            }
        }

        /// <summary>
        /// Starts a new request. ClearSolutions must come first because it nulls the position and
        /// text view; storing them before it would wipe the new request.
        /// </summary>
        public void Show(ITextView textView, string panelId, int solutionsCount)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Show));

            ClearSolutions();

            this.panelId = panelId;
            // A snapshot point, so later handlers compute line and column against the buffer as it
            // was when the request started.
            this.position = textView.Caret.Position.BufferPosition;
            this.textViewReference.SetTarget(textView);
            SolutionsCount = solutionsCount;

            (Frame as IVsWindowFrame)?.Show();

            // Notification is raised only when the flag actually changes.
            if (!IsEvviraActive)
            {
                IsEvviraActive = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEvviraActive)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPanelSolution(object sender, Solution solution)
        {
            // The handler returns at once and its work is queued as an unawaited task; shared
            // state is read only after switching to the main thread.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

                textViewReference.TryGetTarget(out var textView);

                // No open request, so the result is dropped.
                if (textView == null || panelId == null || position == null)
                {
                    return;
                }

                // A result from a different request than the one Show started is dropped.
                if (solution.PanelId != panelId)
                {
                    return;
                }

                using (Reporting.ReportDuration($"{nameof(EvviraToolWindow)}.{nameof(OnPanelSolution)}"))
                {
                    // The first matching result ends the active state, even if it is later
                    // rejected below.
                    if (IsEvviraActive)
                    {
                        IsEvviraActive = false;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEvviraActive)));
                    }

                    // A hidden panel keeps no items, because hiding already ran ClearSolutions.
                    if (!IsVisible)
                    {
                        return;
                    }

                    // Looks for an item with the same solution id. If its score is higher, the new
                    // result is ignored: existing 0.8 against new 0.5 returns here, while new 0.9
                    // goes on and may replace it further down.
                    var last = Solutions.Where(item => item.Completion.Uuid == solution.SolutionId).FirstOrDefault();

                    if (last != null && last.Score > solution.Score)
                    {
                        return;
                    }

                    var currentPosition = position.Value;
                    var containingLine = currentPosition.GetContainingLine();

                    // Column relative to the line start: a line starting at buffer offset 120 with
                    // the caret at 128 gives col 8.
                    var newPosition = currentPosition.Position;
                    var start = containingLine.Start;
                    var col = newPosition - start;

                    // Since this was a solution requested at a position, which isn't always at the beginning of the text, we need
                    // to grab the parts of the text that will actually be inserted, which will account for any differences in the 
                    // expected text.
                    var newCompletion = EvviraCompletionUtilities.TruncateAndValidateCompletion(currentPosition, null, new Completion(
                        solution.Text,
                        solution.Range,
                        solution.DisplayText,
                        new Position(containingLine.LineNumber, col),
                        solution.SolutionId));

                    // A null result from truncation means nothing is left to show, so no item is
                    // added.
                    if (newCompletion != null)
                    {
                        // Text already shown is not added again, even under another id; in that
                        // case an older item with the same id also stays.
                        var duplicate = Solutions.Where(item => item.Completion.Text == newCompletion.Text).FirstOrDefault();

                        if (duplicate == null)
                        {
                            string filePath;

                            // The preview needs a backing file, so one is created under the evvira-vs folder
                            // next to an .editorconfig that marks it as generated code.
                            {
                                // The folder is created on demand under the user's temp path.
                                var evviraPath = Path.Combine(Path.GetTempPath(), "Github", "evvira-vs");

                                if (!Directory.Exists(evviraPath))
                                {
                                    Directory.CreateDirectory(evviraPath);
                                }

                                var editorConfigPath = Path.Combine(evviraPath, ".editorconfig");

                                // The .editorconfig is written only when it is missing, so later
                                // previews reuse it.
                                if (!File.Exists(editorConfigPath))
                                {
                                    File.WriteAllText(editorConfigPath, @"[*]
                    generated_code = true", Encoding.UTF8);
                                }

                                // A random name gives each preview its own file. The file holds
                                // the full solution.Text, while the preview shows the truncated
                                // text, and the path is handed to the SolutionItem.
                                filePath = Path.Combine(evviraPath, Path.GetRandomFileName());
                                File.WriteAllText(filePath, solution.Text);
                            }

                            // We need to remember the initial whitespace because we need to remove it from proceeding lines
                            // or the formatter will re-indent them again and we end up with double indentation.
                            var initialIndentChars = newCompletion.Text.TakeWhile(c => c == ' ' || c == '\t');
                            // Example: for "    if (x)\n        y();" the prefix is four spaces
                            // and the result is "if (x)\n    y();". Lines that do not begin with
                            // the prefix are kept unchanged.
                            var indentString = string.Concat(initialIndentChars);

                            var newText = new StringBuilder();

                            using var reader = new StringReader(newCompletion.Text);
                            // StringReader splits on \r, \n or \r\n, and AppendLine adds a newline
                            // after every line; the TrimEnd below removes the final one so the
                            // preview has no trailing blank line.
                            for (string line = null; (line = await reader.ReadLineAsync()) != null;)
                            {
                                if (line.StartsWith(indentString))
                                {
                                    line = line.Substring(indentString.Length);
                                }
                                newText.AppendLine(line);
                            }

                            // The source buffer's content type lets the preview colorize the same
                            // way as the editor.
                            var newTextView = ColorizedTextFactory.CreateTextView(
                                newText.ToString().TrimEnd('\r', '\n'),
                                filePath,
                                textView.TextBuffer.ContentType);

                            // The replaced entry is released, removed and uncounted, so
                            // LoadedSolutions stays equal to the number of items.
                            if (last != null)
                            {
                                // The item is disposed before it is removed from the list, so its
                                // resources are released while it is still reachable.
                                last.Dispose();
                                Solutions.Remove(last);
                                LoadedSolutions--;
                            }

                            var item = new SolutionItem(textView, newTextView, newCompletion, solution.Score, false, filePath);

                            // True only when the list is empty before this add, including after
                            // the replaced item was removed, so only that first item is shown
                            // automatically, and only while the panel is visible.
                            var displaySolution = Solutions.Count == 0;
                            Solutions.Add(item);
                            (Content as EvviraWindowControl)?.OnSolutionItemsAdded();
                            LoadedSolutions++;

                            // The provider receives the whole list each time, so its completions
                            // stay in the same order as Solutions.
                            var provider = await panelSuggestionManager.CreateProviderAsync(textView, VsShellUtilities.ShutdownToken);

                            await provider.UpdateCompletions(Solutions.Select(x => x.Completion).ToList(), VsShellUtilities.ShutdownToken);

                            if (displaySolution && IsVisible)
                            {
                                await provider.DisplayCompletionsAsync(VsShellUtilities.ShutdownToken);
                            }
                        }
                    }
                }
            }).FileAndForgetForEvvira($"{nameof(EvviraToolWindow)}.{nameof(OnPanelSolution)}", null);
        }

        private void OnPanelSolutionsDone(object sender, SolutionsDone e)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

                // Only the current request's panel id marks loading as done while a request is
                // open; a late done event from an earlier request is ignored.
                if (e.PanelId != null && e.PanelId == panelId && position.HasValue)
                {
                    using (Reporting.ReportDuration($"{nameof(EvviraToolWindow)}.{nameof(OnPanelSolutionsDone)}"))
                    {
                        if (IsEvviraActive)
                        {
                            IsEvviraActive = false;
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEvviraActive)));
                        }
                        DoneSolutionsLoading = true;
                    }
                }
            }).FileAndForgetForEvvira($"{nameof(EvviraToolWindow)}.{nameof(OnPanelSolutionsDone)}", null);
        }

        /// <summary>
        /// Acceptance is forwarded only while a request is open and the item belongs to the view
        /// being tracked; the frame closes in either case.
        /// </summary>
        public void AcceptSolution(SolutionItem solution)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AcceptSolution));

            textViewReference.TryGetTarget(out var textView);

            if (position != null)
            {
                if (textView == solution.TextView)
                {
                    ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        // The provider is looked up for the item's own view, which the check above
                        // has shown to be the current one.
                        var panelSuggestionProvider = await panelSuggestionManager.CreateProviderAsync(solution.TextView, VsShellUtilities.ShutdownToken);
                        await panelSuggestionProvider.AcceptCompletionAsync(solution.Completion, VsShellUtilities.ShutdownToken);
                    }).FileAndForgetForEvvira($"{nameof(EvviraToolWindow)}.{nameof(AcceptSolution)}", null);
                }
            }


            (Frame as IVsWindowFrame)?.CloseFrame(FrameCloseOptions);
        }

        /// <summary>
        /// Does nothing when no item is selected.
        /// </summary>
        public void AcceptSelectedSolution()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AcceptSelectedSolution));

            if (SelectedSolution != null)
            {
                AcceptSolution(SelectedSolution);
            }
        }

        /// <summary>
        /// The provider shows the item only for the current request, but the selection flag moves
        /// regardless, leaving exactly this item selected.
        /// </summary>
        public void DisplaySolution(SolutionItem solution)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DisplaySolution));

            textViewReference.TryGetTarget(out var textView);

            if (position != null)
            {
                if (textView == solution.TextView)
                {
                    ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        var panelSuggestionProvider = await panelSuggestionManager.CreateProviderAsync(solution.TextView, VsShellUtilities.ShutdownToken);
                        await panelSuggestionProvider.DisplaySelectedCompletionAsync(solution.Completion, VsShellUtilities.ShutdownToken);
                    }).FileAndForgetForEvvira($"{nameof(EvviraToolWindow)}.{nameof(DisplaySolution)}", null);
                }
            }

            // Every other flagged item is cleared first, so SelectedSolution cannot pick a stale
            // item.
            foreach (var x in Solutions.Where(x => x.IsSelected))
            {
                x.IsSelected = false;
            }

            solution.IsSelected = true;
        }

        /// <summary>
        /// Moves the selection one item down without wrapping: with 3 items and index 2 selected,
        /// nextIndex 3 is not below 3, so nothing changes. Without a selection it also does
        /// nothing.
        /// </summary>
        public void DisplayNextSolution()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DisplayNextSolution));

            var selected = Solutions.FirstOrDefault(x => x.IsSelected);
            if (selected != null)
            {
                var selectedIndex = Solutions.IndexOf(selected);
                var nextIndex = selectedIndex + 1;
                if (nextIndex < Solutions.Count)
                {
                    DisplaySolution(Solutions[nextIndex]);
                }
            }
        }

        /// <summary>
        /// A failure while disposing one item is logged and does not stop the rest. Afterwards, the
        /// null position and view make any pending handlers drop their results.
        /// </summary>
        private void ClearSolutions()
        {
            foreach (var solution in Solutions)
            {
                try
                {
                    solution.Dispose();
                }
                catch (Exception e)
                {
                    Reporting.ReportVerboseStatus(() => e.ToString());
                }
            }
            Solutions.Clear();
            LoadedSolutions = 0;
            DoneSolutionsLoading = false;
            position = null;
            textViewReference.SetTarget(null);
        }

        /// <summary>
        /// Moves the selection one item up without wrapping: from index 0, previousIndex is -1 and
        /// nothing changes.
        /// </summary>
        public void DisplayPreviousSolution()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DisplayPreviousSolution));

            var selected = Solutions.FirstOrDefault(x => x.IsSelected);
            if (selected != null)
            {
                var selectedIndex = Solutions.IndexOf(selected);
                var previousIndex = selectedIndex - 1;
                if (previousIndex >= 0)
                {
                    DisplaySolution(Solutions[previousIndex]);
                }
            }
        }

        /// <summary>
        /// Only visibility and activation events are used; creation and destruction need no
        /// handling.
        /// </summary>
        void IVsWindowFrameEvents.OnFrameCreated(IVsWindowFrame frame)
        {
        }

        void IVsWindowFrameEvents.OnFrameDestroyed(IVsWindowFrame frame)
        {
        }

        /// <summary>
        /// This handler is called for every window frame in the shell; only this panel's own frame
        /// becoming hidden clears the panel.
        /// </summary>
        void IVsWindowFrameEvents.OnFrameIsVisibleChanged(IVsWindowFrame frame, bool newIsVisible)
        {
            // These events arrive for every frame in the shell, so any other frame is ignored.
            if (Frame != frame)
            {
                return;
            }

            IsVisible = newIsVisible;
            if (!newIsVisible)
            {
                ClearSolutions();
            }
        }

        void IVsWindowFrameEvents.OnFrameIsOnScreenChanged(IVsWindowFrame frame, bool newIsOnScreen)
        {
        }
        void IVsWindowFrameEvents.OnActiveFrameChanged(IVsWindowFrame oldFrame, IVsWindowFrame newFrame)
        {
            // True only when the newly active frame is this pane's frame; any other change of
            // active frame sets it to false.
            IsActivated = (Frame == newFrame);
        }
        /// <summary>
        /// Each IVsWindowFrameNotify callback accepts the notification with S_OK and does nothing
        /// else.
        /// </summary>
        int IVsWindowFrameNotify.OnShow(int fShow)
        {
            return VSConstants.S_OK;
        }
        int IVsWindowFrameNotify.OnMove()
        {
            return VSConstants.S_OK;
        }
        int IVsWindowFrameNotify.OnSize()
        {
            return VSConstants.S_OK;
        }
        int IVsWindowFrameNotify.OnDockableChange(int fDockable)
        {
            return VSConstants.S_OK;
        }
    }
}
