/*
 * A modal prompt for one line of text. The constructor sets the title, message and a preselected
 * default, OK or Cancel closes it through DialogResult, and afterwards InputText reads the box.
 */
using System.Windows;

namespace Evnoro.Views;

public partial class InputDialog : Window
{
    public string InputText => TxtInput.Text;

    public InputDialog(string title, string message, string defaultValue = "")
    {
        InitializeComponent();
        Title         = title;
        LblMessage.Text = message;
        TxtInput.Text   = defaultValue;
        TxtInput.SelectAll();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)  => DialogResult = true;
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
