/*
 * Code-behind for the account page, which drives an AccountViewModel taken from the app's services
 * through sign-in, registration, password recovery, device and account management, and membership
 * purchase. One of four authentication modes decides which field groups are shown and which
 * view-model call the shared send-code and primary buttons make. Buying a plan renders the order's
 * payment URL as a QR code and starts a single background loop that polls the order every two
 * seconds. That loop is cancelled when the page unloads, on sign-out, or when another plan is
 * bought.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ObnoRa.Core.Models;
using QuabeRix.ViewModels;
using System;

namespace QuabeRix.Pages;

public sealed partial class AccountPage : Page
{
    private readonly AccountViewModel _viewModel;
    /// <summary>
    /// Member names must match the Tag strings of the tab buttons, because both
    /// AuthModeButton_Click and SetAuthMode compare tags against these names.
    /// </summary>
    private enum AuthMode { Code, Password, Register, Recovery }
    private AuthMode _authMode = AuthMode.Password;
    /// <summary>
    /// Holds at most one live polling loop; the previous source is cancelled before a new one is
    /// assigned.
    /// </summary>
    private System.Threading.CancellationTokenSource? _paymentPolling;
    /// <summary>
    /// Order id whose success dialog has already been shown, so one paid order never opens a second
    /// dialog.
    /// </summary>
    private string? _notifiedPaymentOrderId;
    /// <summary>
    /// Set from the navigation parameter and read in Loaded after RestoreAsync, so the scroll
    /// happens only once any restored session is known.
    /// </summary>
    private bool _focusMembershipOnLoaded;

    public AccountPage()
    {
        _viewModel = new AccountViewModel(((App)Application.Current).Services);
        InitializeComponent();
        DataContext = _viewModel;
        // Must follow InitializeComponent, since SetAuthMode touches named controls that exist
        // only after it runs.
        SetAuthMode(AuthMode.Password);
        Loaded += async (_, _) =>
        {
            await _viewModel.RestoreAsync();
            if (_focusMembershipOnLoaded) FocusMembership();
        };
        Unloaded += (_, _) => _paymentPolling?.Cancel();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only a boxed true requests scrolling to the plans; null or any other parameter clears
        // the flag.
        _focusMembershipOnLoaded = e.Parameter is true;
    }

    private void AuthModeButton_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as Button)?.Tag?.ToString();
        // Enum.TryParse is case-sensitive here, so tags that name no member are ignored; a numeric
        // string would still parse.
        if (tag is not null && Enum.TryParse<AuthMode>(tag, out var mode)) SetAuthMode(mode);
    }

    private async void SendAuthCodeButton_Click(object sender, RoutedEventArgs e)
        => await _viewModel.SendCodeAsync(_authMode is AuthMode.Register ? VerificationTarget.Any : VerificationTarget.ExistingUser);

    private async void AuthPrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        var succeeded = _authMode switch
        {
            AuthMode.Code => await _viewModel.SignInWithCodeAsync(),
            AuthMode.Password => await _viewModel.SignInAsync(LoginPassword.Password),
            AuthMode.Register => await _viewModel.RegisterAsync(RegisterPassword.Password, RegisterConfirmation.Password),
            AuthMode.Recovery => await _viewModel.ResetPasswordAsync(ResetPassword.Password, ResetConfirmation.Password),
            _ => false,
        };
        // Queued rather than called directly, so the scroll runs on a later dispatcher pass, after
        // the handler returns. FocusMembership still does nothing if the view model does not
        // report a signed-in user.
        if (succeeded) DispatcherQueue.TryEnqueue(FocusMembership);
    }

    private void SetAuthMode(AuthMode mode)
    {
        _authMode = mode;
        PasswordLoginFields.Visibility = mode == AuthMode.Password ? Visibility.Visible : Visibility.Collapsed;
        // Code fields show in every mode except Password, so Register and Recovery show them
        // together with their own password fields.
        CodeFields.Visibility = mode == AuthMode.Password ? Visibility.Collapsed : Visibility.Visible;
        RegisterPasswordFields.Visibility = mode == AuthMode.Register ? Visibility.Visible : Visibility.Collapsed;
        RecoveryPasswordFields.Visibility = mode == AuthMode.Recovery ? Visibility.Visible : Visibility.Collapsed;
        AuthPrimaryButton.Content = mode switch { AuthMode.Code => "验证码登录", AuthMode.Register => "注册并登录", AuthMode.Recovery => "重置密码并登录", _ => "登录" };
        SendAuthCodeButton.Content = mode == AuthMode.Register ? "发送注册验证码" : "发送验证码";

        foreach (var tabButton in new[] { CodeLoginTab, PasswordLoginTab, RegisterTab, RecoveryTab })
        {
            // The active tab gets the accent brushes. ClearValue on the others drops local values,
            // so they fall back to their style defaults instead of keeping a stale highlight.
            if (string.Equals(tabButton.Tag?.ToString(), mode.ToString(), StringComparison.Ordinal))
            {
                tabButton.Background = (Brush)Application.Current.Resources["ObnoRaBlueBrush"];
                tabButton.Foreground = (Brush)Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"];
            }
            else
            {
                tabButton.ClearValue(Button.BackgroundProperty);
                tabButton.ClearValue(Button.ForegroundProperty);
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack) Frame.GoBack();
        else Frame.Navigate(typeof(HomePage));
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await _viewModel.RefreshMembershipAsync();

    private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
        => await _viewModel.StartTrialAsync();

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Polling and the QR are torn down before signing out, so no order refresh or success
        // dialog can appear for the departing account.
        _paymentPolling?.Cancel();
        PaymentQrImage.Source = null;
        PaymentQrPanel.Visibility = Visibility.Collapsed;
        await _viewModel.SignOutAsync();
        SetAuthMode(AuthMode.Password);
    }

    private async void SendSensitiveCodeButton_Click(object sender, RoutedEventArgs e)
        => await _viewModel.SendSensitiveCodeAsync();

    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        => await _viewModel.ChangePasswordAsync(ChangePassword.Password, ChangeConfirmation.Password);

    private async void RevokeDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        // The current device cannot be revoked from here; buttons without a MembershipDevice tag
        // are ignored.
        if (sender is not Button { Tag: MembershipDevice device } || device.IsCurrent) return;
        var dialog = new ContentDialog
        {
            Title = "解绑这台设备？",
            Content = $"设备“{device.Name}”解绑后需要重新登录并占用一个设备名额。",
            PrimaryButtonText = "确认解绑",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await _viewModel.RevokeDeviceAsync(device.Key);
    }

    private async void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "永久注销账户？",
            Content = "此操作会删除账户并清除本机凭据，无法撤销。只有服务器验证成功后才会执行。",
            PrimaryButtonText = "永久注销",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await _viewModel.DeleteAccountAsync();
    }

    private async void MembershipPlanButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while the view model is busy, so repeated clicks cannot create overlapping
        // orders.
        if (_viewModel.IsBusy || sender is not Button { Tag: MembershipPlan plan }) return;
        // Cleared so a success dialog can show for the new order.
        _notifiedPaymentOrderId = null;
        var order = await _viewModel.CreatePaymentAsync(plan);
        // No QR is drawn unless an order exists and its CodeUrl starts with the expected payment
        // scheme; a null CodeUrl makes the comparison null, which is not true.
        if (order is null || order.CodeUrl?.StartsWith("weixin://wxpay/", StringComparison.Ordinal) != true) return;
        using var generator = new QRCoder.QRCodeGenerator();
        // ECC level Q lets roughly a quarter of the symbol be damaged and still be read;
        // GetGraphic(10) draws each module as 10 pixels.
        using var payload = generator.CreateQrCode(order.CodeUrl, QRCoder.QRCodeGenerator.ECCLevel.Q);
        var qr = new QRCoder.PngByteQRCode(payload);
        var png = qr.GetGraphic(10);
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(stream))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
            // Detaching keeps the in-memory stream open when the writer is disposed at the end of
            // the using block.
            writer.DetachStream();
        }
        // The stream sits at its end after writing, so it is rewound for the bitmap to read the
        // PNG from the first byte.
        stream.Seek(0);
        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        PaymentQrImage.Source = bitmap;
        PaymentQrPanel.Visibility = Visibility.Visible;
        PaymentQrPanel.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions
        {
            AnimationDesired = true,
            VerticalAlignmentRatio = 1.0,
        });
        _paymentPolling?.Cancel();
        _paymentPolling = new System.Threading.CancellationTokenSource();
        // Fire-and-forget: the loop handles its own cancellation, and the button handler returns
        // at once.
        _ = PollPaymentAsync(order.ExpiresAtMs, _paymentPolling.Token);
    }

    private async System.Threading.Tasks.Task PollPaymentAsync(long expiresAtMs, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // Expiry is checked before each two-second wait, so one refresh can happen up to two
            // seconds past expiry. An order expiring 10,000 ms from now gets about five refreshes.
            while (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < expiresAtMs)
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                var order = await _viewModel.RefreshOrderAsync(cancellationToken);
                if (order is { Status: PaymentOrderState.Paid })
                {
                    await ShowPaymentSuccessAsync(order);
                    break;
                }
                // A null result or any state other than Pending (expired, failed, and so on) ends
                // polling without a dialog.
                if (order?.Status != PaymentOrderState.Pending)
                    break;
            }
        }
        catch (OperationCanceledException) { }
    }

    private async System.Threading.Tasks.Task ShowPaymentSuccessAsync(PaymentOrder order)
    {
        // Ordinal id comparison keeps a second report of the same paid order from opening another
        // dialog.
        if (string.Equals(_notifiedPaymentOrderId, order.Id, StringComparison.Ordinal)) return;
        _notifiedPaymentOrderId = order.Id;
        PaymentQrImage.Source = null;
        PaymentQrPanel.Visibility = Visibility.Collapsed;
        var receipt = _viewModel.CreatePaymentSuccessReceipt(order);
        var content = new StackPanel { Spacing = 10, MinWidth = 360 };
        content.Children.Add(new FontIcon
        {
            Glyph = "\uE73E",
            FontSize = 34,
            Foreground = (Brush)Application.Current.Resources["ObnoRaMintBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = "微信支付已确认，会员充值已到账。",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        content.Children.Add(new TextBlock { Text = $"充值套餐：{receipt.PlanTitle}", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = $"支付金额：{receipt.AmountText}", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = $"会员有效期至：{receipt.ExpiresAtText}", TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog
        {
            Title = "会员充值成功",
            Content = content,
            CloseButtonText = "完成",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        await dialog.ShowAsync();
    }

    public void FocusMembership()
    {
        if (!_viewModel.IsSignedIn) return;
        MembershipPlansSection.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions
        {
            AnimationDesired = true,
            VerticalAlignmentRatio = 0.0,
        });
    }
}
