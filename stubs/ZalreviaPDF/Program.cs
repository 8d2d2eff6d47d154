// Stand-in for Zalrevia PDF itself, which this repository does not hold: the setup installs and
// starts it. Its one window is titled "Zalrevia PDF" followed by the arguments it was started with.
using System;
using System.Windows.Forms;

internal static class Programma
{
    [STAThread]
    static void Main(string[] args)
    {
        Form f = new Form();
        f.Text = ("Zalrevia PDF " + string.Join(" ", args)).Trim();
        Application.Run(f);
    }
}
