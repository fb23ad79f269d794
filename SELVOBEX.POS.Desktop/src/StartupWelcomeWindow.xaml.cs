/*
 * A welcome window that only loads its layout, defined in markup, when it is created.
 */
using System.Windows;

namespace SELVOBEX.POS.Desktop;

public partial class StartupWelcomeWindow : Window
{
    public StartupWelcomeWindow()
    {
        InitializeComponent();
    }
}
