// Stand-in for the Repop tasks widget, the program that Setup carries and installs as Repop.exe.
// It is only a window titled Repop that stays open until it is closed.
using System.Windows.Forms;

static class Program
{
    static void Main()
    {
        Form f = new Form();
        f.Text = "Repop";
        Application.Run(f);
    }
}
