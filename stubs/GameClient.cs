// Stand-in for the game client these machines lack: RagexeRE.exe (the game) and its settings
// program Setup.exe. The build writes this one program under both names. It shows the command
// line it was given and the folder it runs in, and ends when it is closed; nothing more.
using System;
using System.IO;
using System.Windows.Forms;

static class GameClient
{
    [STAThread]
    static void Main()
    {
        Form window = new Form { Text = Path.GetFileName(Application.ExecutablePath), Width = 560, Height = 160 };
        window.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Command line: " + Environment.CommandLine + "\r\nFolder: " + Environment.CurrentDirectory,
        });
        Application.Run(window);
    }
}
