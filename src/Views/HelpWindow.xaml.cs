/*
 * Window with no behavior beyond loading its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;


namespace Evnoro.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }
}
