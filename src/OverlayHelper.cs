/*
 * Runs a global low-level Windows keyboard hook that turns double presses of configured hotkeys
 * into cursor, action and dictation triggers, and reports each outcome as a JSON event through
 * writeLine. Every key event passes through a fixed chain of checks in KeyboardHookCallback:
 * Escape cancels dictation, then acceptance-mode Enter handling, pending hotkey capture,
 * final-paste swallowing, forwarded-hotkey suppression, and last the key-up double-press
 * detection. Triggers read the foreground window and cursor at press time, build the heavier
 * context on a thread-pool task in BuildTrigger, and marshal the result back through the
 * dispatcher, where generation counters drop results from superseded presses. The active dictation
 * request id is read and written with Volatile so the hook and command handling see its latest
 * value. Start must succeed before any events are handled, and Stop unhooks and resets paste, dock
 * and dictation state.
 */
using System.Globalization;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace MelsaTra;

internal sealed partial class OverlayHelper
{
    /// <summary>
    /// Used to marshal background trigger results back before windows or pasteTargets are touched.
    /// </summary>
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Installs the hook for the given callback and returns its handle; a zero handle means
    /// installation failed.
    /// </summary>
    private readonly Func<LowLevelKeyboardProc, nint> installKeyboardHook;
    /// <summary>
    /// Receives the process exit code; the default shuts down the WPF application.
    /// </summary>
    private readonly Action<int> shutdown;
    /// <summary>
    /// Sink for every emitted line; the default writes to standard output and flushes right away so
    /// the host reads each event without delay.
    /// </summary>
    private readonly Action<string> writeLine;
    private readonly object stdoutLock = new();
    /// <summary>
    /// Last key-up time per hotkey string, in Environment.TickCount64 milliseconds. An entry is
    /// removed when it completes a double press, and the whole map is cleared whenever hotkey
    /// recognition is suppressed.
    /// </summary>
    private readonly Dictionary<string, long> lastKeyUpAt = [];
    /// <summary>
    /// Remembers hotkeys whose key-down was swallowed, so the matching key-up can be swallowed as
    /// well.
    /// </summary>
    private readonly ForwardedHotkeyGate forwardedHotkeyGate = new();
    /// <summary>
    /// Case-insensitive set of allowed application identifiers, seeded in the constructor from
    /// config.Allowlist through AddAllowlistAlias.
    /// </summary>
    private readonly HashSet<string> allowlist = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps bundle identifiers to Windows process names, each listed with and without the .exe
    /// suffix; keys compare case-insensitively. Several identifiers share the same aliases, and one
    /// identifier lists the aliases of other applications.
    /// </summary>
    private readonly Dictionary<string, string[]> macBundleAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["net.whatsapp.WhatsApp"] = ["whatsapp", "whatsapp.exe", "whatsapp.root", "whatsapp.root.exe"],
            ["com.tinyspeck.slackmacgap"] = ["slack", "slack.exe"],
            ["com.hnc.Discord"] = ["discord", "discord.exe"],
            ["ru.keepcoder.Telegram"] = ["telegram", "telegram.exe"],
            ["org.telegram.desktop"] = ["telegram", "telegram.exe"],
            ["org.whispersystems.signal-desktop"] = ["signal", "signal.exe"],
            ["com.tencent.xinWeChat"] = ["wechat", "wechat.exe", "weixin", "weixin.exe", "wechatappex", "wechatappex.exe"],
            ["com.microsoft.Outlook"] = ["outlook", "outlook.exe", "olk", "olk.exe", "hxoutlook", "hxoutlook.exe"],
            ["com.microsoft.teams2"] = ["ms-teams", "ms-teams.exe", "teams", "teams.exe"],
            ["com.microsoft.teams"] = ["teams", "teams.exe", "ms-teams", "ms-teams.exe"],
            ["com.google.Chrome"] = ["chrome", "chrome.exe"],
            ["com.microsoft.edgemac"] = ["msedge", "msedge.exe"],
            ["company.thebrowser.Browser"] = ["arc", "arc.exe"],
            ["com.apple.Safari"] = ["chrome", "chrome.exe", "msedge", "msedge.exe"],
        };
    /// <summary>
    /// IntPtr.Zero means no hook is installed; Stop checks this before unhooking and resets it
    /// afterwards.
    /// </summary>
    private nint keyboardHook = IntPtr.Zero;
    /// <summary>
    /// Holds the delegate handed to native code so the garbage collector cannot reclaim it while
    /// the hook still calls it.
    /// </summary>
    private LowLevelKeyboardProc? keyboardProc;
    private OverlayBubbleWindow? panel;
    private FlowWindow? flow;
    private ProgressWindow? progress;
    private ScreenTaskDockWindow? screenTaskDock;
    /// <summary>
    /// Created on first use, either by the acceptance toggle or elsewhere, and hidden by Stop and
    /// CancelVoiceInput.
    /// </summary>
    private DictationWindow? dictation;
    /// <summary>
    /// Its Phase is consulted by the hook on every event to decide whether keys are swallowed while
    /// a final paste is pending.
    /// </summary>
    private readonly FinalPasteStateMachine finalPasteMachine = new();
    private FinalPasteWindow? finalPasteWindow;
    private WindowsDestinationCapture? finalPastePreviewCapture;
    /// <summary>
    /// TickCount64 deadline passed to FinalPasteKeyboardGate as "suppression still active" while
    /// the current time is before it.
    /// </summary>
    private long suppressFinalPasteReturnUntil;
    private DispatcherTimer? finalPasteExpiryTimer;
    /// <summary>
    /// Computed once from the environment in the constructor and never changed afterwards.
    /// </summary>
    private readonly bool acceptanceSafeModeLatched;
    private Config config;
    /// <summary>
    /// TickCount64 deadline; key-ups before it bypass double-press detection entirely.
    /// </summary>
    private long suppressHotkeysUntil;
    /// <summary>
    /// Non-null while the host waits to record a new shortcut; the next key-down that maps to a
    /// hotkey is reported and clears it.
    /// </summary>
    private (string Feature, string CaptureId)? hotkeyCapture;
    /// <summary>
    /// Paste target per request id, stored on the dispatcher when a trigger completes.
    /// </summary>
    private readonly Dictionary<string, PasteTarget> pasteTargets = [];
    /// <summary>
    /// Anchor point per request id; a stale capture removes its own entry.
    /// </summary>
    private readonly Dictionary<string, NativePoint> requestAnchors = [];
    /// <summary>
    /// Incremented for every cursor trigger; a completion proceeds only if its generation still
    /// matches, so of two rapid triggers only the later one is shown.
    /// </summary>
    private long cursorCaptureGeneration;
    /// <summary>
    /// Same latest-wins counter as cursorCaptureGeneration, kept separately for action triggers so
    /// the two paths never cancel each other.
    /// </summary>
    private long actionCaptureGeneration;
    private readonly VoiceInputSessionLifecycle voiceInputSession = new();
    /// <summary>
    /// Request id of the dictation in progress, or null when none; the hook reads it to decide
    /// whether Escape cancels.
    /// </summary>
    private string? voiceInputRequestId;
    /// <summary>
    /// Acceptance safe mode only: whether the fixture listening surface is currently shown.
    /// </summary>
    private bool acceptanceVoiceVisible;
    /// <summary>
    /// Used as a set of request ids whose dictation the user cancelled; the byte value carries no
    /// meaning and ids compare ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> dictationCancellationIntents =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Given the paste dispatch callback and the cancellation check, so a result for a cancelled
    /// dictation can be recognised before it is pasted.
    /// </summary>
    private readonly DictationPasteCoordinator dictationPaste;

    /// <summary>
    /// Every dependency except the dispatcher is optional, so the hook, exit and output can be
    /// replaced; omitted ones fall back to the real platform calls.
    /// </summary>
    public OverlayHelper(
        Dispatcher dispatcher,
        Func<LowLevelKeyboardProc, nint>? installKeyboardHook = null,
        Action<int>? shutdown = null,
        Action<string>? writeLine = null)
    {
        this.dispatcher = dispatcher;
        // The default passes thread id 0 with the current module handle, which makes the low-level
        // hook global rather than bound to one thread.
        this.installKeyboardHook = installKeyboardHook ?? (callback =>
            NativeMethods.SetWindowsHookEx(
                NativeMethods.WH_KEYBOARD_LL,
                callback,
                NativeMethods.GetModuleHandle(null),
                0));
        this.shutdown = shutdown ?? (exitCode => Application.Current.Shutdown(exitCode));
        this.writeLine = writeLine ?? (line =>
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        });
        // The acceptance profile is read once, and both the safe-mode latch and the initial config
        // derive from the same value.
        string? acceptanceProfile =
            Environment.GetEnvironmentVariable("WELRAVIK_DESKTOP_NATIVE_ACCEPTANCE_PROFILE");
        acceptanceSafeModeLatched =
            NativeAcceptanceSafetyPolicy.IsEnvironmentRequested(acceptanceProfile);
        config = Config.InitialForAcceptanceProfile(acceptanceProfile);
        dictationPaste = new DictationPasteCoordinator(
            DispatchUnifiedDictationPaste,
            null,
            IsDictationCancellationRequested);
        // Each configured entry is expanded through AddAllowlistAlias, so the allowlist can also
        // hold process-name forms and not just the raw identifiers.
        foreach (string bundleId in config.Allowlist)
        {
            AddAllowlistAlias(bundleId);
        }
    }

    /// <summary>
    /// Maximum gap between two key-ups of the same hotkey for a double press, also reused as the
    /// suppression time after a capture. Key-ups at 1000 and 1300 ms give 300 ≤ 350, a double
    /// press; at 1000 and 1400 ms the gap is 400, so the second only records a new time.
    /// </summary>
    private const int DoublePressMs = 350;
    private const uint WeChatOcrScale = 2;
    private const int WorkspaceObservationMaxElements = 96;
    private const int WorkspaceObservationMaxVisitedNodes = 480;
    private const int WorkspaceObservationMaxDepth = 18;
    private const int WorkspaceObservationMaxMilliseconds = 250;
    private const int WorkspaceObservationMaxElementNameCharacters = 2048;
    private const int WorkspaceObservationMaxElementTextCharacters = 4000;
    private const int WorkspaceObservationMaxAutomationIdCharacters = 512;
    private const int WorkspaceObservationMaxRuntimeIdParts = 64;
    /// <summary>
    /// Longest wait, in milliseconds, for the background window probe once a screenshot exists;
    /// past it a bare preparation is used.
    /// </summary>
    private const int VisualFallbackProbeTimeoutMs = 450;
    private const string Version = "0.1.0-win";

    /// <summary>
    /// When installation fails the process exits with code 1, and the command reader is never
    /// started.
    /// </summary>
    public void Start()
    {
        if (!InstallKeyboardHook())
        {
            shutdown(1);
            return;
        }

        // The command reader runs on the thread pool and is not awaited; "ready" is emitted only
        // after it has been started.
        _ = Task.Run(ReadCommandsAsync);
        Emit(new { @event = "ready", version = Version });
        if (IsSyntheticInputEnabled())
        {
            EmitLog("warn", "debug synthetic keyboard input enabled");
        }
    }

    /// <summary>
    /// Paste, dock and dictation state are reset before the hook is removed, and the permission
    /// status is emitted once the handle is cleared.
    /// </summary>
    public void Stop()
    {
        forwardedHotkeyGate.Clear();
        finalPasteMachine.Reset();
        finalPastePreviewCapture = null;
        StopFinalPasteExpiryTimer();
        finalPasteWindow?.ClearAndHide();
        screenTaskDock?.Shutdown();
        dictation?.Hide();
        if (keyboardHook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(keyboardHook);
            keyboardHook = IntPtr.Zero;
        }
        EmitPermissionStatus();
    }

    private bool InstallKeyboardHook()
    {
        // The delegate is stored in the field before installation so it stays referenced for as
        // long as the hook lives.
        keyboardProc = KeyboardHookCallback;
        keyboardHook = installKeyboardHook(keyboardProc);
        if (keyboardHook == IntPtr.Zero)
        {
            EmitLog("error", "SetWindowsHookEx failed");
        }

        // Status is emitted whether installation succeeded or failed.
        EmitPermissionStatus();
        return keyboardHook != IntPtr.Zero;
    }

    /// <summary>
    /// Returning 1 swallows the event, while CallNextHookEx passes it on to other hooks and the
    /// target window. Events with a negative nCode skip every check and are passed on unchanged.
    /// </summary>
    private nint KeyboardHookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            // wParam carries the keyboard message id, and lParam points to the KBDLLHOOKSTRUCT for
            // this event.
            int message = wParam.ToInt32();
            KbdLlHookStruct data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            string? activeDictationId =
                Volatile.Read(ref voiceInputRequestId);

            // Virtual key 27 is Escape. During dictation it cancels the session, but the key is
            // still passed on so the foreground application receives it too.
            if (
                (message == NativeMethods.WM_KEYDOWN ||
                    message == NativeMethods.WM_SYSKEYDOWN) &&
                data.vkCode == 27 &&
                activeDictationId is not null)
            {
                MarkDictationCancellationIntent(activeDictationId);
                CancelVoiceInput();
                return NativeMethods.CallNextHookEx(keyboardHook, nCode, wParam, lParam);
            }

            // Acceptance Enter handling comes before capture and suppression so fixture surfaces
            // consume Enter first.
            if (TryHandleNativeAcceptanceInteraction(message, data.vkCode))
            {
                return 1;
            }

            // Capture only considers real key-downs (injected ones only when synthetic input is
            // allowed). The captured key is still passed on.
            if ((message == NativeMethods.WM_KEYDOWN || message == NativeMethods.WM_SYSKEYDOWN) &&
                !ShouldIgnoreInjectedKeyboardEvent(data.flags, IsSyntheticInputEnabled()) &&
                TryCaptureHotkey(data))
            {
                return NativeMethods.CallNextHookEx(keyboardHook, nCode, wParam, lParam);
            }

            // The gate decides from the paste phase, message, key and whether the Return
            // suppression window is still open.
            if (FinalPasteKeyboardGate.ShouldSwallow(
                    finalPasteMachine.Phase,
                    message,
                    data.vkCode,
                    Environment.TickCount64 < suppressFinalPasteReturnUntil))
            {
                return 1;
            }

            // Swallows the key-down of a cursor hotkey held back from the foreground application.
            if ((message == NativeMethods.WM_KEYDOWN || message == NativeMethods.WM_SYSKEYDOWN) &&
                ShouldSuppressForwardedHotkey(message, data))
            {
                return 1;
            }

            if (
                (message == NativeMethods.WM_KEYUP || message == NativeMethods.WM_SYSKEYUP) &&
                !ShouldIgnoreInjectedKeyboardEvent(data.flags, IsSyntheticInputEnabled()))
            {
                // While suppression is active, key-ups are neither recorded nor matched, so no
                // double press can start or complete.
                if (Environment.TickCount64 < suppressHotkeysUntil)
                {
                    return NativeMethods.CallNextHookEx(keyboardHook, nCode, wParam, lParam);
                }

                string? hotkey = Hotkey.FromKeyboardEvent(data);
                if (hotkey is not null)
                {
                    long now = Environment.TickCount64;
                    // A matching second key-up removes the entry, so a third quick press starts a
                    // new pair instead of firing again.
                    if (lastKeyUpAt.TryGetValue(hotkey, out long lastAt) && now - lastAt <= DoublePressMs)
                    {
                        lastKeyUpAt.Remove(hotkey);
                        HandleDoublePress(hotkey);
                    }
                    else
                    {
                        lastKeyUpAt[hotkey] = now;
                    }
                }

                // Runs after double-press detection, so a key-up whose key-down was swallowed
                // still counts toward a double press before it is swallowed itself.
                if (ShouldSuppressForwardedHotkey(message, data))
                {
                    return 1;
                }
            }
        }

        return NativeMethods.CallNextHookEx(keyboardHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Only Enter (virtual key 13) in acceptance safe mode is handled. Key-ups are swallowed
    /// whenever any surface is visible. A key-down goes to the first visible surface in the order
    /// voice, flow, panel and is swallowed even when AllowsAcceptanceEffect reports the effect as
    /// blocked.
    /// </summary>
    private bool TryHandleNativeAcceptanceInteraction(int message, uint virtualKey)
    {
        if (
            !config.AcceptanceSafeMode ||
            virtualKey != 13 ||
            (message != NativeMethods.WM_KEYDOWN &&
                message != NativeMethods.WM_SYSKEYDOWN &&
                message != NativeMethods.WM_KEYUP &&
                message != NativeMethods.WM_SYSKEYUP))
        {
            return false;
        }

        bool isKeyUp = message == NativeMethods.WM_KEYUP ||
            message == NativeMethods.WM_SYSKEYUP;
        if (isKeyUp)
        {
            return acceptanceVoiceVisible ||
                flow?.IsVisible == true ||
                panel?.IsVisible == true;
        }

        if (acceptanceVoiceVisible)
        {
            AllowsAcceptanceEffect(NativeAcceptanceEffect.DictationInsert);
            return true;
        }
        if (flow?.IsVisible == true)
        {
            AllowsAcceptanceEffect(NativeAcceptanceEffect.Execute);
            return true;
        }
        if (panel?.IsVisible == true)
        {
            AllowsAcceptanceEffect(NativeAcceptanceEffect.Select);
            return true;
        }
        return false;
    }

    /// <summary>
    /// True only for an event flagged as injected, at either integrity level, when synthetic input
    /// is not allowed. For example, the injected flag with allowSyntheticInput false gives true,
    /// and the same flags with true give false.
    /// </summary>
    internal static bool ShouldIgnoreInjectedKeyboardEvent(uint flags, bool allowSyntheticInput)
    {
        return (flags & (NativeMethods.LLKHF_INJECTED | NativeMethods.LLKHF_LOWER_IL_INJECTED)) != 0 &&
               !allowSyntheticInput;
    }

    /// <summary>
    /// A key-up is swallowed only if the gate holds its hotkey, and consuming it removes the entry.
    /// A key-down is swallowed only when no capture is pending, the cursor shortcut is enabled and
    /// not host-managed, the key is the cursor hotkey but not also the active voice hotkey, and the
    /// foreground window resolves to a bundle accepted by IsWeChatBundle.
    /// </summary>
    private bool ShouldSuppressForwardedHotkey(int message, KbdLlHookStruct data)
    {
        bool isKeyDown = message == NativeMethods.WM_KEYDOWN || message == NativeMethods.WM_SYSKEYDOWN;
        bool isKeyUp = message == NativeMethods.WM_KEYUP || message == NativeMethods.WM_SYSKEYUP;
        if (!isKeyDown && !isKeyUp)
        {
            return false;
        }

        if (ShouldIgnoreInjectedKeyboardEvent(data.flags, IsSyntheticInputEnabled()))
        {
            return false;
        }

        string? hotkey = Hotkey.FromKeyboardEvent(data);
        if (hotkey is null)
        {
            return false;
        }

        if (isKeyUp && forwardedHotkeyGate.TryConsume(hotkey))
        {
            return true;
        }

        // Key-ups that were not remembered stop here, and so does everything while a hotkey
        // capture is pending.
        if (!isKeyDown || hotkeyCapture is not null)
        {
            return false;
        }
        if (!config.Enabled || config.HostManagedCursorShortcut || hotkey != config.Hotkey)
        {
            return false;
        }
        if (
            config.VoiceInputEnabled &&
            !config.HostManagedVoiceInputShortcut &&
            hotkey == config.VoiceInputHotkey
        )
        {
            return false;
        }

        nint foregroundHandle = NativeMethods.GetForegroundWindow();
        if (foregroundHandle == IntPtr.Zero)
        {
            return false;
        }

        uint pid = NativeMethods.GetWindowProcessId(foregroundHandle);
        string processName = GetProcessName(pid);
        string title = NativeMethods.GetWindowTitle(foregroundHandle);
        string? bundleId = ResolveBundleId(foregroundHandle, processName, title);
        if (!IsWeChatBundle(bundleId))
        {
            return false;
        }

        // Remembering the hotkey here is what lets the later key-up be swallowed through
        // TryConsume.
        forwardedHotkeyGate.Remember(hotkey);
        EmitCaptureDebug("cursor_hotkey_suppressed_wechat", hotkey);
        EmitLog("info", $"cursor_hotkey_suppressed_wechat hotkey={hotkey}");
        return true;
    }

    /// <summary>
    /// Read on every call, so a change to the environment variable takes effect without a restart.
    /// Accepts 1, true, yes or on in any letter case; unset or any other value means false.
    /// </summary>
    private static bool IsSyntheticInputEnabled()
    {
        string? value = Environment.GetEnvironmentVariable("WELRAVIK_ALLOW_SYNTHETIC_INPUT");
        return value?.Equals("1", StringComparison.OrdinalIgnoreCase) == true ||
               value?.Equals("true", StringComparison.OrdinalIgnoreCase) == true ||
               value?.Equals("yes", StringComparison.OrdinalIgnoreCase) == true ||
               value?.Equals("on", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// The capture is cleared before emitting, so exactly one key is recorded per request.
    /// Recognition is then suppressed for DoublePressMs so the captured key's own key-up cannot
    /// begin a double press.
    /// </summary>
    private bool TryCaptureHotkey(KbdLlHookStruct data)
    {
        if (hotkeyCapture is null)
        {
            return false;
        }

        string? hotkey = Hotkey.FromKeyboardEvent(data);
        if (hotkey is null)
        {
            return false;
        }

        (string Feature, string CaptureId) capture = hotkeyCapture.Value;
        hotkeyCapture = null;
        SuppressHotkeyRecognition(DoublePressMs);
        Emit(new
        {
            @event = "hotkey_captured",
            requestId = capture.CaptureId,
            shortcutId = capture.Feature,
            hotkey,
        });
        return true;
    }

    /// <summary>
    /// Math.Max keeps a later deadline that is already pending, and clearing lastKeyUpAt discards
    /// any half-finished first press.
    /// </summary>
    private void SuppressHotkeyRecognition(int milliseconds)
    {
        suppressHotkeysUntil = Math.Max(
            suppressHotkeysUntil,
            Environment.TickCount64 + milliseconds);
        lastKeyUpAt.Clear();
    }

    /// <summary>
    /// Checked in order voice, action, then cursor, so when two features share a hotkey the earlier
    /// one wins. Host-managed shortcuts fall through silently, and a log line is written only when
    /// the matching feature is disabled.
    /// </summary>
    private void HandleDoublePress(string hotkey)
    {
        if (!config.HostManagedVoiceInputShortcut &&
            config.VoiceInputEnabled &&
            hotkey == config.VoiceInputHotkey)
        {
            ToggleVoiceInput();
            return;
        }

        if (!config.HostManagedActionShortcut && config.ActionEnabled && hotkey == config.ActionHotkey)
        {
            TriggerAction();
            return;
        }

        if (!config.HostManagedCursorShortcut && config.Enabled && hotkey == config.Hotkey)
        {
            TriggerCursor();
            return;
        }

        if (!config.ActionEnabled && hotkey == config.ActionHotkey)
        {
            EmitLog("info", $"double_press_suppressed action_disabled hotkey={hotkey}");
        }
        else if (!config.Enabled && hotkey == config.Hotkey)
        {
            EmitLog("info", $"double_press_suppressed cursor_disabled hotkey={hotkey}");
        }
    }

    /// <summary>
    /// In acceptance safe mode this only shows or hides the fixture listening surface and never
    /// starts a session.
    /// </summary>
    private void ToggleVoiceInput()
    {
        if (config.AcceptanceSafeMode)
        {
            dictation ??= new DictationWindow();
            if (acceptanceVoiceVisible)
            {
                dictation.HideDictation();
                acceptanceVoiceVisible = false;
            }
            else
            {
                dictation.ShowAcceptanceListening();
                acceptanceVoiceVisible = true;
                Emit(new
                {
                    @event = "native_acceptance_status",
                    status = "surface_shown",
                    surface = "voice-input",
                });
            }
            return;
        }

        if (!voiceInputSession.IsRecording)
        {
            // If the session refuses to start, nothing is emitted and no request id is assigned.
            if (!voiceInputSession.Start())
            {
                return;
            }
            // The id is "win-dictation-" followed by 32 hex digits. It is published before the
            // cancellation intent and any earlier paste for that id are cleared.
            string id = $"win-dictation-{Guid.NewGuid():N}";
            Volatile.Write(ref voiceInputRequestId, id);
            ClearDictationCancellationIntent(id);
            dictationPaste.Discard(id);
            Emit(new
            {
                @event = "dictation_trigger",
                requestId = id,
                action = "start",
                applicationCategory = CurrentApplicationCategory(),
            });
        }
        else
        {
            voiceInputSession.FinalizeSession();
            // If no id is active, a fresh one is generated, so the stop event always carries an
            // id.
            string id = Volatile.Read(ref voiceInputRequestId) ??
                $"win-dictation-{Guid.NewGuid():N}";
            dictation?.ShowFinalizing();
            Emit(new
            {
                @event = "dictation_trigger",
                requestId = id,
                action = "stop",
                applicationCategory = CurrentApplicationCategory(),
            });
        }
    }

    /// <summary>
    /// The cancellation intent is marked before the id is cleared, so paste handling that checks
    /// IsDictationCancellationRequested sees the cancel. The intent is dropped only after the
    /// cancel event is emitted. With no active id, only the session and the window are reset and no
    /// event is sent.
    /// </summary>
    private void CancelVoiceInput()
    {
        string? requestId = Volatile.Read(ref voiceInputRequestId);
        if (requestId is not null)
        {
            MarkDictationCancellationIntent(requestId);
        }
        voiceInputSession.Cancel();
        Volatile.Write(ref voiceInputRequestId, null);
        if (requestId is not null)
        {
            dictationPaste.Discard(requestId);
        }
        dictation?.HideDictation();
        if (requestId is not null)
        {
            Emit(new
            {
                @event = "dictation_trigger",
                requestId,
                action = "cancel",
                applicationCategory = CurrentApplicationCategory(),
            });
            ClearDictationCancellationIntent(requestId);
        }
    }

    /// <summary>
    /// Classifies by substring on the lowercased foreground process name, and the first matching
    /// group wins. A name containing both "mail" and "browser" gives "communication",
    /// "mycodeeditor" gives "code", and a name matching no group gives "other".
    /// </summary>
    private string CurrentApplicationCategory()
    {
        nint handle = NativeMethods.GetForegroundWindow();
        uint pid = NativeMethods.GetWindowProcessId(handle);
        string process = GetProcessName(pid).ToLowerInvariant();
        if (process.Contains("slack") || process.Contains("whatsapp") ||
            process.Contains("telegram") || process.Contains("discord") ||
            process.Contains("signal") || process.Contains("teams") ||
            process.Contains("outlook") || process.Contains("mail"))
        {
            return "communication";
        }
        if (process.Contains("code") || process.Contains("devenv") ||
            process.Contains("terminal") || process.Contains("powershell") ||
            process.Contains("cmd"))
        {
            return "code";
        }
        if (process.Contains("chrome") || process.Contains("edge") ||
            process.Contains("firefox") || process.Contains("browser"))
        {
            return "search";
        }
        if (process.Contains("word") || process.Contains("notion") ||
            process.Contains("onenote") || process.Contains("notepad"))
        {
            return "document";
        }
        return "other";
    }

    /// <summary>
    /// The seed, meaning the foreground window and cursor point, is taken at the moment of the
    /// press, while the slow capture with a visual draft runs on the thread pool.
    /// </summary>
    private void TriggerCursor()
    {
        if (config.AcceptanceSafeMode)
        {
            ShowAcceptanceDraftReview();
            return;
        }

        if (!TryBuildTriggerSeed(out TriggerSeed seed))
        {
            return;
        }

        long generation = Interlocked.Increment(ref cursorCaptureGeneration);
        // ContinueWith runs whether the task succeeded or faulted, and TryCompleteTrigger receives
        // the finished task either way.
        _ = Task.Run(() => BuildTrigger(seed, captureVisualDraft: true))
            .ContinueWith(task => dispatcher.BeginInvoke(() =>
            {
                if (!IsLatestCapture(generation, Volatile.Read(ref cursorCaptureGeneration)))
                {
                    requestAnchors.Remove(seed.RequestId);
                    EmitLog("info", $"trigger_capture_stale path=cursor request={seed.RequestId}");
                    return;
                }
                if (!TryCompleteTrigger(task, out Trigger trigger))
                {
                    return;
                }
                pasteTargets[trigger.RequestId] = trigger.PasteTarget;
                ShowThinking(trigger.RequestId, trigger.Point, "Thinking...");
                Emit(BuildCursorTriggerWirePayload(trigger));
            }));
    }

    /// <summary>
    /// When visual observation is on, the seed is built even for applications outside the
    /// allowlist. Any running dock task is cancelled before the new capture starts.
    /// </summary>
    private void TriggerAction()
    {
        if (config.AcceptanceSafeMode)
        {
            ShowAcceptanceAction();
            return;
        }

        if (!TryBuildTriggerSeed(
                out TriggerSeed seed,
                allowVisualScreenCapture: config.ScreenVisualObservationEnabled))
        {
            return;
        }
        screenTaskDock?.CancelForReplacement();
        long generation = Interlocked.Increment(ref actionCaptureGeneration);
        bool captureVisualScreenshot = config.ScreenVisualObservationEnabled;
        // The timestamp is UTC with millisecond precision and invariant culture, and it is taken
        // when the indicator is shown rather than when the capture finishes.
        string screenCaptureIndicatorShownAt =
            DateTime.UtcNow.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture);

        ShowThinking(seed.RequestId, seed.Point, captureVisualScreenshot || config.ScreenObservationEnabled ? "Reading this window..." : "Generating...");

        _ = Task.Run(() => BuildTrigger(seed, captureVisualScreenshot))
            .ContinueWith(task => dispatcher.BeginInvoke(() =>
            {
                if (!IsLatestCapture(generation, Volatile.Read(ref actionCaptureGeneration)))
                {
                    requestAnchors.Remove(seed.RequestId);
                    EmitLog("info", $"trigger_capture_stale path=action request={seed.RequestId}");
                    return;
                }
                if (!TryCompleteTrigger(task, out Trigger trigger))
                {
                    return;
                }
                pasteTargets[trigger.RequestId] = trigger.PasteTarget;
                var actionTrigger = BuildActionTriggerWirePayload(trigger);
                // The paste destination is attached only when there is no screenshot. The
                // indicator timestamp is attached when either a screenshot or a workspace
                // observation was captured.
                if (
                    trigger.VisualScreenshot is null &&
                    trigger.FinalPasteDestination is not null
                )
                {
                    actionTrigger["destination"] =
                        trigger.FinalPasteDestination.ToWireObject();
                }
                if (trigger.VisualScreenshot is not null)
                {
                    actionTrigger["screen_capture_indicator_shown_at"] =
                        screenCaptureIndicatorShownAt;
                }
                else if (trigger.WorkspaceObservation is not null)
                {
                    actionTrigger["screen_capture_indicator_shown_at"] =
                        screenCaptureIndicatorShownAt;
                }
                Emit(actionTrigger);
            }));
    }

    /// <summary>
    /// Returns the policy decision; a blocked effect is also reported as a status event and a log
    /// line.
    /// </summary>
    private bool AllowsAcceptanceEffect(NativeAcceptanceEffect effect)
    {
        bool allowed =
            NativeAcceptanceSafetyPolicy.Allows(config.AcceptanceSafeMode, effect);
        if (!allowed)
        {
            string wireEffect = NativeAcceptanceSafetyPolicy.WireEffect(effect);
            Emit(new
            {
                @event = "native_acceptance_status",
                status = "effect_blocked",
                effect = wireEffect,
            });
            EmitLog("info", $"acceptance_safe_effect_blocked effect={wireEffect}");
        }
        return allowed;
    }

    /// <summary>
    /// Shows fixed local candidates under one request id shared by the thinking bubble and the
    /// candidate list, then reports the surface as shown.
    /// </summary>
    private void ShowAcceptanceDraftReview()
    {
        NativePoint cursor = NativeMethods.GetCursorPoint();
        ShowThinking(
            "native-acceptance-draft-review",
            cursor,
            "Review fixture");
        ShowCandidates(
            "native-acceptance-draft-review",
            [
                "Thanks — I will review this and follow up.",
                "Could you share the missing detail before I decide?",
                "I cannot commit to this yet, but I can revisit it.",
            ],
            new DraftReviewModel(
                "native-acceptance-cycle",
                1,
                "Local-only native acceptance fixture. No reply can be selected or pasted.",
                [
                    new DraftReviewCandidateModel(
                        "acceptance-acknowledge",
                        "Acknowledge",
                        "Thanks — I will review this and follow up.",
                        ["Keeps the response bounded"],
                        "Acknowledge without committing",
                        ["Preserves the review boundary"],
                        ["Neutral and direct"],
                        []),
                    new DraftReviewCandidateModel(
                        "acceptance-ask",
                        "Ask",
                        "Could you share the missing detail before I decide?",
                        ["A required fact is missing"],
                        "Request clarification",
                        ["Avoids an unsupported decision"],
                        ["Concise and specific"],
                        []),
                    new DraftReviewCandidateModel(
                        "acceptance-decline",
                        "Decline",
                        "I cannot commit to this yet, but I can revisit it.",
                        ["No authority is available"],
                        "Decline the current request",
                        ["Keeps future review possible"],
                        ["Clear and respectful"],
                        []),
                ]));
        Emit(new
        {
            @event = "native_acceptance_status",
            status = "surface_shown",
            surface = "draft-review",
        });
    }

    /// <summary>
    /// The panel is dismissed first so only the flow surface remains, and the flow window is
    /// created once and reused.
    /// </summary>
    private void ShowAcceptanceAction()
    {
        panel?.DismissFromHost();
        flow ??= new FlowWindow(Emit, CopyText, AllowsAcceptanceEffect);
        flow.ShowFlow(new FlowModel(
            "native-acceptance-magic-action",
            NativeMethods.GetCursorPoint(),
            "Review local-only acceptance plan",
            [new FlowStepModel(1, "Verify the bounded native surface", "read")],
            "Unavailable",
            null,
            false,
            false));
        Emit(new
        {
            @event = "native_acceptance_status",
            status = "surface_shown",
            surface = "magic-action",
        });
    }

    /// <summary>
    /// On every failure path seed is left null, so callers must check the return value. Without
    /// allowVisualScreenCapture, applications that fail IsAllowed are rejected.
    /// </summary>
    private bool TryBuildTriggerSeed(
        out TriggerSeed seed,
        bool allowVisualScreenCapture = false)
    {
        seed = null!;
        nint handle = NativeMethods.GetForegroundWindow();
        if (handle == IntPtr.Zero)
        {
            EmitLog("debug", "trigger_suppressed no_foreground_window");
            return false;
        }

        uint pid = NativeMethods.GetWindowProcessId(handle);
        string processName = GetProcessName(pid);
        string title = NativeMethods.GetWindowTitle(handle);
        string? bundleId = ResolveBundleId(handle, processName, title);
        if (!IsAllowed(bundleId) && !allowVisualScreenCapture)
        {
            EmitLog("debug", $"trigger_suppressed app_not_allowed bundle={bundleId}");
            return false;
        }

        NativePoint point = NativeMethods.GetCursorPoint();
        // The request id is "win-" followed by 32 hex digits.
        seed = new TriggerSeed(
            $"win-{Guid.NewGuid():N}",
            bundleId,
            (int)pid,
            point,
            handle,
            title);
        return true;
    }

    /// <summary>
    /// Blocks its thread-pool thread on the screenshot. On the visual path the screenshot and the
    /// window probe start at the same time. A missing screenshot yields a trigger with only a bare
    /// paste target. Otherwise the probe is awaited up to VisualFallbackProbeTimeoutMs before
    /// falling back to a bare preparation.
    /// </summary>
    private Trigger BuildTrigger(
        TriggerSeed seed,
        bool captureVisualDraft)
    {
        Task<WindowsActiveWindowScreenshot?> screenshotTask = captureVisualDraft
            ? WindowsActiveWindowScreenshotCapture.CaptureAsync(
                seed.Hwnd,
                seed.BundleId,
                seed.WindowTitle)
            : Task.FromResult<WindowsActiveWindowScreenshot?>(null);
        Task<VisualTriggerPreparation>? probeTask = captureVisualDraft
            ? Task.Run(() => PrepareVisualTrigger(seed))
            : null;
        if (captureVisualDraft)
        {
            WindowsActiveWindowScreenshot? screenshot =
                screenshotTask
                    .GetAwaiter()
                    .GetResult();
            if (screenshot is null)
            {
                VisualTriggerPreparation bare = BareVisualTriggerPreparation(seed);
                return new Trigger(
                    seed.RequestId,
                    seed.BundleId,
                    seed.Pid,
                    seed.Point,
                    null,
                    null,
                    bare.PasteTarget,
                    null,
                    null,
                    null,
                    null);
            }

            VisualTriggerPreparation preparation =
                WaitForVisualTriggerPreparation(
                    probeTask,
                    VisualFallbackProbeTimeoutMs) ??
                BareVisualTriggerPreparation(seed);
            return FinishTrigger(seed, screenshot, preparation);
        }

        // The non-visual path runs the same capture steps as PrepareVisualTrigger, but passes
        // config.ScreenObservationEnabled to CaptureContext.
        string recipientName =
            CaptureRecipientName(seed.Hwnd, seed.BundleId, seed.WindowTitle);
        PasteTarget pasteTarget = CapturePasteTarget(
            seed.Hwnd,
            seed.Pid,
            seed.Point,
            seed.BundleId,
            ShouldClickBeforePaste(seed.BundleId));
        // For Outlook bundles only, a missing composer region is filled from the visible composer
        // around the focused element.
        ComposerCaptureRegion? composerRegion =
            !IsOutlookBundle(seed.BundleId)
                ? pasteTarget.ComposerRegion
                : pasteTarget.ComposerRegion ??
                    CaptureVisibleOutlookComposerRegion(
                        seed.Hwnd,
                        pasteTarget.FocusedElement);
        if (IsOutlookBundle(seed.BundleId))
        {
            EmitCaptureDebug(
                "outlook_composer_region",
                JsonSerializer.Serialize(DescribeComposerRegion(composerRegion)));
        }
        CapturedContext context = CaptureContext(
            seed.Hwnd,
            seed.BundleId,
            recipientName,
            composerRegion,
            config.ScreenObservationEnabled);
        string recipientBinding =
            ComputeRecipientBinding(seed.BundleId, recipientName);
        string conversationThreadBinding =
            CapturePlatformConversationThreadBinding(
                seed.Hwnd,
                seed.BundleId,
                recipientName);
        // The anchor is derived from the captured context text, so an empty capture still produces
        // an anchor string.
        string conversationAnchor = ComputeConversationAnchor(context.Text);
        VisualTriggerPreparation nonVisualPreparation = new(
            recipientName,
            pasteTarget,
            composerRegion,
            context,
            recipientBinding,
            conversationThreadBinding,
            conversationAnchor);
        return FinishTrigger(seed, null, nonVisualPreparation);
    }

    /// <summary>
    /// Runs on its own task alongside the screenshot, and always passes false for screen
    /// observation whatever the config says.
    /// </summary>
    private VisualTriggerPreparation PrepareVisualTrigger(TriggerSeed seed)
    {
        string recipientName =
            CaptureRecipientName(seed.Hwnd, seed.BundleId, seed.WindowTitle);
        PasteTarget pasteTarget = CapturePasteTarget(
            seed.Hwnd,
            seed.Pid,
            seed.Point,
            seed.BundleId,
            ShouldClickBeforePaste(seed.BundleId));
        ComposerCaptureRegion? composerRegion =
            !IsOutlookBundle(seed.BundleId)
                ? pasteTarget.ComposerRegion
                : pasteTarget.ComposerRegion ??
                    CaptureVisibleOutlookComposerRegion(
                        seed.Hwnd,
                        pasteTarget.FocusedElement);
        if (IsOutlookBundle(seed.BundleId))
        {
            EmitCaptureDebug(
                "outlook_composer_region",
                JsonSerializer.Serialize(DescribeComposerRegion(composerRegion)));
        }
        CapturedContext context = CaptureContext(
            seed.Hwnd,
            seed.BundleId,
            recipientName,
            composerRegion,
            false);
        string recipientBinding =
            ComputeRecipientBinding(seed.BundleId, recipientName);
        string conversationThreadBinding =
            CapturePlatformConversationThreadBinding(
                seed.Hwnd,
                seed.BundleId,
                recipientName);
        string conversationAnchor = ComputeConversationAnchor(context.Text);
        return new VisualTriggerPreparation(
            recipientName,
            pasteTarget,
            composerRegion,
            context,
            recipientBinding,
            conversationThreadBinding,
            conversationAnchor);
    }
}
