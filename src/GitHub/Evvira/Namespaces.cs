// Namespaces that files import for parts not in this assembly yet; declared so the imports
// resolve.
namespace GitHub.Evvira.Models
{
}

namespace GitHub.Evvira.Logging
{
}

namespace GitHub.Evvira.Extensions
{
}

namespace GitHub.Evvira.RuntimeInsights
{
}

namespace GitHub.Evvira.Authentication.ContactUs
{
}

// Visual Studio's LSP protocol types, imported by files that use none of them; the assembly is
// not served, and an empty namespace is all the imports need.
namespace Microsoft.VisualStudio.LanguageServer.Protocol
{
}
