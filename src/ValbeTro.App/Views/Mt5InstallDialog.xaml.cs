/*
 * Dialog that closes by setting DialogResult when the view model raises CloseRequested, and loads
 * terminals once shown.
 */
using System.Windows;
using ValbeTro.App.ViewModels;

namespace ValbeTro.App.Views;

public partial class Mt5InstallDialog : Window
{
    public Mt5InstallDialog(Mt5InstallDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += result => DialogResult = result;
        Loaded += async (_, _) => await viewModel.LoadTerminalsCommand.ExecuteAsync(null);
    }
}
