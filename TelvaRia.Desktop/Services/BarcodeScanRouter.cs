using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelvaRia.Desktop.Services;

// Routes barcode scans to the scan target box. A scanner in keyboard mode types its payload
// as a fast burst of chars. When another field has focus, a fast run of chars is collected
// here; once it is long enough it is claimed as a scan: the origin field's text is restored
// from a snapshot and the collected chars are put into the scan target.
public static class BarcodeScanRouter
{
    public static readonly DependencyProperty IsScanTargetProperty =
        DependencyProperty.RegisterAttached(
            "IsScanTarget", typeof(bool), typeof(BarcodeScanRouter),
            new PropertyMetadata(false, OnIsScanTargetChanged));

    // Gap between chars above which a keystroke is treated as human typing and starts
    // a new burst instead of continuing the current one.
    private const int MaxCharGapMs = 45;

    // Number of chars that must arrive in one fast run before they are claimed as a scan.
    private const int BurstCharsToClaim = 3;

    // Safety cap: a longer uninterrupted run starts a new burst.
    private const int MaxBurstLength = 64;

    private static readonly List<TextBox> Targets = new();
    private static readonly StringBuilder Burst = new();

    private static ContentControl? _overlayHost;
    private static Func<bool>? _isSuspended;
    private static long _lastCharTicks;
    private static bool _ignoreNextChar;
    private static TextBox? _originBox;
    private static string? _originText;
    private static int _originSelectionStart;
    private static int _originSelectionLength;

    public static void SetIsScanTarget(DependencyObject element, bool value) =>
        element.SetValue(IsScanTargetProperty, value);

    public static bool GetIsScanTarget(DependencyObject element) =>
        (bool)element.GetValue(IsScanTargetProperty);

    public static void Attach(Window window, ContentControl overlayHost, Func<bool>? isSuspended = null)
    {
        _overlayHost = overlayHost;
        _isSuspended = isSuspended;
        window.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown));
        window.AddHandler(UIElement.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput));
    }

    private static void OnIsScanTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            box.Loaded += OnTargetLoaded;
            box.Unloaded += OnTargetUnloaded;
            // A box that is already loaded gets no further Loaded event, so it is registered now.
            if (box.IsLoaded)
            {
                OnTargetLoaded(box, new RoutedEventArgs());
            }
        }
        else
        {
            box.Loaded -= OnTargetLoaded;
            box.Unloaded -= OnTargetUnloaded;
            Targets.Remove(box);
        }
    }

    // Last loaded candidate wins: re-adding moves it to the end of the list.
    private static void OnTargetLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        // Removing before adding keeps a single entry per box and moves it to the end of the list.
        Targets.Remove(box);
        Targets.Add(box);
    }

    private static void OnTargetUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            Targets.Remove(box);
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // KeyDown comes before TextInput for the same key, so this flags whether the char that
        // follows comes from auto-repeat.
        _ignoreNextChar = e.IsRepeat;
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_ignoreNextChar)
        {
            // Key-repeat input is never part of a scan.
            ResetBurst();
            return;
        }

        if (e.Text.Length != 1 || char.IsControl(e.Text[0]))
        {
            // Control chars and multi-char input end any pending burst.
            ResetBurst();
            return;
        }

        // Consecutive chars arriving faster than MaxCharGapMs belong to one burst.
        long now = Environment.TickCount64;
        // The clock is updated before every early return below, so the next gap is always measured
        // from the last printable char.
        long gap = now - _lastCharTicks;
        _lastCharTicks = now;

        if (_isSuspended?.Invoke() == true)
        {
            ResetBurst();
            return;
        }

        var target = ResolveTarget();
        if (target == null)
        {
            ResetBurst();
            return;
        }

        if (Keyboard.FocusedElement == target)
        {
            // Input already goes to the scan target itself.
            ResetBurst();
            return;
        }

        // Input typed into a password field is never diverted.
        if (Keyboard.FocusedElement is PasswordBox)
        {
            ResetBurst();
            return;
        }

        // The first char after a pause, or after 64 chars, starts a new burst. It snapshots the
        // focused TextBox before that char reaches it. The event is left unhandled, so the char
        // still lands in the focused field.
        if (gap > MaxCharGapMs || Burst.Length >= MaxBurstLength)
        {
            StartBurst(e.Text);
            return;
        }

        Burst.Append(e.Text);
        // With a claim threshold of 3, "abc" arriving 10 ms apart works like this: 'a' starts the
        // burst and 'b' makes it length 2, and both reach the focused field. 'c' makes length 3
        // and claims the scan.
        if (Burst.Length < BurstCharsToClaim)
        {
            return;
        }

        // The snapshot is restored before focus moves, which removes the burst chars that already
        // landed in the origin field. After this point the target has focus, so the rest of the
        // scan goes straight to it.
        RestoreOrigin();
        target.Focus();
        target.Text = Burst.ToString();
        target.CaretIndex = target.Text.Length;
        // Stops the claiming char from also reaching the origin field.
        e.Handled = true;
        ResetBurst();
    }

    // Most recently registered visible, enabled candidate, taken from the overlay when an
    // overlay is showing and from outside it otherwise.
    private static TextBox? ResolveTarget()
    {
        // An overlay counts as showing whenever the host has content. Only candidates on the
        // matching side of the overlay qualify.
        bool wantOverlay = _overlayHost?.Content != null;
        for (int i = Targets.Count - 1; i >= 0; i--)
        {
            var candidate = Targets[i];
            if (candidate.IsVisible && candidate.IsEnabled && IsInsideOverlay(candidate) == wantOverlay)
            {
                return candidate;
            }
        }
        return null;
    }

    private static bool IsInsideOverlay(DependencyObject node)
    {
        if (_overlayHost == null)
        {
            return false;
        }

        while (node != null)
        {
            if (ReferenceEquals(node, _overlayHost))
            {
                return true;
            }
            node = VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    private static void StartBurst(string firstChar)
    {
        Burst.Clear();
        Burst.Append(firstChar);
        _originBox = Keyboard.FocusedElement as TextBox;
        if (_originBox != null)
        {
            _originText = _originBox.Text;
            _originSelectionStart = _originBox.SelectionStart;
            _originSelectionLength = _originBox.SelectionLength;
        }
    }

    // Undo the burst chars that were typed into the field that had focus.
    private static void RestoreOrigin()
    {
        if (_originBox == null || _originText == null)
        {
            return;
        }

        _originBox.Text = _originText;
        _originBox.Select(_originSelectionStart, _originSelectionLength);
    }

    private static void ResetBurst()
    {
        Burst.Clear();
        _originBox = null;
        _originText = null;
    }
}
