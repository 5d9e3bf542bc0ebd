using System;
using System.ComponentModel;
using System.IO;
using Microsoft.VisualStudio.Text.Editor;

namespace GitHub.Evvira
{
    /// <summary>
    /// One suggestion row in the panel. Dispose closes CompletionTextView and deletes the file at
    /// FilePath.
    /// </summary>
    public class SolutionItem : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        bool isSelected;

        public SolutionItem(ITextView textView, IDisposable<ITextView> completionTextView, Completion completion, double score, bool isSelected, string filePath)
        {
            TextView = textView;
            CompletionTextView = completionTextView;
            Completion = completion;
            Score = score;
            // No handler can be attached yet, so this assignment never raises PropertyChanged.
            IsSelected = isSelected;
            FilePath = filePath;
        }

        /// <summary>
        /// Gets the text view.
        /// </summary>
        public ITextView TextView { get; }

        /// <summary>
        /// Gets the text view containing the completion.
        /// </summary>
        public IDisposable<ITextView> CompletionTextView { get; }

        /// <summary>
        /// Gets the completion.
        /// </summary>
        public Completion Completion { get; }

        /// <summary>
        /// Gets the completion score.
        /// </summary>
        public double Score { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the item is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // Only a real change notifies, so setting the same value again raises no event.
                if (value != isSelected)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        /// <summary>
        /// Gets the path to the file containing the source for which the completion was generated.
        /// </summary>
        public string FilePath { get; }

        public void Dispose()
        {
            CompletionTextView.Dispose();
            // File.Exists returns false for a null, empty or missing path, so such items skip the
            // delete instead of throwing.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
    }
}
