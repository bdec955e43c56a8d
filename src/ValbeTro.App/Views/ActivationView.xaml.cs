/*
 * Window that takes the activation view model as its data context.
 */
using System.Windows;
using ValbeTro.App.ViewModels;

namespace ValbeTro.App.Views;

public partial class ActivationView : Window
{
    public ActivationView(ActivationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
