/*
 * Settings window; whoever creates it sets its data context.
 */
using System.Windows;

namespace ValbeTro.App.Views;

public partial class SettingsView : Window
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
