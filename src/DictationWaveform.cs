/*
 * Draws seven rounded vertical bars whose heights and opacities follow a smoothed audio level
 * while listening, a travelling wave while finalizing, and fixed values when settled or stopped.
 * The public Show methods and Stop set the mode and target level. When client-area animation is
 * enabled, they hook CompositionTarget.Rendering so that OnRendering advances the displayed level
 * and phases on every frame. Otherwise they snap the values and redraw once. OnRender reads the
 * shared level, phase and finalizing fields and draws each bar from its fixed profile.
 */
using System.Windows;
using System.Windows.Media;

namespace MelsaTra;

internal sealed class DictationWaveform : FrameworkElement {
  /// <summary>
  /// Holds a phase offset, speed multiplier and gain for each bar. OnRender indexes entries 0 to 6,
  /// so the array must keep seven entries.
  /// </summary>
  private static readonly ListeningBarProfile[] ListeningProfiles = [
    new(0.04, 0.92, 0.78),
    new(0.61, 1.16, 0.94),
    new(0.27, 0.84, 0.86),
    new(0.82, 1.08, 1.00),
    new(0.45, 0.97, 0.88),
    new(0.13, 1.21, 0.96),
    new(0.70, 0.89, 0.80)
  ];
  /// <summary>
  /// Frozen once and shared by every instance, which makes it read-only.
  /// </summary>
  private static readonly Brush ActiveBrush = CreateActiveBrush();
  private bool finalizing;
  /// <summary>
  /// Guards the Rendering subscription so that repeated start or stop calls never add or remove the
  /// handler twice.
  /// </summary>
  private bool renderLoopAttached;
  /// <summary>
  /// Latest input level, clamped to 0..1. displayedLevel eases toward it each frame and is what
  /// OnRender draws.
  /// </summary>
  private double targetLevel;
  private double displayedLevel;
  private double listeningPhase;
  private double finalizingPhase;
  /// <summary>
  /// Null after each attach or detach, so the first frame after a gap uses the 1/60 s fallback
  /// instead of the whole gap.
  /// </summary>
  private TimeSpan? previousRenderingTime;

  public DictationWaveform() {
    Width = 45;
    Height = 22;
  }

  public void ShowListening(double? nextLevel) {
    finalizing = false;
    // A null level keeps the previous target, so a call without a level only switches back to
    // listening mode.
    if (nextLevel is not null) targetLevel = Math.Clamp(nextLevel.Value, 0, 1);
    if (SystemParameters.ClientAreaAnimation) StartRenderLoop();
    else {
      StopRenderLoop();
      // Without animation the level is quantized to thirds: for example 0.4 gives Round(1.2) = 1,
      // which is 0.333.
      displayedLevel = Math.Round(targetLevel * 3) / 3;
      InvalidateVisual();
    }
  }

  public void ShowFinalizing() {
    // The wave restarts only on entering finalizing. Repeated calls keep the current phase.
    if (!finalizing) finalizingPhase = 0;
    finalizing = true;
    targetLevel = 0;
    if (SystemParameters.ClientAreaAnimation) StartRenderLoop();
    else StopRenderLoop();
    InvalidateVisual();
  }

  public void ShowSettled() {
    finalizing = false;
    StopRenderLoop();
    // Fixed low level above the 0.035 quiet cutoff, so the bars keep their pulse shape, frozen at
    // the current listeningPhase.
    targetLevel = 0.12;
    displayedLevel = 0.12;
    InvalidateVisual();
  }

  public void Stop() {
    finalizing = false;
    StopRenderLoop();
    // With both levels at zero, every bar draws as a flat 4 px stub.
    targetLevel = displayedLevel = 0;
    listeningPhase = finalizingPhase = 0;
    InvalidateVisual();
  }

  private static Brush CreateActiveBrush() {
    var brush = new LinearGradientBrush(
      Color.FromRgb(146, 251, 244),
      Color.FromRgb(63, 196, 192),
      new Point(0, 0),
      new Point(0, 1));
    brush.Freeze();
    return brush;
  }

  private void StartRenderLoop() {
    if (renderLoopAttached) return;
    previousRenderingTime = null;
    CompositionTarget.Rendering += OnRendering;
    renderLoopAttached = true;
  }

  private void StopRenderLoop() {
    if (!renderLoopAttached) return;
    CompositionTarget.Rendering -= OnRendering;
    renderLoopAttached = false;
    previousRenderingTime = null;
  }

  private void OnRendering(object? sender, EventArgs args) {
    var renderingTime = args is RenderingEventArgs rendering ? rendering.RenderingTime : TimeSpan.Zero;
    // The delta comes from rendering timestamps and is capped at 0.1 s. It falls back to 1/60 s
    // when there is no previous time or the time did not advance.
    var deltaSeconds = previousRenderingTime is { } previous && renderingTime > previous
      ? Math.Min((renderingTime - previous).TotalSeconds, 0.1)
      : 1.0 / 60;
    previousRenderingTime = renderingTime;
    if (finalizing) finalizingPhase = (finalizingPhase + deltaSeconds / 0.68) % 1;
    else {
      // Exponential smoothing with a 35 ms constant when rising and 95 ms when falling. At 1/60 s
      // rising, response = 1 - e^-0.476 ≈ 0.38 of the remaining gap.
      var timeConstant = targetLevel > displayedLevel ? 0.035 : 0.095;
      var response = 1 - Math.Exp(-deltaSeconds / timeConstant);
      displayedLevel += (targetLevel - displayedLevel) * response;
      // The phase advances only above the quiet cutoff and is kept bounded. Below the cutoff it
      // resets to 0, so the bars restart in step.
      listeningPhase = displayedLevel >= 0.035
        ? (listeningPhase + deltaSeconds / 0.72) % 3600
        : 0;
    }
    InvalidateVisual();
  }

  protected override void OnRender(DrawingContext drawingContext) {
    base.OnRender(drawingContext);
    // Bars are 3 px wide and 7 px apart, so bar 6 ends at x = 45, the control's width.
    for (var i = 0; i < 7; i++) {
      var profile = ListeningProfiles[i];
      // Gain scales the level per bar. Level 0.4 with gain 1.16 gives 1.11, which is clamped to 1.
      var amplitude = Math.Clamp(displayedLevel * 2.4 * profile.Gain, 0, 1);
      double height;
      double opacity;
      if (displayedLevel < 0.035) {
        height = 4;
        opacity = 0.56;
      } else {
        var phase = (listeningPhase * profile.Speed + profile.PhaseOffset) % 1;
        var pulse = ListeningPulse(phase);
        // Height spans 4 to 22 px, the control's height, and the Rect below centres it vertically.
        height = 4 + 18 * pulse * amplitude;
        // Maps the pulse floor 0.22 to opacity 0.56 and the peak 1 to full opacity.
        opacity = 0.56 + 0.44 * Math.Clamp((pulse - 0.22) / 0.78, 0, 1);
      }
      if (finalizing) {
        // Finalizing overrides the listening values. Each bar's phase is shifted by i times a
        // fixed step, so the wave moves across the bars.
        var pulse = FinalizingPulse((finalizingPhase + i * 0.12205882352941176) % 1);
        height = SystemParameters.ClientAreaAnimation
          ? 20 * pulse
          : 7 + 7 * ListeningPulse(i / 7.0);
        opacity = SystemParameters.ClientAreaAnimation
          ? 0.32 + 0.68 * Math.Clamp((pulse - 0.24) / 0.44, 0, 1)
          : 1;
      }
      // Opacity is pushed per bar and popped after drawing, so it never compounds across bars.
      drawingContext.PushOpacity(opacity);
      drawingContext.DrawRoundedRectangle(
        ActiveBrush,
        null,
        new Rect(i * 7, (22 - height) / 2, 3, height),
        1.5,
        1.5);
      drawingContext.Pop();
    }
  }

  private static double ListeningPulse(double progress) {
    // Rises from 0.22 to 1 over the first 35 %, falls to 0.48 by 68 %, then returns to 0.22, so
    // the curve is continuous across the wrap.
    if (progress < 0.35) return Lerp(0.22, 1, SmoothStep(progress / 0.35));
    if (progress < 0.68) return Lerp(1, 0.48, SmoothStep((progress - 0.35) / 0.33));
    return Lerp(0.48, 0.22, SmoothStep((progress - 0.68) / 0.32));
  }

  private static double FinalizingPulse(double progress) {
    // A triangle from 0 to 1 and back over one cycle, eased into 0.24..0.68. That gives finalizing
    // heights of 4.8 to 13.6 px.
    var cyclePosition = progress <= 0.5 ? progress * 2 : (1 - progress) * 2;
    return Lerp(0.24, 0.68, SmoothStep(cyclePosition));
  }

  private static double SmoothStep(double value) {
    var clamped = Math.Clamp(value, 0, 1);
    // Cubic 3x² − 2x³ with zero slope at both ends, so the segments join smoothly.
    return clamped * clamped * (3 - 2 * clamped);
  }

  private static double Lerp(double start, double end, double amount) {
    return start + (end - start) * amount;
  }

  private readonly record struct ListeningBarProfile(
    double PhaseOffset,
    double Speed,
    double Gain);
}
