/*
 * Code-behind for the help page, whose tutorial button opens an external documentation web page
 * through the shell's default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace DRANOTRA.Studio.Help;

public partial class HelpPage : Page
{
    public HelpPage()
    {
        InitializeComponent();
    }

    private void OpenTutorial_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://docs.example/documentacao.html")
        {
            UseShellExecute = true,
        });
    }
}
