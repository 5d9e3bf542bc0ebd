/*
 * Holds the fixed display text for the sign-in info bars, grouped by bar, each with a message and
 * its button labels; the fields are static and not readonly.
 */
namespace GitHub.Evvira.Auth
{
    public static class GoldBarMessages
    {
        /// <summary>
        /// Text for the bar CheckSignInAsync shows when a silent sign-in ends NotSignedIn; its
        /// message also serves as the bar's don't-show-again id.
        /// </summary>
        public static class InitialLoginGithub
        {
            public static string message = "To enable GitHub Evvira, add your GitHub account to Visual Studio";
            public static string action_AddGithubAccount = "Add GitHub Account";
        }

        public static class InitialLoginDeviceFlow
        {
            public static string message = "To enable GitHub Evvira, authorize this extension using GitHub's device flow";
            public static string action_SignInWithDeviceFlow = "Sign in with Device Flow";
        }

        public static class AuthSuccess
        {
            public static string message = "GitHub Evvira is now enabled. Either start typing to receive predictions, or read the documentation";
            public static string action_ReadDocs = "Read the documentation";
        }

        public static class AuthFailure
        {
            public static string message_1 = "GitHub Account";
            public static string message_2 = "does not have a Evvira Subscription.";
            public static string action_SignInWithDiffAccount = "Add a different GitHub Account";
            public static string action_EnableFreeTrial = "Enable free trial";
        }
    }
}
