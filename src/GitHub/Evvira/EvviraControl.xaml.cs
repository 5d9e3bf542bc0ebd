/*
 * Shows a Visual Studio context menu wherever the mouse button is released over this control. The
 * release point is converted to screen coordinates and passed to the shell's ShowContextMenu,
 * using the command set and menu ID from Constants. The service provider given at construction is
 * used to find the shell service each time the menu is opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GitHub.Evvira;

/// <summary>
/// Interaction logic for EvviraControl.xaml
/// </summary>
public partial class EvviraControl : UserControl
{
    /// <summary>
    /// Queried on every mouse-up for SVsUIShell. If it does not provide an IVsUIShell, no menu is
    /// shown.
    /// </summary>
    private readonly IServiceProvider serviceProvider;

    public EvviraControl(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        this.serviceProvider = serviceProvider;
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Throws unless called on the UI thread, which the shell service call requires.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(OnPreviewMouseUp));

        if (serviceProvider.GetService(typeof(SVsUIShell)) is IVsUIShell shellService)
        {
            // Any exception while building or showing the menu is caught and discarded, so a
            // mouse-up never throws out of this handler.
            try
            {
                var element = (FrameworkElement)sender;
                // GetPosition gives a point relative to the element, and PointToScreen turns it
                // into screen coordinates for ShowContextMenu.
                var pt = element.PointToScreen(e.GetPosition(element));
                POINTS[] pnts = new POINTS[] { new() };
                // POINTS holds 16-bit coordinates, so each value is cast to short.
                pnts[0].x = (short)pt.X;
                pnts[0].y = (short)pt.Y;

                var commandSet = Constants.Commands.CommandSet;
                ErrorHandler.ThrowOnFailure(shellService.ShowContextMenu(
                    0,
                    ref commandSet,
                    Constants.Menus.TextEditorMarginMenu,
                    pnts,
                    null));
            }
            catch (Exception)
            {

            }
        }
    }
}
