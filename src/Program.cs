/*
 * The start: the usual Windows Forms set-up, then the main window until it closes.
 */
namespace Recast;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
