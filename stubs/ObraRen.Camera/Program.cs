/*
 * Stand-in for ObraRen Camera, the app that the setup installs, which is not part of this project:
 * it opens one window titled "ObraRen Camera" and does nothing more.
 */
using System;
using System.Windows.Forms;

internal static class ObraRenCamera
{
    [STAThread]
    private static void Main()
    {
        Application.Run(new Form { Text = "ObraRen Camera" });
    }
}
