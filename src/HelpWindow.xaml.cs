/*
 * Shows a help window whose close button ends the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace NotaryRecorder;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }
    

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
