/*
 * Immutable record holding a sign-in's AuthStatus and whether it was cancelled.
 */
namespace GitHub.Evvira
{
    /// <summary>
    /// Cancelled defaults to false when omitted.
    /// </summary>
    public record SignInResult(AuthStatus Status, bool Cancelled = false);
}
