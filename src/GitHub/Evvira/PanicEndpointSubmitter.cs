using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using StreamJsonRpc.Protocol;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GitHub.Evvira
{
    /// <summary>
    /// Posts a panic request to the Evvira telemetry endpoint
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(PanicEndpointSubmitter))]
    internal class PanicEndpointSubmitter
    {
        private readonly IEditorVersionProvider editorVersionProvider;
        private readonly Func<string> determineWindowsVersionFunc;
        private readonly Func<string> determineMachineIdFunc;
        private readonly Func<string, Task<HttpResponseMessage>> postToEndpointFunc;
        /// <summary>
        /// One client for the whole process so connections are reused across posts; it is static,
        /// so the test constructor's post function is the only way to avoid it.
        /// </summary>
        private static readonly HttpClient http = new();

        [ImportingConstructor]
        public PanicEndpointSubmitter(IEditorVersionProvider editorVersionProvider)
        {
            this.editorVersionProvider = editorVersionProvider;
            // Bound as delegates so the test constructor can swap each step without touching the
            // request-building logic.
            this.determineWindowsVersionFunc = GetWindowsVersion;
            this.determineMachineIdFunc = DetermineUniqueMachineId;
            this.postToEndpointFunc = PostToEndpointAsync;
        }

        /// <summary>
        /// Constructor for testing purposes with custom providers
        /// </summary>
        /// <param name="versionProvider">A custom version provider</param>
        /// <param name="determineWindowsVersionFunc">The function to call to get the version of Windows</param>
        /// <param name="determineMachineId">The function to call to get the machine ID</param>
        /// <param name="postToEndpoint">The function to call to post to the endpoint</param>
        public PanicEndpointSubmitter(
           IEditorVersionProvider versionProvider,
           Func<string> determineWindowsVersionFunc,
           Func<string> determineMachineId,
           Func<string, Task<HttpResponseMessage>> postToEndpoint)
        {
            editorVersionProvider = versionProvider;
            this.determineWindowsVersionFunc = determineWindowsVersionFunc;
            determineMachineIdFunc = determineMachineId;
            this.postToEndpointFunc = postToEndpoint;
        }

        /// <summary>
        /// Post to the Evvira telemetry endpoint for the panic webhook
        /// </summary>
        /// <param name="channel">The channel to post on</param>
        /// <param name="entityName">The name of the event to record</param>
        /// <param name="message">The message that is to accompany the event</param>
        /// <returns>A tasks that represents the HTTP response from the endpoint</returns>
        public async Task<HttpResponseMessage> PostToPanicEndpointAsync(TelemetryChannel channel, string entityName, string message)
        {
            // A null editor version is reported as "unknown" rather than omitted from the payload.
            string editorVersion = await editorVersionProvider.GetEditorVersionAsync() ?? "unknown";
            string pluginVersion = ThisAssembly.AssemblyFileVersion;
            // Round-trip UTC stamp with milliseconds and a literal Z, for example
            // "2024-05-01T09:30:15.123Z"; the invariant culture keeps the separators and the
            // Gregorian year whatever the user's culture.
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            string machineId = this.determineMachineIdFunc();
            string sessionId = PanicEndpointSubmitter.SessionId;
            string ver = this.determineWindowsVersionFunc();

            // Experimental instances are tagged "dev"; any other run sends an empty build type.
            string buildType = Diagnostics.Reporting.IsDevEnvExperimentalInstance ? "dev" : "";

            // Machine and session ids are written under both the client_ and common_vscode names,
            // so both field sets carry the same values.
            var exceptionData = new ExceptionData(Array.Empty<string>(), new Properties()
            {
                evvira_buildType = buildType,
                editor_version = editorVersion,
                editor_plugin_version = pluginVersion,

                // Client context
                client_machineid = machineId,
                client_sessionid = sessionId,
                common_platformversion = ver,

                common_extversion = pluginVersion,
                common_vscodemachineid = machineId,
                common_vscodesessionid = sessionId,

                // Populate rest of properties with exception data
                origin = entityName,
                message = message,
            });

            var telemetry = new Telemetry(channel, timestamp, exceptionData);
            string payload = JsonSerializer.Serialize(telemetry);
            // The response is returned undisposed; the caller owns it and must dispose it.
            return await postToEndpointFunc(payload);
        }

        /// <summary>
        /// Perform the post to the endpoint
        /// </summary>
        /// <param name="payload">The payload to post</param>
        /// <returns>A task that represents the HTTP Response returned from posting</returns>
        protected async Task<HttpResponseMessage> PostToEndpointAsync(string payload)
        {
            const string requestUri = "https://telemetry.example/telemetry";

            // Transport failures surface as exceptions from this await; a non-success status code
            // does not throw.
            return await http.PostAsync(requestUri, new StringContent(payload, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Gets the session ID used for the lifetime of the extension. Note that the session ID will be the same for all editors for a given instance.
        /// </summary>
        public static string SessionId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Get the Windows version as a string. Do not include the full OS version string, which may include other
        /// environment information.
        /// 
        /// For example, "10.0.19045", not "Microsoft Windows NT 10.0.19045.0"
        /// </summary>
        /// <returns>The string of the user's windows version without the additional "Microsoft Windows NT"</returns>
        public virtual string GetWindowsVersion()
        {
            var osVersion = Environment.OSVersion;
            var version = osVersion.Version;
            // Revision is dropped on purpose; version 10.0.19045.0 yields "10.0.19045".
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Determines a semi-unique machine ID for telemetry purposes.  This is a sha256 hash of the first
        /// physical address available so is consistent, but does not expose any actual PII.
        /// </summary>
        /// <returns>A Semi-unique machined ID for the users computer</returns>
        public string DetermineUniqueMachineId()
        {
            // Takes the first interface that is up, so the id changes if interface order or state
            // changes; with none up the hash is of "unknown", shared by all such machines.
            string physicalAddress = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(x => x.OperationalStatus == OperationalStatus.Up)?
                .GetPhysicalAddress()
                .ToString() ?? "unknown";

            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] sourceBytes = Encoding.UTF8.GetBytes(physicalAddress);
                byte[] hashBytes = sha256Hash.ComputeHash(sourceBytes);
                // Hex without dashes: 32 hash bytes give a 64-character uppercase string.
                return BitConverter.ToString(hashBytes).Replace("-", "");
            }
        }
    }
}
