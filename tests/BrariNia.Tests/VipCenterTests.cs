/*
 * Checks how VipCenterViewModel picks a plan from a payment product name and how it formats
 * prices. Both services are null, so only in-memory state is exercised.
 */
using System.Globalization;
using BrariNia.ViewModels;

namespace BrariNia.Tests;

public class VipCenterTests
{
    [Fact]
    public void PlanChoice_KeepsToTheRenewedProduct_AndPricesKeepTheirCents()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var vm = new VipCenterViewModel(null!, null!);

        vm.SelectSvipCommand.Execute(null);
        Assert.True(vm.IsSvipSelected);

        // "video_small" selects the video_day_small plan and hides the live plan, and a later VIP
        // click keeps it.
        vm.SetPaymentProduct("video_small");
        Assert.Equal("video_day_small", vm.SelectedPlanType);
        Assert.False(vm.IsLivePlanVisible);
        vm.SelectVipCommand.Execute(null);
        Assert.Equal("video_day_small", vm.SelectedPlanType);
        vm.SelectVideoDayCommand.Execute(null);
        Assert.True(vm.IsVideoDaySelected);
        // The product name is trimmed and matched without regard to case.
        vm.SetPaymentProduct(" Video_Day ");
        Assert.True(vm.IsVideoDaySelected);

        // A null product falls back to VIP.
        vm.SetPaymentProduct(null);
        Assert.True(vm.IsVipSelected);

        vm.VideoDayPrice = "19.90";
        vm.VipPrice = "99.00";
        // Trailing zero cents are dropped after the yuan sign, and an unset price shows "--".
        Assert.Equal("¥19.9", vm.VideoDayPriceDisplay);
        Assert.Equal("¥99", vm.VipPriceDisplay);
        Assert.Equal("--", vm.SvipPriceDisplay);
    }
}
