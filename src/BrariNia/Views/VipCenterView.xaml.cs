/*
 * Code-behind for the membership view that forwards clicks on the plan cards and the refresh
 * control to the matching view model commands. The load handler fetches data and the unload
 * handler cancels payment polling, so polling does not continue after the view is gone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrariNia.Services;
using BrariNia.ViewModels;

namespace BrariNia.Views;

public partial class VipCenterView : System.Windows.Controls.UserControl
{
    public VipCenterView()
    {
        InitializeComponent();
        // Localization is reapplied each time the view loads.
        Loaded += (_, _) => UiLocalizationService.Apply(this);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Every handler here does nothing when DataContext is not a VipCenterViewModel.
        if (DataContext is VipCenterViewModel vm)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stops payment status polling when the view leaves the visual tree.
        if (DataContext is VipCenterViewModel vm)
            vm.CancelPaymentPolling();
    }

    private void VipCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is VipCenterViewModel vm)
            vm.SelectVipCommand.Execute(null);
    }

    private void SvipCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is VipCenterViewModel vm)
            vm.SelectSvipCommand.Execute(null);
    }

    private void VideoSmallDayCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is VipCenterViewModel vm)
            vm.SelectVideoSmallDayCommand.Execute(null);
    }

    private void VideoDayCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is VipCenterViewModel vm)
            vm.SelectVideoDayCommand.Execute(null);
    }

    private async void Refresh_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is VipCenterViewModel vm)
            await vm.RefreshCommand.ExecuteAsync(null);
    }
}
