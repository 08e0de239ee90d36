/*
 * Handles screen-task recapture, active-window local OCR, a debug UI Automation inspector, config
 * application, and the dictation HUD and insert flow for the overlay. Most handlers check config
 * flags and the current foreground window on the calling thread, then do slow capture work in
 * Task.Run. They queue the handling of the result back through dispatcher.BeginInvoke before
 * emitting an event. Recapture and OCR compare the live window against the app id and window
 * reference the command expects, and report a mismatch as app_changed or window_changed. Dictation
 * state is shared through voiceInputRequestId, voiceInputSession, dictationPaste and
 * dictationCancellationIntents, which ApplyConfig and ApplyDictationState both reset.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
namespace MelsaTra;
internal sealed partial class OverlayHelper
{
  /// <summary>
  /// Replies to a recapture command with exactly one screen_task_recaptured event, either captured
  /// or rejected with a failure code. Visual capture sends a screenshot context; the other path
  /// sends a UIA workspace observation, optionally stamped with when the reading indicator was
  /// shown.
  /// </summary>
  private void RecaptureScreenTask(ScreenTaskRecaptureCommand command)
  {
    if (!config.ScreenObservationEnabled)
    {
      EmitScreenTaskRecaptureRejected(command, "disabled");
      return;
    }
    IntPtr targetHwnd = NativeMethods.GetForegroundWindow();
    uint pid = NativeMethods.GetWindowProcessId(targetHwnd);
    // The pid is cast to int when the seed is built, so values above int.MaxValue are rejected
    // here rather than wrapping to a negative id.
    if (targetHwnd == IntPtr.Zero || pid == 0 || pid > int.MaxValue)
    {
      EmitScreenTaskRecaptureRejected(command, "capture_failed");
      return;
    }
    string windowTitle = NativeMethods.GetWindowTitle(targetHwnd);
    string bundleId = ResolveBundleId(targetHwnd, GetProcessName(pid), windowTitle);
    // Only the app is checked at this stage; the window reference is compared after capture, so a
    // different window of the same app is reported as window_changed later.
    if (!bundleId.Equals(command.ExpectedBundleId, StringComparison.OrdinalIgnoreCase))
    {
      EmitScreenTaskRecaptureRejected(command, "app_changed");
      return;
    }
    // The seed freezes the handle, title and cursor point of this moment; the background capture
    // works only from it, not from whatever becomes foreground later.
    TriggerSeed seed = new(command.RequestId, bundleId, (int)pid, NativeMethods.GetCursorPoint(), targetHwnd, windowTitle);
    if (command.VisualCaptureRequired)
    {
      // Visual capture needs both flags on; with screen observation on but visual off, this
      // returns the same disabled code as the first check.
      if (!config.ScreenVisualObservationEnabled)
      {
        EmitScreenTaskRecaptureRejected(command, "disabled");
        return;
      }
      ShowThinking(command.RequestId, seed.Point, "Reading this window...");
      // Recorded right after the indicator is shown and before capture starts, as UTC with
      // milliseconds, e.g. 2024-01-02T03:04:05.678Z. The closure carries it into the emitted
      // event.
      string indicator = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
      _ = Task.Run(async () =>
      {
        WindowsActiveWindowScreenshot? screenshot = await WindowsActiveWindowScreenshotCapture.CaptureAsync(
          seed.Hwnd,
          seed.BundleId,
          seed.WindowTitle
        );
        // The capture awaits off the dispatcher, so the check and the emit are queued back onto
        // it. This callback is the only place a result or rejection is reported for this path.
        dispatcher.BeginInvoke(() =>
        {
          if (screenshot is null)
          {
            EmitScreenTaskRecaptureRejected(command, "capture_failed");
            return;
          }
          // The screenshot's window id must match the expected reference exactly, with case
          // counted, unlike the case-insensitive bundle id check above.
          if (!screenshot.WindowId.Equals(command.ExpectedWindowRef, StringComparison.Ordinal))
          {
            EmitScreenTaskRecaptureRejected(command, "window_changed");
            return;
          }
          Emit(new Dictionary<string, object?>
          {
            ["type"] = "screen_task_recaptured",
            ["request_id"] = command.RequestId,
            ["challenge_id"] = command.ChallengeId,
            ["status"] = "captured",
            ["screen_capture_indicator_shown_at"] = indicator,
            ["visual_context"] = BuildVisualScreenshotWireContext(screenshot)
          });
        });
      });
      // Returning here keeps the UIA path below from also running and emitting a second event for
      // the same request.
      return;
    }
    // Stays null unless local OCR was requested, and that null is what later picks the event shape
    // without the indicator field.
    string? indicatorShownAt = null;
    if (command.LocalOcrRequired)
    {
      ShowThinking(command.RequestId, seed.Point, "Reading this window...");
      indicatorShownAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
    // ContinueWith runs whether the capture succeeded, threw or was cancelled. Every outcome is
    // then handled on the dispatcher.
    _ = Task.Run(() => CaptureScreenTaskObservation(seed, command)).ContinueWith(task =>
    {
      dispatcher.BeginInvoke(() =>
      {
        if (task.IsFaulted || task.IsCanceled)
        {
          // Only a fixed redacted message is logged; the exception and window content are not
          // written out.
          EmitLog("warn", "screen_task_recapture_failed content=redacted");
          EmitScreenTaskRecaptureRejected(command, "capture_failed");
          return;
        }
        ScreenTaskRecaptureResult result = task.Result;
        if (result.Observation is null)
        {
          // A result without an observation normally carries its own code, such as window_changed;
          // capture_failed is only the fallback.
          EmitScreenTaskRecaptureRejected(command, result.FailureCode ?? "capture_failed");
          return;
        }
        if (indicatorShownAt is null)
        {
          // With no indicator, an anonymous object is emitted, so the
          // screen_capture_indicator_shown_at key is left out entirely rather than sent as null.
          Emit(new
          {
            type = "screen_task_recaptured",
            request_id = command.RequestId,
            challenge_id = command.ChallengeId,
            status = "captured",
            workspace_observation = result.Observation
          });
          return;
        }
        Dictionary<string, object?> recapturedEvent = new()
        {
          ["type"] = "screen_task_recaptured",
          ["request_id"] = command.RequestId,
          ["challenge_id"] = command.ChallengeId,
          ["status"] = "captured",
          ["screen_capture_indicator_shown_at"] = indicatorShownAt,
          ["workspace_observation"] = result.Observation
        };
        Emit(recapturedEvent);
      });
    });
  }
  /// <summary>
  /// Runs off the dispatcher. It reads the window's UIA tree and builds an observation, then checks
  /// that the same window is still foreground and still carries the expected reference. Any failure
  /// becomes a Rejected result with a code rather than an exception, except for errors thrown by
  /// the builder or the later checks.
  /// </summary>
  private ScreenTaskRecaptureResult CaptureScreenTaskObservation(
    TriggerSeed seed,
    ScreenTaskRecaptureCommand command)
  {
    // Bounds are turned into width and height below, e.g. Left 100, Right 900 gives width 800.
    if (!NativeMethods.GetWindowRect(seed.Hwnd, out RECT bounds))
    {
      return ScreenTaskRecaptureResult.Rejected("capture_failed");
    }
    WindowsObservationElementCapture elements;
    try
    {
      AutomationElement root = AutomationElement.FromHandle(seed.Hwnd);
      if (root is null)
      {
        return ScreenTaskRecaptureResult.Rejected("capture_failed");
      }
      elements = CaptureWorkspaceObservationElements(root);
    }
    catch
    {
      return ScreenTaskRecaptureResult.Rejected("capture_failed");
    }
    Dictionary<string, object?>? observation = WindowsWorkspaceObservationAdapter.BuildUiaActiveWindow(
      true,
      seed.RequestId,
      seed.BundleId,
      seed.Pid,
      seed.Hwnd.ToInt64(),
      seed.WindowTitle,
      null,
      "uia",
      new WindowsObservationBounds(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top),
      DateTimeOffset.UtcNow,
      elements);
    if (observation is null)
    {
      return ScreenTaskRecaptureResult.Rejected("capture_failed");
    }
    // Foreground is checked after the walk, so a focus change during capture is caught. The new
    // foreground is then sorted: the same app means window_changed, and a different app means
    // app_changed.
    IntPtr foreground = NativeMethods.GetForegroundWindow();
    if (foreground != seed.Hwnd)
    {
      uint pid = NativeMethods.GetWindowProcessId(foreground);
      return ScreenTaskRecaptureResult.Rejected(
        ResolveBundleId(foreground, GetProcessName(pid), NativeMethods.GetWindowTitle(foreground))
          .Equals(command.ExpectedBundleId, StringComparison.OrdinalIgnoreCase)
          ? "window_changed"
          : "app_changed");
    }
    // A missing or blank scope.windowRef in the built observation counts as window_changed, the
    // same as a mismatching one.
    if (!TryObservationWindowRef(observation, out string observedWindowRef) ||
        !observedWindowRef.Equals(command.ExpectedWindowRef, StringComparison.Ordinal))
    {
      return ScreenTaskRecaptureResult.Rejected("window_changed");
    }
    return ScreenTaskRecaptureResult.Captured(observation);
  }
  /// <summary>
  /// All recapture rejections share this shape, with the same request and challenge ids as a
  /// success, so the receiver can match them.
  /// </summary>
  private void EmitScreenTaskRecaptureRejected(ScreenTaskRecaptureCommand command, string failureCode)
  {
    Emit(new
    {
      type = "screen_task_recaptured",
      request_id = command.RequestId,
      challenge_id = command.ChallengeId,
      status = "rejected",
      failure_code = failureCode
    });
  }
  /// <summary>
  /// The OCR counterpart of recapture, answered through ActiveWindowLocalOcrProtocol events. It
  /// needs both observation flags, and the foreground pid as well as the app id must match the
  /// command.
  /// </summary>
  private void CaptureScreenTaskLocalOcr(ActiveWindowLocalOcrCommand command)
  {
    if (!config.ScreenObservationEnabled || !config.ScreenVisualObservationEnabled)
    {
      Emit(ActiveWindowLocalOcrProtocol.FailureEvent(command.RequestId, command.GrantId, "disabled"));
      return;
    }
    IntPtr targetHwnd = NativeMethods.GetForegroundWindow();
    uint pid = NativeMethods.GetWindowProcessId(targetHwnd);
    // Unlike recapture, a missing foreground window is reported here as window_changed, not
    // capture_failed.
    if (targetHwnd == IntPtr.Zero || pid == 0 || pid > int.MaxValue)
    {
      Emit(ActiveWindowLocalOcrProtocol.FailureEvent(command.RequestId, command.GrantId, "window_changed"));
      return;
    }
    string windowTitle = NativeMethods.GetWindowTitle(targetHwnd);
    string bundleId = ResolveBundleId(targetHwnd, GetProcessName(pid), windowTitle);
    if (pid != command.ProcessId || !bundleId.Equals(command.AppId, StringComparison.OrdinalIgnoreCase))
    {
      Emit(ActiveWindowLocalOcrProtocol.FailureEvent(command.RequestId, command.GrantId, "app_changed"));
      return;
    }
    TriggerSeed seed = new(command.RequestId, bundleId, (int)pid, NativeMethods.GetCursorPoint(), targetHwnd, windowTitle);
    _ = Task.Run(() => CaptureScreenTaskLocalOcrCore(seed, command)).ContinueWith(task =>
    {
      dispatcher.BeginInvoke(() =>
      {
        if (task.IsFaulted || task.IsCanceled)
        {
          EmitLog("warn", "screen_task_local_ocr_failed content=redacted");
          Emit(ActiveWindowLocalOcrProtocol.FailureEvent(command.RequestId, command.GrantId, "capture_failed"));
          return;
        }
        ScreenTaskLocalOcrResult result = task.Result;
        if (result.Observation is null)
        {
          Emit(ActiveWindowLocalOcrProtocol.FailureEvent(
            command.RequestId,
            command.GrantId,
            result.FailureCode ?? "capture_failed"));
          return;
        }
        Emit(ActiveWindowLocalOcrProtocol.SuccessEvent(command, result.Observation));
      });
    });
  }
  /// <summary>
  /// Brackets the OCR with two semantic UIA captures, one before and one after, and each must pass
  /// ValidateFreshSemanticObservation. A window that changes while OCR runs is then rejected
  /// instead of pairing text with the wrong window.
  /// </summary>
  private async Task<ScreenTaskLocalOcrResult> CaptureScreenTaskLocalOcrCore(
    TriggerSeed seed,
    ActiveWindowLocalOcrCommand command)
  {
    // Reuses the recapture command shape so CaptureScreenTaskObservation can do its foreground and
    // window reference checks. Both trailing flags are false, since only the UIA observation is
    // wanted here.
    var semanticCommand = new ScreenTaskRecaptureCommand(
      command.RequestId,
      command.GrantId,
      command.AppId,
      command.WindowRef,
      false,
      false);
    ScreenTaskRecaptureResult initial = CaptureScreenTaskObservation(seed, semanticCommand);
    if (initial.Observation is null)
    {
      return ScreenTaskLocalOcrResult.Rejected(initial.FailureCode ?? "capture_failed");
    }
    if (!ActiveWindowLocalOcrProtocol.ValidateFreshSemanticObservation(
      command,
      initial.Observation,
      out string? initialFailure))
    {
      // The validator is relied on to set a failure code whenever it returns false, hence the
      // null-forgiving operator.
      return ScreenTaskLocalOcrResult.Rejected(initialFailure!);
    }
    // ConfigureAwait(false) lets the rest of this method continue on a pool thread. Nothing after
    // it touches the dispatcher; results reach it only through the ContinueWith in the caller.
    WindowsActiveWindowLocalOcrCaptureResult output = await WindowsActiveWindowLocalOcrCapture.CaptureAsync(
      seed.Hwnd,
      command).ConfigureAwait(false);
    if (output.Blocks is null)
    {
      return ScreenTaskLocalOcrResult.Rejected(output.FailureCode ?? "capture_failed");
    }
    ScreenTaskRecaptureResult final = CaptureScreenTaskObservation(seed, semanticCommand);
    if (final.Observation is null)
    {
      return ScreenTaskLocalOcrResult.Rejected(final.FailureCode ?? "capture_failed");
    }
    if (!ActiveWindowLocalOcrProtocol.ValidateFreshSemanticObservation(
      command,
      final.Observation,
      out string? finalFailure))
    {
      return ScreenTaskLocalOcrResult.Rejected(finalFailure!);
    }
    Dictionary<string, object?>? observation = ActiveWindowLocalOcrProtocol.BuildObservation(
      command,
      output.Blocks,
      DateTimeOffset.UtcNow);
    // The builder may still decline the OCR blocks, which is reported as observation_rejected,
    // separate from the capture failure codes.
    return observation is null
      ? ScreenTaskLocalOcrResult.Rejected("observation_rejected")
      : ScreenTaskLocalOcrResult.Captured(observation);
  }
  /// <summary>
  /// Reads observation["scope"]["windowRef"], and succeeds only for a nested dictionary holding a
  /// non-blank string. On failure the out value is the empty string.
  /// </summary>
  private static bool TryObservationWindowRef(
    Dictionary<string, object?> observation,
    out string windowRef)
  {
    windowRef = string.Empty;
    if (!observation.TryGetValue("scope", out object? scopeValue) ||
        scopeValue is not Dictionary<string, object?> scope ||
        !scope.TryGetValue("windowRef", out object? referenceValue) ||
        referenceValue is not string reference ||
        string.IsNullOrWhiteSpace(reference))
    {
      return false;
    }
    windowRef = reference;
    return true;
  }
  /// <summary>
  /// Debug aid that emits one uia_inspection event describing the foreground window, the focused
  /// element and the element at the screen point, including capped raw-tree walks around them.
  /// </summary>
  internal void InspectUiaAtPoint(int x, int y)
  {
    if (!IsDebugCaptureEnabled())
    {
      EmitLog("warn", "inspect_uia ignored: WELRAVIK_DEBUG_CAPTURE is not enabled");
      return;
    }
    try
    {
      IntPtr foregroundHwnd = NativeMethods.GetForegroundWindow();
      uint foregroundPid = NativeMethods.GetWindowProcessId(foregroundHwnd);
      AutomationElement? foreground = foregroundHwnd == IntPtr.Zero
        ? null
        : AutomationElement.FromHandle(foregroundHwnd);
      AutomationElement? focused = AutomationElement.FocusedElement;
      AutomationElement? pointed = AutomationElement.FromPoint(new Point(x, y));
      Emit(new
      {
        type = "uia_inspection",
        point = new { x, y },
        foreground_window = new
        {
          hwnd = $"0x{foregroundHwnd.ToInt64():X16}",
          pid = foregroundPid,
          title = NativeMethods.GetWindowTitle(foregroundHwnd)
        },
        foreground = DescribeUiaElement(foreground),
        focused = DescribeUiaElement(focused),
        point_element = DescribeUiaElement(pointed),
        raw_focused_ancestors = DescribeRawAncestors(pointed),
        raw_focused_children = DescribeRawChildren(pointed),
        raw_focused_descendants = DescribeRawDescendants(pointed),
        raw_foreground_descendants = DescribeRawDescendants(foreground)
      });
    }
    catch (Exception error)
    {
      // Errors that the describe helpers let through, such as non-stale UIA errors from
      // DescribeUiaElement, end up here and are logged with their message only.
      EmitLog("warn", $"inspect_uia_failed: {error.Message}");
    }
  }
  /// <summary>
  /// Only ElementNotAvailableException is turned into a stale marker; other exceptions go up to the
  /// caller. The pattern reads use the Safe helpers, which swallow their own errors.
  /// </summary>
  private static object? DescribeUiaElement(AutomationElement? element)
  {
    if (element is null)
    {
      return null;
    }
    try
    {
      AutomationElement.AutomationElementInformation current = element.Current;
      Rect bounds = current.BoundingRectangle;
      return new
      {
        name = current.Name,
        automation_id = current.AutomationId,
        class_name = current.ClassName,
        framework_id = current.FrameworkId,
        control_type = current.ControlType?.ProgrammaticName,
        process_id = current.ProcessId,
        native_window_handle = current.NativeWindowHandle,
        is_control_element = current.IsControlElement,
        is_content_element = current.IsContentElement,
        is_keyboard_focusable = current.IsKeyboardFocusable,
        has_keyboard_focus = current.HasKeyboardFocus,
        is_offscreen = current.IsOffscreen,
        bounds = new
        {
          x = FiniteOrNull(bounds.X),
          y = FiniteOrNull(bounds.Y),
          width = FiniteOrNull(bounds.Width),
          height = FiniteOrNull(bounds.Height)
        },
        supported_patterns = SafeSupportedPatternNames(element),
        text_pattern_value = SafeTextPatternValue(element),
        value_pattern_value = SafeValuePatternValue(element),
        legacy_accessible_value = SafeLegacyAccessibleValue(element)
      };
    }
    catch (ElementNotAvailableException)
    {
      return new { stale = true };
    }
  }
  /// <summary>
  /// An empty WPF Rect reports infinite coordinates, so those fields become null instead of
  /// non-finite numbers.
  /// </summary>
  private static double? FiniteOrNull(double value)
  {
    return double.IsFinite(value) ? value : null;
  }
  /// <summary>
  /// Lists the element itself first, then its raw-view parents, up to 12 entries in all. The walk
  /// stops early at the root or when a parent can no longer be read.
  /// </summary>
  private static IReadOnlyList<object?> DescribeRawAncestors(AutomationElement? element)
  {
    List<object?> result = new();
    if (element is null)
    {
      return result;
    }
    TreeWalker walker = TreeWalker.RawViewWalker;
    AutomationElement? current = element;
    for (int depth = 0; depth < 12 && current is not null; depth += 1)
    {
      result.Add(DescribeUiaElement(current));
      try
      {
        current = walker.GetParent(current);
      }
      catch (ElementNotAvailableException)
      {
        break;
      }
    }
    return result;
  }
  /// <summary>
  /// Lists at most 32 direct raw-view children, in sibling order. The list is cut short if a
  /// sibling becomes unavailable partway through.
  /// </summary>
  private static IReadOnlyList<object?> DescribeRawChildren(AutomationElement? element)
  {
    List<object?> result = new();
    if (element is null)
    {
      return result;
    }
    TreeWalker walker = TreeWalker.RawViewWalker;
    AutomationElement? current;
    try
    {
      current = walker.GetFirstChild(element);
    }
    catch (ElementNotAvailableException)
    {
      return result;
    }
    while (current is not null && result.Count < 32)
    {
      result.Add(DescribeUiaElement(current));
      try
      {
        current = walker.GetNextSibling(current);
      }
      catch (ElementNotAvailableException)
      {
        break;
      }
    }
    return result;
  }
  private static IReadOnlyList<object?> DescribeRawDescendants(AutomationElement? element)
  {
    List<object?> result = new();
    if (element is null)
    {
      return result;
    }
    TreeWalker walker = TreeWalker.RawViewWalker;
    Queue<(AutomationElement Element, int Depth)> pending = new();
    pending.Enqueue((element, 0));
    // The breadth-first walk stops at 256 listed entries, and the child loop below counts queued
    // ones too, so the queue never outgrows what can still be listed.
    while (pending.Count > 0 && result.Count < 256)
    {
      (AutomationElement current, int depth) = pending.Dequeue();
      result.Add(new
      {
        depth,
        element = DescribeUiaElement(current)
      });
      // Elements at depth 8 are still listed but not expanded, so the walk reaches at most eight
      // levels below the start element.
      if (depth >= 8)
      {
        continue;
      }
      AutomationElement? child;
      try
      {
        child = walker.GetFirstChild(current);
      }
      catch (ElementNotAvailableException)
      {
        continue;
      }
      while (child is not null && pending.Count + result.Count < 256)
      {
        pending.Enqueue((child, depth + 1));
        try
        {
          child = walker.GetNextSibling(child);
        }
        catch (ElementNotAvailableException)
        {
          break;
        }
      }
    }
    return result;
  }
  /// <summary>
  /// Any failure gives an empty list, so one unreadable element does not drop the whole
  /// description.
  /// </summary>
  private static IReadOnlyList<string> SafeSupportedPatternNames(AutomationElement element)
  {
    try
    {
      return element.GetSupportedPatterns()
        .Select(pattern => pattern.ProgrammaticName)
        .ToArray();
    }
    catch
    {
      return Array.Empty<string>();
    }
  }
  private static string? SafeTextPatternValue(AutomationElement element)
  {
    try
    {
      // Reads at most 1000 characters of the document range, trimmed; an element without a text
      // pattern gives null.
      return element.TryGetCurrentPattern(TextPattern.Pattern, out object pattern)
        ? ((TextPattern)pattern).DocumentRange.GetText(1000)?.Trim()
        : null;
    }
    catch
    {
      return null;
    }
  }
  private static string? SafeValuePatternValue(AutomationElement element)
  {
    try
    {
      return element.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern)
        ? ((ValuePattern)pattern).Current.Value
        : null;
    }
    catch
    {
      return null;
    }
  }
  /// <summary>
  /// Looks up LegacyIAccessiblePattern by name through reflection, and returns null when the type,
  /// its Pattern field or its Current property cannot be found. Name, value and role are read the
  /// same way, so a missing property becomes null rather than an error.
  /// </summary>
  private static object? SafeLegacyAccessibleValue(AutomationElement element)
  {
    try
    {
      Type? legacyType = Type.GetType("System.Windows.Automation.LegacyIAccessiblePattern, UIAutomationClient", false);
      FieldInfo? patternField = legacyType?.GetField("Pattern", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
      if (patternField?.GetValue(null) is not AutomationPattern pattern ||
          !element.TryGetCurrentPattern(pattern, out object patternObject))
      {
        return null;
      }
      object? current = legacyType?.GetProperty("Current")?.GetValue(patternObject);
      if (current is null)
      {
        return null;
      }
      Type currentType = current.GetType();
      return new
      {
        name = currentType.GetProperty("Name")?.GetValue(current),
        value = currentType.GetProperty("Value")?.GetValue(current),
        role = currentType.GetProperty("Role")?.GetValue(current)
      };
    }
    catch
    {
      return null;
    }
  }
  /// <summary>
  /// Replaces the whole config from one command. Missing hotkeys fall back to Config.Default, and
  /// acceptance safe mode is resolved together with the latched flag. Side effects follow in order:
  /// the safe-mode teardown, then the voice teardown, the allowlist rebuild, a log line and a
  /// permission status event.
  /// </summary>
  private void ApplyConfig(JsonElement cmd)
  {
    // The hotkey gate is cleared before the new config takes effect, so no forwarded state from
    // the old hotkeys carries over.
    forwardedHotkeyGate.Clear();
    config = new Config(
      cmd.Bool("enabled"),
      cmd.String("hotkey") ?? Config.Default.Hotkey,
      cmd.Bool("host_managed_cursor_shortcut"),
      cmd.Bool("action_enabled"),
      cmd.String("action_hotkey") ?? Config.Default.ActionHotkey,
      cmd.Bool("host_managed_action_shortcut"),
      cmd.Bool("voice_input_enabled"),
      cmd.String("voice_input_hotkey") ?? Config.Default.VoiceInputHotkey,
      cmd.Bool("host_managed_voice_input_shortcut"),
      cmd.StringArray("allowlist"),
      cmd.Bool("screen_observation_enabled"),
      cmd.Bool("screen_visual_observation_enabled"),
      NativeAcceptanceSafetyPolicy.ResolveSafeMode(
        acceptanceSafeModeLatched,
        cmd.Bool("acceptance_safe_mode")
      )
    );
    // Safe mode tears down all paste and dictation state and hides the paste and dictation
    // windows. It then reports config_applied as blocked, and safety_ready with whatever
    // AllEffectsBlocked returns.
    if (config.AcceptanceSafeMode)
    {
      pasteTargets.Clear();
      requestAnchors.Clear();
      finalPasteMachine.Reset();
      finalPastePreviewCapture = null;
      StopFinalPasteExpiryTimer();
      finalPasteWindow?.ClearAndHide();
      voiceInputSession.Cancel();
      Volatile.Write(ref voiceInputRequestId, null);
      dictationPaste.Clear();
      dictationCancellationIntents.Clear();
      acceptanceVoiceVisible = false;
      dictation?.HideDictation();
      Emit(new
      {
        type = "native_acceptance_status",
        effect = "config_applied",
        blocked = true
      });
      Emit(new
      {
        type = "native_acceptance_status",
        effect = "safety_ready",
        blocked = NativeAcceptanceSafetyPolicy.AllEffectsBlocked()
      });
    }
    // Turning voice input off hides the session and HUD and drops pending dictation pastes and
    // cancel intents, but leaves the rest of the paste state alone.
    if (!config.VoiceInputEnabled)
    {
      voiceInputSession.Hide();
      Volatile.Write(ref voiceInputRequestId, null);
      dictationPaste.Clear();
      dictationCancellationIntents.Clear();
      dictation?.Hide();
    }
    // The allowlist is rebuilt from scratch, so an alias dropped from config does not linger.
    allowlist.Clear();
    foreach (string alias in config.Allowlist)
    {
      AddAllowlistAlias(alias);
    }
    EmitLog(
      "info",
      $"config_applied enabled={config.Enabled} hotkey={config.Hotkey} host_managed_cursor_shortcut={config.HostManagedCursorShortcut} action_enabled={config.ActionEnabled} action_hotkey={config.ActionHotkey} host_managed_action_shortcut={config.HostManagedActionShortcut} voice_input_enabled={config.VoiceInputEnabled} voice_input_hotkey={config.VoiceInputHotkey} host_managed_voice_input_shortcut={config.HostManagedVoiceInputShortcut} screen_observation_enabled={config.ScreenObservationEnabled} screen_visual_observation_enabled={config.ScreenVisualObservationEnabled} acceptance_safe_mode={config.AcceptanceSafeMode} allowlist_count={allowlist.Count}"
    );
    EmitPermissionStatus();
  }
  /// <summary>
  /// Validates a dictation state command, then drives the HUD and, outside safe mode, the voice
  /// session. Invalid input is logged and ignored, with no state change.
  /// </summary>
  private void ApplyDictationState(JsonElement command)
  {
    string? requestId = command.String("request_id");
    string? state = command.String("state");
    if (string.IsNullOrWhiteSpace(requestId) || state is not ("recording" or "finalizing" or "terminal" or "hidden"))
    {
      EmitLog("warn", "dictation_state_rejected invalid_protocol");
      return;
    }
    double? audioLevel = null;
    if (command.TryGetProperty("audio_level", out JsonElement levelValue))
    {
      // audio_level is optional, but when present it must be a finite number within 0 to 1
      // inclusive, e.g. 1.2 or a string is rejected.
      if (levelValue.ValueKind != JsonValueKind.Number ||
          !levelValue.TryGetDouble(out double bridgedLevel) || !double.IsFinite(bridgedLevel) ||
          bridgedLevel < 0 || bridgedLevel > 1)
      {
        EmitLog("warn", "dictation_state_rejected invalid_audio_level");
        return;
      }
      audioLevel = bridgedLevel;
    }
    string? outcome = command.String("outcome");
    string? failureReason = command.String("failure_reason");
    if (state == "terminal" &&
        outcome is not ("inserted" or "saved_only" or "no_speech" or "failed"))
    {
      EmitLog("warn", "dictation_state_rejected invalid_outcome");
      return;
    }
    // This check is not limited to terminal state; any command with outcome failed needs one of
    // the listed failure reasons.
    if (outcome == "failed" &&
        failureReason is not ("microphone_unavailable" or "microphone_disconnected" or "capture_failed" or "start_failed" or "finalize_failed"))
    {
      EmitLog("warn", "dictation_state_rejected invalid_failure_reason");
      return;
    }
    // The HUD window is created lazily on first valid state and reused afterwards.
    dictation ??= new DictationWindow();
    // In safe mode only the HUD moves and acceptanceVoiceVisible tracks it; the session, request
    // id and paste state are left untouched.
    if (config.AcceptanceSafeMode)
    {
      switch (state)
      {
        case "recording":
          dictation.ShowListening(audioLevel);
          acceptanceVoiceVisible = true;
          break;
        case "finalizing":
          dictation.ShowFinalizing();
          acceptanceVoiceVisible = true;
          break;
        case "terminal":
          dictation.ShowOutcome(outcome!, failureReason);
          acceptanceVoiceVisible = true;
          break;
        default:
          dictation.HideDictation();
          acceptanceVoiceVisible = false;
          break;
      }
      return;
    }
    switch (state)
    {
      case "recording":
        // A recording update can be dropped as stale, going by the current request id and whether
        // the session is active or recording. Otherwise it claims the request id, clears any
        // cancel intent for it and restarts the session from hidden.
        if (DictationHudState.ShouldIgnoreRecording(
          Volatile.Read(ref voiceInputRequestId),
          voiceInputSession.IsActive,
          voiceInputSession.IsRecording,
          requestId))
        {
          EmitLog("info", "dictation_state_ignored stale_recording_after_finalizing");
          break;
        }
        Volatile.Write(ref voiceInputRequestId, requestId);
        ClearDictationCancellationIntent(requestId!);
        voiceInputSession.Hide();
        voiceInputSession.Start();
        dictation.ShowListening(audioLevel);
        break;
      case "finalizing":
        Volatile.Write(ref voiceInputRequestId, requestId);
        // A finalizing update that arrives without a prior recording still starts the session
        // first, so FinalizeSession always has an active session to act on.
        if (!voiceInputSession.IsActive)
        {
          voiceInputSession.Start();
        }
        voiceInputSession.FinalizeSession();
        dictation.ShowFinalizing();
        break;
      case "terminal":
        Volatile.Write(ref voiceInputRequestId, requestId);
        voiceInputSession.Hide();
        dictation.ShowOutcome(outcome!, failureReason);
        break;
      // This branch covers hidden: it drops the pending paste and cancel intent for that request
      // and clears the current request id.
      default:
        dictationPaste.Discard(requestId!);
        ClearDictationCancellationIntent(requestId!);
        Volatile.Write(ref voiceInputRequestId, null);
        voiceInputSession.Hide();
        dictation.HideDictation();
        break;
    }
  }
  /// <summary>
  /// Decodes an insert command and hands it to dictationPaste, whose callback reports the outcome.
  /// The finally block clears the request's cancel intent even if Perform throws.
  /// </summary>
  private void PerformDictationInsert(JsonElement value)
  {
    PerformDictationInsertCommand? command = DictationInsertProtocol.Decode(value);
    if (command is null)
    {
      EmitLog("warn", "dictation_insert_rejected invalid_protocol");
      return;
    }
    try
    {
      dictationPaste.Perform(command, DateTimeOffset.UtcNow, (terminal, observedAt) =>
        EmitDictationInsertResult(command, terminal.Outcome, terminal.FailureCode, observedAt));
    }
    finally
    {
      ClearDictationCancellationIntent(command.RequestId);
    }
  }
  /// <summary>
  /// Types the text into the focused target as Unicode input. The two callbacks gate the attempt:
  /// the first decides whether anything is sent, and the second decides whether the result can be
  /// trusted.
  /// </summary>
  private DictationTerminalResult DispatchUnifiedDictationPaste(
    string text,
    Func<bool> canStartMutation,
    Func<bool> canObserveResult)
  {
    if (!canStartMutation())
    {
      return DictationTerminalResult.NoDestination();
    }
    // Hotkey recognition is suppressed before any keys are sent, so the injected text is not read
    // back as hotkeys.
    SuppressHotkeyRecognition(900);
    int sent = NativeMethods.SendUnicodeText(text);
    // Once keys have gone out, an unverifiable target is reported as uncertain rather than failed,
    // since text may have been inserted.
    if (!canObserveResult())
    {
      return DictationTerminalResult.Uncertain("unicode_dispatch_postcondition_unverified");
    }
    // Success needs exactly two counted inputs per UTF-16 unit of text: "hi" has length 2, so 4
    // are expected, and any other count is send_input_failed.
    int expected = text.Length * 2;
    return sent == expected
      ? DictationTerminalResult.Inserted()
      : DictationTerminalResult.Failed("send_input_failed");
  }
  /// <summary>
  /// Cancel intents are a per-request-id set; the stored 0 is unused, and marking twice keeps a
  /// single entry.
  /// </summary>
  private void MarkDictationCancellationIntent(string requestId)
  {
    dictationCancellationIntents.TryAdd(requestId, 0);
  }
  private bool IsDictationCancellationRequested(string requestId)
  {
    return dictationCancellationIntents.ContainsKey(requestId);
  }
  private void ClearDictationCancellationIntent(string requestId)
  {
    dictationCancellationIntents.TryRemove(requestId, out _);
  }
  /// <summary>
  /// Accepts the focused element only if it is eligible and has a writable value pattern, a
  /// readable selection and a string value, and the selection can be normalized. Every other case,
  /// including any UIA exception, returns false with a null target.
  /// </summary>
  private static bool TryCaptureDictationStopTarget(out DictationStopTarget? target)
  {
    target = null;
    try
    {
      AutomationElement? element = AutomationElement.FocusedElement;
      if (element is null || !IsEligibleDictationTarget(element))
      {
        return false;
      }
      if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out object valuePatternObject) ||
          valuePatternObject is not ValuePattern valuePattern ||
          valuePattern.Current.IsReadOnly ||
          !TryReadDictationSelection(element, out string selectionStart, out string selectionLength) ||
          valuePattern.Current.Value is not string identityValue)
      {
        return false;
      }
      string? legacyValue = ReadDictationLegacyValue(element);
      string accessibleName = ReadDictationAccessibleName(element);
      if (!DictationInsertText.TryNormalizeSelection(
        identityValue,
        legacyValue,
        selectionStart,
        selectionLength,
        accessibleName,
        out string insertionValue,
        out string checkpointName))
      {
        return false;
      }
      target = new DictationStopTarget(element, valuePattern, identityValue, insertionValue, checkpointName);
      return true;
    }
    catch
    {
      return false;
    }
  }
  /// <summary>
  /// Compares UIA runtime ids, so the same control counts as current even when reached through a
  /// different AutomationElement instance. Any error reading focus counts as not current.
  /// </summary>
  private static bool IsCurrentDictationTarget(AutomationElement target)
  {
    try
    {
      AutomationElement? element = AutomationElement.FocusedElement;
      return element is not null && element.GetRuntimeId().SequenceEqual(target.GetRuntimeId());
    }
    catch
    {
      return false;
    }
  }
}
