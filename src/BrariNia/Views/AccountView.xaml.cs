/*
 * Copies each password box's text into the account view model whenever that box changes, provided
 * the DataContext is an AccountViewModel.
 */
using System.Windows.Controls;

namespace BrariNia.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
    }

    private void PbNewPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.AccountViewModel vm)
            vm.NewPassword = PbNewPassword.Password;
    }

    private void PbConfirmPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.AccountViewModel vm)
            vm.ConfirmPassword = PbConfirmPassword.Password;
    }
}
