/*
 * Window that takes the destinations view model as its data context and runs its initialize
 * command once loaded.
 */
using System.Windows;
using ValbeTro.App.ViewModels;

namespace ValbeTro.App.Views;

public partial class DestinationsView : Window
{
    public DestinationsView(DestinationsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.InitializeCommand.ExecuteAsync(null);
    }
}
