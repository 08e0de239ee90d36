/*
 * Shows a small non-activating pill holding a waveform and a status label through the stages of
 * dictation. The first ShowListening of a session resets state and arms a 2.5 s timer that shows a
 * "No input yet" hint unless a level of at least 0.035 arrives first. ShowFinalizing shows a
 * working label. ShowOutcome maps outcome and failure-reason strings to a label, colour and pill
 * width. HideDictation hides the window. Every transition bumps transitionVersion so that a
 * delayed callback from an older transition does nothing. Width changes animate the pill's Width
 * only when animation is enabled and the window is visible.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MelsaTra;

internal sealed class DictationWindow : NoActivateWindow {
  private readonly Border pill;
  private readonly DictationWaveform waveform;
  private readonly TextBlock status;
  private readonly DispatcherTimer noInputTimer;
  /// <summary>
  /// listening is true from BeginListening until finalize, outcome or hide. heardInput records
  /// whether any level reached the threshold in this session.
  /// </summary>
  private bool listening, heardInput;
  /// <summary>
  /// Compared by ShowOutcome's settle timer against its captured value to skip stale work.
  /// </summary>
  private int transitionVersion;

  protected override bool UsesAcrylicBackdrop => false;

  public DictationWindow() {
    waveform = new DictationWaveform {
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    status = new TextBlock {
      Foreground = new SolidColorBrush(Color.FromRgb(235, 248, 247)),
      FontSize = 11,
      FontWeight = FontWeights.SemiBold,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      TextAlignment = TextAlignment.Center,
      Margin = new Thickness(10, 0, 0, 0),
      Visibility = Visibility.Collapsed
    };
    var panel = new StackPanel {
      Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    panel.Children.Add(waveform);
    panel.Children.Add(status);
    Content = DictationGlassPill(panel);
    // The explicit cast throws unless DictationGlassPill returns a Border. pill is the element
    // whose Width is animated.
    pill = (Border)Content;
    noInputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
    // Single-shot: the handler stops itself and shows the hint only if the same listening session
    // is still waiting for input.
    noInputTimer.Tick += (_, _) => {
      noInputTimer.Stop();
      if (listening && !heardInput) ShowNoInput();
    };
  }

  public void ShowListening(double? audioLevel = null) {
    if (!listening) BeginListening();
    // The threshold matches the waveform's quiet cutoff. The pattern is false for null, so a call
    // without a level never counts as input.
    if (!heardInput && audioLevel is >= 0.035) {
      heardInput = true;
      noInputTimer.Stop();
      HideNoInputHint();
    }
    waveform.Visibility = Visibility.Visible;
    waveform.ShowListening(audioLevel);
  }

  public void ShowAcceptanceListening() {
    Title = "Welravik Voice Input local-only acceptance";
    AutomationProperties.SetName(this, "Welravik Voice Input local-only acceptance");
    ShowListening();
  }

  public void ShowFinalizing() {
    // Clearing listening makes the next ShowListening go through BeginListening again.
    listening = false;
    noInputTimer.Stop();
    transitionVersion++;
    // Passing null removes any running opacity animation, such as an earlier fade-in, so the local
    // Opacity set below takes effect.
    status.BeginAnimation(OpacityProperty, null);
    status.Text = "Polishing";
    status.Foreground = new SolidColorBrush(Color.FromRgb(235, 248, 247));
    status.Margin = new Thickness(10, 0, 0, 0);
    status.Opacity = 1;
    waveform.ShowFinalizing();
    waveform.Visibility = Visibility.Visible;
    status.Visibility = Visibility.Visible;
    AnimateWidth(136);
    if (!IsVisible) Show();
    MoveToBottomCenter();
  }

  public void ShowOutcome(string outcome, string failureReason) {
    listening = false;
    noInputTimer.Stop();
    // The captured version lets the settle timer detect that a newer transition has started.
    var version = ++transitionVersion;
    status.BeginAnimation(OpacityProperty, null);
    var (text, brush, width) = outcome switch {
      "inserted" => (
        "✓  Inserted",
        new SolidColorBrush(Color.FromRgb(109, 226, 224)),
        132),
      "saved_only" => (
        "✓  Saved to History",
        new SolidColorBrush(Color.FromRgb(235, 248, 247)),
        174),
      "no_speech" => (
        "—  No speech heard",
        new SolidColorBrush(Color.FromRgb(184, 196, 196)),
        166),
      _ => (failureReason switch {
          "microphone_unavailable" => "!  Microphone unavailable",
          "microphone_disconnected" => "!  Microphone disconnected",
          "capture_failed" => "!  Recording stopped",
          "finalize_failed" => "!  Couldn't finish",
          _ => "!  Couldn't start"
        },
        new SolidColorBrush(Color.FromRgb(236, 112, 103)),
        failureReason == "microphone_disconnected" ? 194 : 180)
    };
    status.Text = text;
    status.Foreground = brush;
    status.Margin = new Thickness(0);
    status.Visibility = Visibility.Visible;
    // The waveform briefly shows settled low bars before the label takes over.
    waveform.ShowSettled();
    waveform.Visibility = Visibility.Visible;
    if (!IsVisible) Show();
    AnimateWidth(width);
    // Without animation the final state is applied at once and no settle timer is created.
    if (!SystemParameters.ClientAreaAnimation) {
      waveform.Stop();
      waveform.Visibility = Visibility.Collapsed;
      status.Opacity = 1;
      MoveToBottomCenter();
      return;
    }
    // The label starts transparent. After 120 ms the tick collapses the waveform and fades the
    // label in over 140 ms.
    status.Opacity = 0;
    var settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
    settleTimer.Tick += (_, _) => {
      settleTimer.Stop();
      // A newer transition has bumped the version and may be using the waveform, so this stale
      // tick must leave it alone.
      if (version != transitionVersion) return;
      waveform.Stop();
      waveform.Visibility = Visibility.Collapsed;
      status.BeginAnimation(OpacityProperty,
        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
      MoveToBottomCenter();
    };
    settleTimer.Start();
    // Called now and again in the tick, because the pill's content changes in between.
    MoveToBottomCenter();
  }

  public void HideDictation() {
    listening = false;
    noInputTimer.Stop();
    // Invalidates any pending settle tick from ShowOutcome.
    transitionVersion++;
    waveform.Stop();
    Hide();
  }

  private void ShowNoInput() {
    status.Text = "No input yet";
    status.Foreground = new SolidColorBrush(Color.FromRgb(184, 196, 196));
    status.Margin = new Thickness(10, 0, 0, 0);
    status.Opacity = 1;
    status.Visibility = Visibility.Visible;
    AnimateWidth(150);
    MoveToBottomCenter();
  }

  private void BeginListening() {
    listening = true;
    heardInput = false;
    transitionVersion++;
    status.BeginAnimation(OpacityProperty, null);
    status.Opacity = 1;
    status.Visibility = Visibility.Collapsed;
    // Clears a running width animation, which would otherwise override the fixed 132.
    pill.BeginAnimation(WidthProperty, null);
    pill.Width = 132;
    // Stopping before starting restarts the 2.5 s countdown from now.
    noInputTimer.Stop();
    noInputTimer.Start();
    if (!IsVisible) Show();
    MoveToBottomCenter();
  }

  private void HideNoInputHint() {
    if (status.Visibility != Visibility.Visible) return;
    status.Visibility = Visibility.Collapsed;
  }

  private void AnimateWidth(double width) {
    // When there is no animation or the window is hidden, the width is set directly after clearing
    // any animation, so the local value wins.
    if (!SystemParameters.ClientAreaAnimation || !IsVisible) {
      pill.BeginAnimation(WidthProperty, null);
      pill.Width = width;
      return;
    }
    pill.BeginAnimation(WidthProperty, new DoubleAnimation(
      pill.ActualWidth > 0 ? pill.ActualWidth : pill.Width,
      width,
      TimeSpan.FromMilliseconds(160)) {
      EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
    });
  }
}
