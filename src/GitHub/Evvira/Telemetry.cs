namespace GitHub.Evvira
{
    /// <summary>
    /// Standard reports leave the message out; only the secure channel carries it.
    /// </summary>
    public enum TelemetryChannel
    {
        Standard,
        Secure,
    }

    /// <summary>
    /// The panic report as posted: lowercase names are the JSON names.
    /// </summary>
    internal record Telemetry(TelemetryChannel channel, string time, ExceptionData data);

    internal record ExceptionData(string[] exceptions, Properties properties);

    internal class Properties
    {
        public string evvira_buildType { get; set; }
        public string editor_version { get; set; }
        public string editor_plugin_version { get; set; }
        public string client_machineid { get; set; }
        public string client_sessionid { get; set; }
        public string common_platformversion { get; set; }
        public string common_extversion { get; set; }
        public string common_vscodemachineid { get; set; }
        public string common_vscodesessionid { get; set; }
        public string origin { get; set; }
        public string message { get; set; }
    }
}
