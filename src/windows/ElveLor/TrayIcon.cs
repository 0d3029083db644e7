#if WINDOWS
using System.Windows.Forms;

namespace ElveLor;

/// <summary>
/// The notification-area icon run in each user session (ElveLor --tray). Its menu asks the service
/// for a manual sync by writing the trigger file that AgentWorker looks for.
/// </summary>
public static class TrayIcon
{
    public static void Run()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using var icon = new NotifyIcon
        {
            Icon = (Environment.ProcessPath != null ? Icon.ExtractAssociatedIcon(Environment.ProcessPath) : null) ?? SystemIcons.Application,
            Text = "ElveLor",
            ContextMenuStrip = new ContextMenuStrip(),
            Visible = true
        };
        icon.ContextMenuStrip.Items.Add("Manual Sync / Check Updates", null, (_, _) =>
        {
            try
            {
                Directory.CreateDirectory(Program.LogsDir);
                File.WriteAllText(Path.Combine(Program.LogsDir, "force_update.trigger"), DateTime.Now.ToString("O"));
                icon.ShowBalloonTip(3000, "ElveLor", "Sync requested: the agent will send the inventory and check for updates.", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                icon.ShowBalloonTip(3000, "ElveLor", "Sync request failed: " + ex.Message, ToolTipIcon.Error);
            }
        });

        Application.Run();
    }
}
#endif
