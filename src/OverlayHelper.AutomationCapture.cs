using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;

namespace MelsaTra;

internal sealed partial class OverlayHelper
{
    private static Rect? SafeBoundingRectangle(AutomationElement? element)
    {
        if (element == null) return null;
        try
        {
            var rect = element.Current.BoundingRectangle;
            // Provider exceptions and unusable rects both become null.
            return IsUsableRect(rect) ? rect : null;
        }
        catch
        {
            return null;
        }
    }
    private static bool IsConversationRegion(Rect bounds, Rect? rootRect, Rect? composerRect)
    {
        if (!IsUsableRect(bounds)) return false;
        if (rootRect.HasValue)
        {
            var root = rootRect.Value;
            // Elements lying wholly outside the root window are rejected. Elements that only
            // partly overlap it are kept.
            if (bounds.Right < root.Left || bounds.Left > root.Right || bounds.Bottom < root.Top || bounds.Top > root.Bottom)
            {
                return false;
            }
            // A short element (height 90 or less) that starts within 42 pixels of the root's top
            // edge is rejected as a title or header strip.
            if (bounds.Top < root.Top + 42 && bounds.Height <= 90)
            {
                return false;
            }
        }
        if (composerRect.HasValue)
        {
            var composer = composerRect.Value;
            // Anything starting 8 pixels above the composer, or lower, belongs to the typing area
            // and is not conversation.
            if (bounds.Top >= composer.Top - 8)
            {
                return false;
            }
        }
        return true;
    }
    private static bool IsUsableRect(Rect rect)
    {
        // A rect must be non-empty, not NaN, and between 2 and 12000 in both dimensions. Anything
        // outside that range is treated as an unreliable provider value.
        return !rect.IsEmpty &&
               !double.IsNaN(rect.Left) &&
               !double.IsNaN(rect.Top) &&
               rect.Width >= 2 &&
               rect.Height >= 2 &&
               rect.Width < 12000 &&
               rect.Height < 12000;
    }
    private static string NormalizeContextLine(string raw)
    {
        var value = raw
            .Replace("\u200E", "")
            .Replace("\u200F", "")
            .Replace("\u200B", "")
            .Replace("\uFEFF", "")
            .Trim();
        if (value.Length == 0) return "";
        var parts = value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        value = string.Join(" ", parts).Trim();
        // Zero-width and direction marks are removed, whitespace runs collapse to single spaces,
        // and the result is capped at 360 characters.
        return value.Length <= 360 ? value : value[..360].Trim();
    }
    private static IEnumerable<string> SplitContextCandidateLines(string raw)
    {
        var normalized = raw.Replace("\r", "\n").Trim();
        if (normalized.Length == 0) yield break;
        foreach (var rawLine in normalized.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            if (line.Length <= 220)
            {
                yield return line;
                continue;
            }
            // Only lines over 220 characters get here. Each date of the form d/m/yyyy, and a few
            // known toolbar or banner phrases, are pushed onto lines of their own, so one
            // flattened accessibility string breaks back into separate entries.
            var expanded = Regex.Replace(line, @"\b\d{1,2}/\d{1,2}/\d{4}\b", "\n$0\n");
            expanded = expanded
                .Replace("Messages and calls are end-to-end encrypted", "\nMessages and calls are end-to-end encrypted\n")
                .Replace("Reply Reply all Forward", "\nReply Reply all Forward\n")
                .Replace("Send Discard", "\nSend Discard\n");
            foreach (var expandedLine in expanded.Split('\n'))
            {
                var trimmed = expandedLine.Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed.Length <= 360)
                {
                    yield return trimmed;
                }
                else
                {
                    foreach (var chunk in SplitLongContextChunk(trimmed))
                    {
                        yield return chunk;
                    }
                }
            }
        }
    }
    private static IEnumerable<string> SplitLongContextChunk(string line)
    {
        var separators = new[] { ". ", "? ", "! ", "; " };
        var buffer = new StringBuilder();
        var index = 0;
        while (index < line.Length)
        {
            var next = -1;
            var separatorLength = 0;
            foreach (var separator in separators)
            {
                var found = line.IndexOf(separator, index, StringComparison.Ordinal);
                if (found >= 0 && (next < 0 || found < next))
                {
                    next = found;
                    separatorLength = separator.Length;
                }
            }

            // A piece runs up to and including the nearest separator, or to the end when none is
            // left. For "Hi. Ok? Go" the pieces are "Hi.", "Ok?" and "Go".
            var part = (next < 0 ? line[index..] : line[index..(next + separatorLength)]).Trim();
            // Moving the index past the separator guarantees progress, so the loop always ends.
            index = next >= 0 ? next + separatorLength : line.Length;
            if (part.Length == 0) continue;

            // Pieces join into chunks of at most 320 characters. A chunk is flushed only when it
            // already holds text, so a single piece longer than 320 is still returned whole.
            if (buffer.Length > 0 && buffer.Length + 1 + part.Length > 320)
            {
                yield return buffer.ToString();
                buffer.Clear();
            }
            if (buffer.Length > 0) buffer.Append(' ');
            buffer.Append(part);
        }

        if (buffer.Length > 0) yield return buffer.ToString();
    }
    private static string MaybePrefixSpeaker(string line, Rect bounds, Rect? rootRect, string bundleId)
    {
        if (!IsChatBundle(bundleId) || HasSpeakerPrefix(line) || rootRect == null) return line;
        var root = rootRect.Value;
        // Elements wider than 82% of the window are not treated as bubbles, because their centre
        // says nothing about which side they sit on.
        if (!IsUsableRect(bounds) || bounds.Width > root.Width * 0.82) return line;
        // This is the horizontal centre of the element as a fraction of the root width. An element
        // spanning 700 to 900 in a root from 0 to 1000 gives 0.8 and becomes "You:". The gap
        // between 0.48 and 0.58 stays unlabelled. Math.Max guards against dividing by zero.
        var relativeCenter = (bounds.Left + bounds.Width / 2 - root.Left) / Math.Max(1, root.Width);
        if (relativeCenter >= 0.58) return "You: " + line;
        if (relativeCenter <= 0.48) return "Them: " + line;
        return line;
    }
    private static bool HasSpeakerPrefix(string line)
    {
        var trimmed = line.TrimStart();
        return trimmed.StartsWith("You:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Them:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("You：", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Them：", StringComparison.OrdinalIgnoreCase);
    }
    private static string StripSpeakerPrefix(string line)
    {
        var trimmed = line.Trim();
        // Both the ASCII colon and the full-width colon count, to match HasSpeakerPrefix.
        var colon = trimmed.IndexOfAny(new[] { ':', '：' });
        // A speaker prefix is recognised only when a colon sits within the first 12 characters.
        // This keeps longer text that happens to contain a colon unchanged.
        if (colon > 0 && colon <= 12)
        {
            var prefix = trimmed[..colon].Trim();
            if (prefix.Equals("you", StringComparison.OrdinalIgnoreCase) ||
                prefix.Equals("them", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[(colon + 1)..].Trim();
            }
        }
        return trimmed;
    }
    private static string? ExtractWhatsAppRecipientName(string rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName)) return null;
        var value = rawName.Trim();
        const string prefix = "Type a message to ";
        // The recipient is whatever follows the prefix in the composer placeholder. Names without
        // the prefix give null.
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var candidate = value[prefix.Length..].Trim();
        if (!IsLikelyRecipientName(candidate)) return null;
        return candidate;
    }
    internal static string? ExtractOutlookRecipientName(string contextText)
    {
        if (string.IsNullOrWhiteSpace(contextText)) return null;
        var lines = contextText
            .Replace("\r", "\n")
            .Split('\n')
            .Select(NormalizeContextLine)
            .Where(line => line.Length > 0)
            .Take(16)
            .ToList();

        // A bare "From" line makes the next usable line the sender name. "From: Name" is handled
        // inline by stripping the label.
        var expectsName = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine;
            if (line.Equals("From", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("From:", StringComparison.OrdinalIgnoreCase))
            {
                expectsName = true;
                continue;
            }
            if (line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
            {
                line = line[5..].Trim();
                if (line.Length == 0)
                {
                    expectsName = true;
                    continue;
                }
                // After "From:" is stripped, the rest of the same line is checked as the name
                // below.
                expectsName = true;
            }
            // Header lines and timestamps are skipped without clearing expectsName, so the name
            // may come after them.
            if (line.Equals("To", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("To:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Cc:", StringComparison.OrdinalIgnoreCase) ||
                LooksLikeDateOrTime(line))
            {
                continue;
            }

            // This matches a "Name <addr@host>" line and returns the display name with quotes
            // removed. It is checked even when no "From" label was seen.
            var bracket = Regex.Match(line, @"^(?<name>[^<>]{1,80})\s*<[^<>\s]+@[^<>\s]+>$");
            if (bracket.Success)
            {
                var candidate = bracket.Groups["name"].Value.Trim().Trim('"');
                if (IsLikelyRecipientName(candidate)) return candidate;
            }
            if (expectsName)
            {
                expectsName = false;
                if (IsLikelyRecipientName(line)) return line.Trim('"');
            }
        }
        return null;
    }
    internal static string? ResolveOutlookRecipientName(string? composerRecipient, string? contextText)
    {
        if (!string.IsNullOrWhiteSpace(composerRecipient)) return composerRecipient.Trim();
        // Lines are scanned from the bottom up, so the composer nearest the end of the text wins.
        // An explicit composer recipient always takes priority.
        var contextComposerRecipient = (contextText ?? "")
            .Replace("\r", "\n")
            .Split('\n')
            .Reverse()
            .Select(ExtractOutlookComposerRecipientName)
            .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
        // This falls back to the sender found in the header.
        return contextComposerRecipient ?? ExtractOutlookRecipientName(contextText ?? "");
    }

    private static bool IsLikelyRecipientName(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (candidate.Length > 64) return false;
        // App names can appear where a contact name is expected, so they are rejected.
        if (candidate.Equals("wechat", StringComparison.OrdinalIgnoreCase)) return false;
        if (candidate.Equals("weixin", StringComparison.OrdinalIgnoreCase)) return false;
        if (candidate.Equals("whatsapp", StringComparison.OrdinalIgnoreCase)) return false;
        if (candidate.Equals("whatsapp root", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
    private PasteTarget CapturePasteTarget(
        nint hwnd,
        int pid,
        NativePoint restorePoint,
        string bundleId,
        bool clickBeforePaste)
    {
        AutomationElement? focused;
        var focusedHwnd = NativeMethods.GetFocusedWindow(hwnd);
        try
        {
            focused = AutomationElement.FocusedElement;
            if (focused != null)
            {
                var focusedPid = focused.Current.ProcessId;
                // Focus inside this overlay's own process is ignored. Otherwise the paste would
                // target the overlay rather than the app.
                if (focusedPid == Process.GetCurrentProcess().Id)
                {
                    focused = null;
                }
            }
            // When the native call finds no focused handle, the element's own window handle is
            // used, if it has one.
            if (focused != null && focusedHwnd == IntPtr.Zero)
            {
                var nativeHandle = focused.Current.NativeWindowHandle;
                if (nativeHandle != 0)
                {
                    focusedHwnd = new IntPtr(nativeHandle);
                }
            }
        }
        catch
        {
            focused = null;
        }
        // If no usable focused element was found, the first element inside the target window that
        // reports keyboard focus is searched for.
        if (focused == null)
        {
            try
            {
                focused = AutomationElement.FromHandle(hwnd)?
                    .FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.HasKeyboardFocusProperty, true));
            }
            catch
            {
                focused = null;
            }
        }
        var outlookComposerRegion = IsOutlookBundle(bundleId)
            ? CaptureBoundOutlookComposerRegion(hwnd, focused)
            : null;
        if (IsOutlookBundle(bundleId))
        {
            EmitCaptureDebug("outlook_focus_probe", JsonSerializer.Serialize(new
            {
                focused = focusedHwnd.ToInt64(),
                focusedElement = DescribeOutlookAutomationElement(focused),
                outlookComposerRegion = DescribeComposerRegion(outlookComposerRegion),
            }));
        }
        return new PasteTarget(hwnd, pid, bundleId, focused, focusedHwnd, restorePoint, clickBeforePaste, outlookComposerRegion, null, null, null);
    }
    private static ComposerCaptureRegion? CaptureBoundOutlookComposerRegion(nint hwnd, AutomationElement? focused)
    {
        try
        {
            if (focused == null || !NativeMethods.GetWindowRect(hwnd, out var window)) return null;
            var current = focused.Current;
            var controlType = current.ControlType.ProgrammaticName;
            var hasWritableValuePattern = HasWritableValuePattern(focused);
            var hasTextEditPattern = HasTextEditPattern(focused);
            // A region is captured only for an element that currently holds focus and is a
            // writable edit or a named body document. Anything else gives null.
            if (!IsCertifiedOutlookComposerElement(
                    controlType,
                    current.Name,
                    current.HasKeyboardFocus,
                    current.IsKeyboardFocusable,
                    hasWritableValuePattern,
                    hasTextEditPattern)) return null;
            if (SafeBoundingRectangle(focused) is not { } elementRect) return null;
            var windowWidth = window.Right - window.Left;
            var windowHeight = window.Bottom - window.Top;
            // Element coordinates are converted to window-relative values and clamped to the
            // window. Floor is used for the start and ceiling for the end, so partial pixels are
            // included.
            var left = Math.Max(0, (int)Math.Floor(elementRect.Left - window.Left));
            var top = Math.Max(0, (int)Math.Floor(elementRect.Top - window.Top));
            var right = Math.Min(windowWidth, (int)Math.Ceiling(elementRect.Right - window.Left));
            var bottom = Math.Min(windowHeight, (int)Math.Ceiling(elementRect.Bottom - window.Top));
            var candidate = new ComposerCaptureRegion(left, top, right - left, bottom - top);
            // A body editor may be shorter than the composer minimum. In that case it is stretched
            // to the window bottom before validation.
            return IsOutlookMessageBodyEditor(controlType, current.Name, hasTextEditPattern)
                ? ExpandOutlookMessageBodyCaptureRegion(windowWidth, windowHeight, candidate)
                : ValidateOutlookComposerCaptureRegion(windowWidth, windowHeight, candidate);
        }
        catch
        {
            return null;
        }
    }
    private ComposerCaptureRegion? CaptureVisibleOutlookComposerRegion(nint hwnd, AutomationElement? focused)
    {
        try
        {
            if (!NativeMethods.GetWindowRect(hwnd, out var window)) return null;
            var width = window.Right - window.Left;
            var height = window.Bottom - window.Top;
            var elements = new List<AutomationElement>();
            var elementsVisited = 0;
            var candidateSnapshots = new List<object>();
            // The focused element goes first so it is always considered, even if the tree scan
            // misses it.
            if (focused != null) elements.Add(focused);
            var root = AutomationElement.FromHandle(hwnd);
            if (root != null)
            {
                // This loads the whole subtree, which can be slow on large windows. The count is
                // kept for the debug output.
                var descendants = root.FindAll(TreeScope.Subtree, System.Windows.Automation.Condition.TrueCondition);
                foreach (System.Windows.Automation.AutomationElement element in descendants)
                {
                    if (element == null) continue;
                    elementsVisited++;
                    var current = element.Current;
                    if (!IsVisibleOutlookComposerCandidate(
                            current.ControlType.ProgrammaticName,
                            current.Name,
                            HasWritableValuePattern(element),
                            HasTextEditPattern(element))) continue;
                    elements.Add(element);
                    candidateSnapshots.Add(DescribeOutlookAutomationElement(element));
                }
            }

            // Visible candidate rects are converted to window-relative regions. Of those that
            // validate, the one lowest in the window is chosen.
            var region = elements
                .Select(SafeBoundingRectangle)
                .Where(rect => rect != null)
                .Select(rect => rect!.Value)
                .Select(rect => new ComposerCaptureRegion(
                    Math.Max(0, (int)Math.Floor(rect.Left - window.Left)),
                    Math.Max(0, (int)Math.Floor(rect.Top - window.Top)),
                    Math.Min(width, (int)Math.Ceiling(rect.Right - window.Left)) - Math.Max(0, (int)Math.Floor(rect.Left - window.Left)),
                    Math.Min(height, (int)Math.Ceiling(rect.Bottom - window.Top)) - Math.Max(0, (int)Math.Floor(rect.Top - window.Top))))
                .Select(candidate => ValidateOutlookConversationCaptureRegion(width, height, candidate))
                .Where(candidate => candidate != null)
                .OrderByDescending(candidate => candidate!.Top)
                .FirstOrDefault();
            EmitCaptureDebug("outlook_composer_probe", JsonSerializer.Serialize(new
            {
                elementsVisited,
                descendants = candidateSnapshots.Count,
                candidates = candidateSnapshots,
                focused = DescribeOutlookAutomationElement(focused),
                region = DescribeComposerRegion(region),
            }));
            return region;
        }
        catch
        {
            EmitCaptureDebug("outlook_composer_probe", "error");
            return null;
        }
    }

    private static object DescribeOutlookAutomationElement(AutomationElement? element)
    {
        if (element == null) return new { available = false };
        try
        {
            var current = element.Current;
            var rect = SafeBoundingRectangle(element);
            // Only the length of the name is logged, never the name text itself.
            return new
            {
                available = true,
                controlType = current.ControlType.ProgrammaticName,
                name = current.Name?.Length ?? 0,
                focus = current.HasKeyboardFocus,
                focusable = current.IsKeyboardFocusable,
                writableValue = HasWritableValuePattern(element),
                textEdit = HasTextEditPattern(element),
                messageBodyEditor = IsOutlookMessageBodyEditor(current.ControlType.ProgrammaticName, current.Name, HasTextEditPattern(element)),
                size = rect is { } value
                    ? new { left = value.Left, top = value.Top, width = value.Width, height = value.Height }
                    : null,
            };
        }
        catch
        {
            // A failure while reading properties is still reported as available, so it can be told
            // apart from a null element.
            return new { available = true, descriptionError = true };
        }
    }

    private static object? DescribeComposerRegion(ComposerCaptureRegion? region)
    {
        return region == null
            ? null
            : new { left = region.Left, top = region.Top, width = region.Width, height = region.Height };
    }
    private static bool IsOutlookMessageBodyEditor(string? controlType, string? name, bool hasTextEditPattern)
    {
        if (hasTextEditPattern) return true;
        if (!string.Equals(controlType?.Trim(), "ControlType.Edit", StringComparison.OrdinalIgnoreCase)) return false;
        var normalized = name?.Trim() ?? "";
        return normalized.Equals("Message body", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Body", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("compose", StringComparison.OrdinalIgnoreCase);
    }

    internal static ComposerCaptureRegion? ExpandOutlookMessageBodyCaptureRegion(int width, int height, ComposerCaptureRegion? candidate)
    {
        var constrained = ValidateOutlookComposerCaptureRegion(width, height, candidate);
        if (constrained != null) return constrained;
        // Expansion is tried only for a candidate at least 24 pixels tall that starts inside the
        // window. The result must still pass validation.
        if (candidate == null || candidate.Height < 24 || candidate.Top >= height) return null;
        var expanded = candidate with { Height = height - candidate.Top };
        return ValidateOutlookComposerCaptureRegion(width, height, expanded);
    }
    private static bool HasWritableValuePattern(AutomationElement element)
    {
        try
        {
            return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) &&
                   pattern is ValuePattern valuePattern &&
                   !valuePattern.Current.IsReadOnly;
        }
        catch
        {
            return false;
        }
    }
    private static bool HasTextEditPattern(AutomationElement element)
    {
        try
        {
            var pattern = AutomationPattern.LookupById(10032);
            return pattern != null && element.TryGetCurrentPattern(pattern, out _);
        }
        catch
        {
            return false;
        }
    }
    internal static bool IsVisibleOutlookComposerCandidate(
        string? controlType,
        string? name,
        bool hasWritableValuePattern,
        bool hasTextEditPattern)
    {
        var normalizedType = controlType?.Trim() ?? "";
        var normalizedName = name?.Trim() ?? "";
        if (normalizedName.Equals("Message body", StringComparison.OrdinalIgnoreCase) ||
            normalizedName.Equals("Body", StringComparison.OrdinalIgnoreCase) ||
            normalizedName.Contains("compose", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (normalizedType.Equals("ControlType.Edit", StringComparison.OrdinalIgnoreCase))
        {
            return hasWritableValuePattern || hasTextEditPattern;
        }
        // A document counts as a candidate only if it supports the text-edit pattern. Named body
        // elements count whatever their type.
        return normalizedType.Equals("ControlType.Document", StringComparison.OrdinalIgnoreCase) &&
               hasTextEditPattern;
    }
    internal static bool IsCertifiedOutlookComposerElement(
        string? controlType,
        string? name,
        bool hasKeyboardFocus,
        bool isKeyboardFocusable,
        bool hasWritableValuePattern,
        bool hasTextEditPattern)
    {
        // Both focus flags must hold before any type check is made.
        if (!hasKeyboardFocus || !isKeyboardFocusable) return false;
        var normalizedType = controlType?.Trim() ?? "";
        var normalizedName = name?.Trim() ?? "";
        if (normalizedType.Equals("ControlType.Edit", StringComparison.OrdinalIgnoreCase))
        {
            return hasWritableValuePattern || hasTextEditPattern;
        }
        return normalizedType.Equals("ControlType.Document", StringComparison.OrdinalIgnoreCase)
            && hasTextEditPattern
            && (normalizedName.Equals("Message body", StringComparison.OrdinalIgnoreCase)
                || normalizedName.Equals("Body", StringComparison.OrdinalIgnoreCase)
                || normalizedName.Contains("compose", StringComparison.OrdinalIgnoreCase));
    }
    internal static ComposerCaptureRegion? ValidateOutlookComposerCaptureRegion(
        int width,
        int height,
        ComposerCaptureRegion? candidate)
    {
        // The window must be at least 520 by 320. The region must fit inside it, be at least 220
        // by 80, and start in the lower 55% of the height.
        if (candidate == null || width < 520 || height < 320) return null;
        if (candidate.Left < 0 ||
            candidate.Top < 0 ||
            candidate.Left + candidate.Width > width ||
            candidate.Top + candidate.Height > height) return null;
        if (candidate.Width < 220 || candidate.Height < 80) return null;
        if (candidate.Top < height * 0.45) return null;
        return candidate;
    }
    private static ComposerCaptureRegion? ValidateOutlookConversationCaptureRegion(
        int width,
        int height,
        ComposerCaptureRegion? candidate)
    {
        if (candidate == null || width < 520 || height < 320) return null;
        if (candidate.Left < 0 ||
            candidate.Top < 0 ||
            candidate.Left + candidate.Width > width ||
            candidate.Top + candidate.Height > height) return null;
        // This matches the composer rule except for the minimum height, which is 24 pixels.
        if (candidate.Width < 220 || candidate.Height < 24) return null;
        if (candidate.Top < height * 0.45) return null;
        return candidate;
    }
    private static void WalkAutomation(
        AutomationElement element,
        List<string> lines,
        ref int seen,
        int depth,
        TreeWalker? walker = null,
        int maxSeen = 180,
        int maxDepth = 8)
    {
        walker ??= TreeWalker.ControlViewWalker;
        // The counter goes up before the check, and the walk stops after about 180 elements or at
        // depth 8. Because it is passed by ref, the limit covers the whole tree and not each
        // branch.
        if (seen++ > maxSeen || depth > maxDepth) return;
        AddElementText(element, lines);
        AutomationElement? child = null;
        try
        {
            child = walker.GetFirstChild(element);
        }
        catch
        {
            // Some UIA providers can expose partially constructed children.
        }
        // After a recursive call uses up the budget, the remaining siblings are skipped.
        while (child != null && seen <= maxSeen)
        {
            WalkAutomation(child, lines, ref seen, depth + 1, walker, maxSeen, maxDepth);
            try
            {
                child = walker.GetNextSibling(child);
            }
            catch
            {
                break;
            }
        }
    }
    private static void AddElementText(AutomationElement element, List<string> lines)
    {
        try
        {
            var name = element.Current.Name?.Trim();
            if (!string.IsNullOrWhiteSpace(name)) AddUnique(lines, name);
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var valueObj) &&
                valueObj is ValuePattern valuePattern)
            {
                var value = valuePattern.Current.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(value)) AddUnique(lines, value);
            }
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textObj) &&
                textObj is TextPattern textPattern)
            {
                // Document text is read up to 8000 characters for each element.
                var text = textPattern.DocumentRange.GetText(8000)?.Trim();
                if (!string.IsNullOrWhiteSpace(text)) AddUnique(lines, text);
            }
        }
        catch
        {
            // Accessibility trees are app-specific and often inconsistent.
        }
    }
    private static void AddUnique(List<string> lines, string value)
    {
        // Single-character values are dropped, and exact duplicates keep only their first
        // position.
        if (value.Length <= 1) return;
        if (!lines.Contains(value)) lines.Add(value);
    }
    private static List<string> ReadElementTextLines(AutomationElement element)
    {
        var pieces = new List<string>();
        var seen = 0;
        WalkAutomation(element, pieces, ref seen, 0);
        // One piece can hold a multi-line document or value, so it is split back into lines.
        return pieces
            .SelectMany(piece => piece.Replace("\r", "\n").Split('\n'))
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
    }
    /// <summary>
    /// Walks the Control view depth first in document order and returns true when a budget cut the
    /// walk short: the node count, the time, the depth, or the visitor returning false.
    /// </summary>
    private static bool WalkControlView(
        AutomationElement root,
        int maxVisited,
        int maxDepth,
        int maxMilliseconds,
        Func<AutomationElement, bool> visit)
    {
        var walker = TreeWalker.ControlViewWalker;
        var clock = Stopwatch.StartNew();
        var pending = new Stack<(AutomationElement Element, int Depth)>();
        pending.Push((root, 0));
        var visited = 0;
        var truncated = false;
        while (pending.Count > 0)
        {
            if (visited >= maxVisited || clock.ElapsedMilliseconds >= maxMilliseconds) return true;
            var (element, depth) = pending.Pop();
            visited++;
            if (!visit(element)) return true;
            var children = new List<AutomationElement>();
            try
            {
                for (var child = walker.GetFirstChild(element); child != null; child = walker.GetNextSibling(child))
                {
                    // A child past the depth or node budget is never read; seeing it is enough to
                    // know the walk is incomplete.
                    if (depth >= maxDepth || visited + pending.Count + children.Count >= maxVisited)
                    {
                        truncated = true;
                        break;
                    }
                    children.Add(child);
                }
            }
            catch
            {
                // Some UIA providers can expose partially constructed children.
            }
            // Pushed in reverse so siblings are visited top to bottom.
            for (var index = children.Count - 1; index >= 0; index--) pending.Push((children[index], depth + 1));
        }
        return truncated;
    }
    private static WindowsObservationElementCapture CaptureWorkspaceObservationElements(AutomationElement? root)
    {
        var elements = new List<WindowsObservationElement>();
        if (root == null) return new WindowsObservationElementCapture(elements, 0, false);
        var secureFieldsRemoved = 0;
        var cut = false;
        string? Bound(string? value, int max)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed)) return null;
            if (trimmed.Length <= max) return trimmed;
            cut = true;
            return trimmed[..max];
        }
        var truncated = WalkControlView(
            root,
            WorkspaceObservationMaxVisitedNodes,
            WorkspaceObservationMaxDepth,
            WorkspaceObservationMaxMilliseconds,
            element =>
            {
                try
                {
                    var current = element.Current;
                    // Password fields are counted but never read, so no secret reaches the
                    // observation.
                    if (current.IsPassword)
                    {
                        secureFieldsRemoved++;
                        return true;
                    }
                    // The runtime id is unique in the session; the automation id only stands in
                    // when a provider gives no runtime id.
                    var runtimeId = element.GetRuntimeId();
                    if (runtimeId is { Length: > WorkspaceObservationMaxRuntimeIdParts }) cut = true;
                    var identityKey = runtimeId is { Length: > 0 }
                        ? "uia:" + string.Join('.', runtimeId.Take(WorkspaceObservationMaxRuntimeIdParts))
                        : Bound(current.AutomationId, WorkspaceObservationMaxAutomationIdCharacters) is { } automationId
                            ? "uia-id:" + automationId
                            : null;
                    var name = Bound(current.Name, WorkspaceObservationMaxElementNameCharacters);
                    var text = Bound(
                        ReadAutomationValue(element) ??
                            (element.TryGetCurrentPattern(TextPattern.Pattern, out var textPattern)
                                ? ((TextPattern)textPattern).DocumentRange.GetText(WorkspaceObservationMaxElementTextCharacters + 1)
                                : null),
                        WorkspaceObservationMaxElementTextCharacters);
                    var editable = HasWritableValuePattern(element);
                    // Unnamed structural panes carry no evidence and would spend the element
                    // budget, so only elements with text, input or focus are kept.
                    if (identityKey == null || (name == null && text == null && !editable && !current.HasKeyboardFocus))
                    {
                        return true;
                    }
                    var rect = current.BoundingRectangle;
                    elements.Add(new WindowsObservationElement(
                        identityKey,
                        current.ControlType.ProgrammaticName.Replace("ControlType.", ""),
                        name,
                        text,
                        IsUsableRect(rect) ? new WindowsObservationBounds(rect.X, rect.Y, rect.Width, rect.Height) : null,
                        current.IsEnabled,
                        current.HasKeyboardFocus,
                        element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selection) &&
                            ((SelectionItemPattern)selection).Current.IsSelected,
                        editable,
                        current.IsOffscreen,
                        [],
                        0.9));
                }
                catch
                {
                    // An element that vanished mid-read is skipped; the rest of the tree is still
                    // worth observing.
                }
                return elements.Count < WorkspaceObservationMaxElements;
            });
        return new WindowsObservationElementCapture(elements, secureFieldsRemoved, truncated || cut);
    }
    /// <summary>
    /// The observation is optional evidence, so a failed walk only drops it; the message is left
    /// out because provider errors can quote window content.
    /// </summary>
    private WindowsObservationElementCapture? CaptureWorkspaceObservationFromAutomation(IntPtr hwnd, AutomationElement root)
    {
        try
        {
            return CaptureWorkspaceObservationElements(root);
        }
        catch
        {
            EmitLog("warn", $"workspace_observation_capture_failed hwnd=0x{hwnd.ToInt64():X} content=redacted");
            return null;
        }
    }
    /// <summary>
    /// WeChat only. The message list items right of the chat list give the visible text, and the
    /// OCR geometry of the same pane gives who said each line.
    /// </summary>
    private CapturedContext? CaptureVisibleConversationContext(
        IntPtr hwnd,
        AutomationElement root,
        string bundleId,
        string? recipientName)
    {
        if (!IsWeChatBundle(bundleId) || string.IsNullOrWhiteSpace(recipientName)) return null;
        if (SafeBoundingRectangle(root) is not { } rootRect) return null;
        var composerRect = SafeBoundingRectangle(TryFindEditableElement(root, bundleId));
        // The chat list items also hold message previews, so only items inside the chat pane that
        // the OCR capture reads are taken.
        var paneLeft = rootRect.Left + ComputeWeChatChatLeftInset((int)rootRect.Width);
        var lines = new List<CapturedContextLine>();
        WalkControlView(
            root,
            WorkspaceObservationMaxVisitedNodes,
            WorkspaceObservationMaxDepth,
            WorkspaceObservationMaxMilliseconds,
            element =>
            {
                try
                {
                    if (element.Current.ControlType != ControlType.ListItem ||
                        SafeBoundingRectangle(element) is not { } bounds ||
                        bounds.Left < paneLeft ||
                        !IsConversationRegion(bounds, rootRect, composerRect))
                    {
                        return true;
                    }
                    foreach (var line in SplitContextCandidateLines(element.Current.Name ?? ""))
                    {
                        lines.Add(new CapturedContextLine(NormalizeContextLine(line), bounds));
                    }
                }
                catch
                {
                    // Message items are recycled while the list scrolls; a vanished one is skipped.
                }
                return true;
            });
        var visibleLines = lines
            .Where(line => line.Text.Length > 0)
            .OrderBy(line => line.Bounds.Top)
            .ThenBy(line => line.Bounds.Left)
            .Select(line => line.Text)
            .Distinct()
            .ToList();
        if (visibleLines.Count < 2) return null;
        return BuildWeChatUiaHybridContext(visibleLines, CaptureChatOcrContext(hwnd, bundleId, recipientName), recipientName);
    }
    private static bool IsWeChatBundle(string bundleId)
    {
        var normalized = bundleId.Trim().ToLowerInvariant();
        return normalized is "wechat.exe" or "weixin.exe" or "wechatappex.exe" or "wechat" or "weixin" or "wechatappex";
    }
    private static bool IsWhatsAppBundle(string bundleId)
    {
        var normalized = bundleId.Trim().ToLowerInvariant();
        return normalized is "whatsapp.exe" or "whatsapp.root.exe" or "whatsapp" or "whatsapp.root";
    }
    private static bool IsOutlookBundle(string bundleId)
    {
        var normalized = bundleId.Trim().ToLowerInvariant();
        return normalized is "outlook.exe" or "outlook" or "olk.exe" or "olk" or "hxoutlook.exe" or "hxoutlook";
    }
    private static bool IsNewOutlookBundle(string bundleId)
    {
        var normalized = bundleId.Trim().ToLowerInvariant();
        return normalized is "olk.exe" or "olk" or "hxoutlook.exe" or "hxoutlook";
    }
    private static bool IsChatBundle(string bundleId)
    {
        return IsWeChatBundle(bundleId) || IsWhatsAppBundle(bundleId);
    }
    private static bool ShouldClickBeforePaste(string bundleId)
    {
        return IsWeChatBundle(bundleId) || IsWhatsAppBundle(bundleId) || IsOutlookBundle(bundleId);
    }
    private static bool IsGenericWeChatTitle(string title)
    {
        var trimmed = title.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ||
               trimmed.Equals("WeChat", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("Weixin", StringComparison.OrdinalIgnoreCase);
    }
    private static bool IsGenericWhatsAppTitle(string title)
    {
        var trimmed = title.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ||
               trimmed.Equals("WhatsApp", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("WhatsApp Root", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("WhatsApp.Root", StringComparison.OrdinalIgnoreCase);
    }
    private static bool HasUsefulConversationText(string text, string? recipientName = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var lines = text
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => IsLikelyConversationContextLine(line, "", recipientName))
            .ToList();
        // With fewer than two conversation lines, the text still counts if one line, without its
        // speaker prefix, has at least 12 characters including some whitespace.
        if (lines.Count < 2) return lines.Any(line =>
        {
            var text = StripSpeakerPrefix(line);
            return text.Length >= 12 && text.Count(char.IsWhiteSpace) >= 1;
        });
        return true;
    }
}
