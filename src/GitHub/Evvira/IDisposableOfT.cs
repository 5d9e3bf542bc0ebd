using System;

namespace GitHub.Evvira
{
    /// <summary>
    /// A value whose owner must dispose it, such as a preview text view and the workspace project
    /// behind it.
    /// </summary>
    public interface IDisposable<out T> : IDisposable
    {
        T Value { get; }
    }
}
