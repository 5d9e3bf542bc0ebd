// Stand-in for Visual Studio's internal interop services (Microsoft.Internal.VisualStudio.Interop),
// which only the IDE provides. Service identifiers and the interface the extension calls, with no
// behaviour: the shell answers for them inside Visual Studio, where the real assembly loads.
using System.Runtime.InteropServices;

namespace Microsoft.Internal.VisualStudio.Shell.Interop
{
    /// <summary>
    /// The IDE's sign-in dialog.
    /// </summary>
    [Guid("A4D9B5EB-3A1C-4D5B-8E0E-6E3B1F0C6D21")]
    public interface SVsProductKeyDialogLauncher
    {
    }

    [Guid("5C1F0B9D-6E0A-4C7E-9D3B-2A8E4F7C1B32")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsProductKeyDialogLauncher
    {
        void LaunchProductKeyDialog(object options);
    }

    /// <summary>
    /// The IDE's feature-flag service; the extension calls its IsFeatureEnabled by reflection.
    /// </summary>
    [Guid("D8E6F2A4-7B3C-4E1D-A5F9-0C2B6E8D4A43")]
    public interface SVsFeatureFlags
    {
    }
}
