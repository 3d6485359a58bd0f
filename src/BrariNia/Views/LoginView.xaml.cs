/*
 * Copies the text of each password box into the matching LoginViewModel property on every change.
 * PasswordBox.Password is not a dependency property, so it cannot be data-bound, and these
 * handlers carry values one way, from view to model. Each handler first checks that DataContext is
 * a LoginViewModel; with a null or different data context, the edit is silently dropped.
 */
using System.Windows;
using System.Windows.Controls;
using BrariNia.ViewModels;

namespace BrariNia.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void PbLoginPassword_Changed(object sender, RoutedEventArgs e)
    {
        // The pattern match both tests the type and gives a typed reference, so no cast can throw.
        if (DataContext is LoginViewModel vm)
            vm.LoginPassword = PbLoginPassword.Password;
    }

    private void PbResetNewPassword_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.ResetNewPassword = PbResetNewPassword.Password;
    }

    private void PbResetConfirmPassword_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.ResetConfirmPassword = PbResetConfirmPassword.Password;
    }

    private void PbRegPassword_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.RegPassword = PbRegPassword.Password;
    }

    private void PbRegPasswordConfirm_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.RegPasswordConfirm = PbRegPasswordConfirm.Password;
    }
}
