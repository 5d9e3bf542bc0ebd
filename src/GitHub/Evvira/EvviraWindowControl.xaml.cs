/*
 * Renders the panel's solutions as a stack of bordered text views and forwards clicks and toolbar
 * buttons to the owning EvviraToolWindow. The control keeps no state of its own: it rebuilds the
 * whole list from the window's Solutions on a collection reset or when OnSolutionItemsAdded is
 * called, and re-reads counts and flags from the window on every PropertyChanged.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;

namespace GitHub.Evvira
{
    /// <summary>
    /// The panel's content: one colorized preview per solution, clicked to show it in the editor
    /// and double-clicked to accept it.
    /// </summary>
    public partial class EvviraWindowControl : UserControl
    {
        private readonly EvviraToolWindow _window;

        public EvviraWindowControl(EvviraToolWindow window)
        {
            InitializeComponent();
            _window = window;
            _window.PropertyChanged += (sender, e) => UpdateStatus();
            // Clearing the panel gives no call of its own, only the collection's reset.
            _window.Solutions.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    RefreshSolutions();
                }
            };
            UpdateStatus();
        }

        /// <summary>
        /// Additions do not trigger the collection handler, which reacts only to Reset, so this
        /// rebuild is the path for new items.
        /// </summary>
        internal void OnSolutionItemsAdded()
        {
            RefreshSolutions();
            UpdateStatus();
        }

        private void RefreshSolutions()
        {
            // A preview can have only one parent, so the old borders let go of theirs first.
            foreach (Border border in solutionsPanel.Children)
            {
                border.Child = null;
            }

            solutionsPanel.Children.Clear();
            foreach (var item in _window.Solutions)
            {
                // A view whose value is not an IWpfTextView leaves the border empty rather than
                // failing.
                var border = new Border
                {
                    DataContext = item,
                    Style = (Style)Resources["SolutionBorder"],
                    Child = (item.CompletionTextView.Value as IWpfTextView)?.VisualElement,
                };

                // Preview events, because the embedded text view handles the plain ones.
                border.PreviewMouseLeftButtonDown += (sender, e) => OnSolutionClicked(item, e);
                solutionsPanel.Children.Add(border);
            }
        }

        private void OnSolutionClicked(SolutionItem item, MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSolutionClicked));
            // A ClickCount above 1 is the second press of a double click; the first press has
            // already displayed the item, so accepting always follows a display.
            if (e.ClickCount > 1)
            {
                _window.AcceptSolution(item);
            }
            else
            {
                _window.DisplaySolution(item);
            }
        }

        private void UpdateStatus()
        {
            // Once loading is done, or while the total is still unknown (0), only the loaded count
            // shows; for example, 2 loaded of 5 expected reads "Loading 2 of 5 suggestions", and
            // after the done flag "2 suggestions".
            statusText.Text = _window.DoneSolutionsLoading || _window.SolutionsCount == 0
                ? $"{_window.LoadedSolutions} suggestions"
                : $"Loading {_window.LoadedSolutions} of {_window.SolutionsCount} suggestions";
            progressBar.IsIndeterminate = _window.IsEvviraActive;
            progressBar.Visibility = _window.DoneSolutionsLoading ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnPreviousClick(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnPreviousClick));
            _window.DisplayPreviousSolution();
        }

        private void OnNextClick(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnNextClick));
            _window.DisplayNextSolution();
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnAcceptClick));
            _window.AcceptSelectedSolution();
        }
    }
}
