using System;
using System.Windows.Forms;

namespace RdpConnector;
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A "--helper" argument with a pipe name runs only the helper and returns before any
        // WinForms setup.
        if (args is ["--helper", var pipe]) { NetworkSession.RunHelperAsync(pipe).GetAwaiter().GetResult(); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(args is ["--preview"]));
    }
}
