namespace GitHub.Evvira
{
    internal interface IFeatureFlags
    {
        /// <summary>
        /// Must run on the UI thread, because the IDE's flag service is asked there.
        /// </summary>
        bool IsFeatureEnabled(string featureName, bool defaultValue = false);
    }
}
