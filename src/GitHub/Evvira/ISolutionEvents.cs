using System;

namespace GitHub.Evvira
{
    /// <summary>
    /// Solution lifetime, each event carrying the solution file. Raised on the UI thread.
    /// </summary>
    internal interface ISolutionEvents
    {
        event EventHandler<string> SolutionOpened;

        event EventHandler<string> SolutionClosing;

        event EventHandler<string> SolutionClosed;
    }

    internal interface ISolutionFileProvider
    {
        /// <summary>
        /// The open solution's file, or null without one. Must run on the UI thread.
        /// </summary>
        string GetSolutionFile();
    }
}
