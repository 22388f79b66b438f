/*
 * Gates access to the app by letting the user enter a subscription key, continue an existing trial
 * or subscription, or open the pricing page; the caller reads Allowed after the window closes. The
 * constructor stores an AccessState, and ApplyState sets the labels and buttons from it once.
 * Activation sends the key to LicenseService. On success it persists the key through LicenseGate
 * and closes with Allowed set; otherwise it shows feedback. _busy blocks a second activation while
 * a check is pending.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using EthernetBridgeConnector.Licensing;
using System.Diagnostics;
using System.Threading;

namespace EthernetBridgeConnector;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Set only in the constructor, so the layout from ApplyState never changes afterwards.
    /// </summary>
    private AccessState _state;
    private bool _busy;

    /// <summary>
    /// Stays false unless one of the click handlers grants access before closing.
    /// </summary>
    public bool Allowed { get; private set; }

    /// <summary>
    /// Defaults to no access, so only activating or buying can lead anywhere.
    /// </summary>
    public ActivationWindow() : this(new AccessState
    {
        Kind = AccessKind.None,
        Notice = "Activate a subscription to continue."
    })
    { }

    public ActivationWindow(AccessState state)
    {
        _state = state;
        InitializeComponent();
        ApplyState();
    }

    private void ApplyState()
    {
        LblStatus.Text = _state.StatusLine;
        // Only the None state uses the error color that SetFeedback also uses.
        LblStatus.Foreground = _state.Kind == AccessKind.None
            ? new SolidColorBrush(Color.Parse("#B91C1C"))
            : new SolidColorBrush(Color.Parse("#1E3A8A"));

        if (!string.IsNullOrWhiteSpace(_state.Notice))
        {
            NoticeBox.IsVisible = true;
            LblNotice.Text = _state.Notice;
        }
        else
        {
            NoticeBox.IsVisible = false;
        }

        bool trialOption = _state.Kind == AccessKind.Trial;
        BtnContinueTrial.IsVisible = trialOption;
        // Days round up with a floor of 1, so 2.1 days shows 3 and 0.2 days shows 1, never 0.
        BtnContinueTrial.Content = trialOption && _state.Trial != null
            ? $"Continue trial · {Math.Max(1, (int)Math.Ceiling(_state.Trial.Remaining.TotalDays))} day(s) left"
            : "Continue trial";

        // A subscription reuses the trial button as a plain Continue and overrides the hiding done
        // above.
        if (_state.Kind == AccessKind.Subscription)
        {
            BtnContinueTrial.IsVisible = true;
            BtnContinueTrial.Content = "Continue";
            LblStatus.Text = _state.StatusLine;
        }
    }

    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var key = TxtKey.Text?.Trim() ?? "";
        if (key.Length == 0)
        {
            SetFeedback("Enter your subscription key.", error: true);
            return;
        }

        SetBusy(true);
        SetFeedback("Checking key…", error: false);

        // ConfigureAwait(true) resumes on the UI thread, which the control updates below require.
        var result = await LicenseService.ValidateAsync(key, default(CancellationToken)).ConfigureAwait(true);
        if (result.Valid)
        {
            // The key is saved before Close, so the window never closes with access granted but
            // nothing stored.
            LicenseGate.PersistValid(key, result);
            Allowed = true;
            SetFeedback("Activated.", error: false);
            Close();
            return;
        }

        // Busy is cleared only on failure; on success the window has already closed.
        SetBusy(false);
        SetFeedback(result.NetworkError
            ? "No internet connection. Check your network and try again."
            : (result.Message ?? "Invalid subscription key."),
            error: true);
    }

    private void OnContinueTrialClick(object sender, RoutedEventArgs e)
    {
        // Subscription and Trial both grant access. None falls through to the message, though the
        // button is hidden in that state.
        if (_state.Kind == AccessKind.Subscription)
        {
            Allowed = true;
            Close();
            return;
        }

        if (_state.Kind == AccessKind.Trial)
        {
            Allowed = true;
            Close();
            return;
        }

        SetFeedback("Trial has ended. Activate a subscription key to continue.", error: true);
    }

    private void OnBuyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the OS open the URL with its default handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = LicenseService.PricingUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            SetFeedback("Could not open the pricing page in your browser.", error: true);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnActivate.IsEnabled = !busy;
        TxtKey.IsEnabled = !busy;
        // Continue is disabled too, so the window cannot close in the middle of a validation.
        BtnContinueTrial.IsEnabled = !busy;
        BtnActivate.Content = busy ? "Please wait…" : "Activate";
    }

    private void SetFeedback(string text, bool error)
    {
        LblFeedback.Text = text;
        LblFeedback.Foreground = error
            ? new SolidColorBrush(Color.Parse("#B91C1C"))
            : new SolidColorBrush(Color.Parse("#1E3A8A"));
    }
}
