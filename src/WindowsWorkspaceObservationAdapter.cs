/*
 * Turns an active-window capture into a workspace-observation v1 dictionary. The capture can be UI
 * Automation elements and context text, or locally recognised text blocks. Both public builders
 * feed Compose, which bounds the title, filters and budgets elements through PrepareElements,
 * builds evidence entries, and hashes a version fingerprint. Identifiers are lowercase SHA-256
 * hex: windowRef covers app, process, handle and bounds, and each element ref covers windowRef
 * plus identity key, so every ref changes when the window moves. Any failed gate, or nothing left
 * to report, yields null rather than a partial observation.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelsaTra;

internal static class WindowsWorkspaceObservationAdapter
{
    /// <summary>
    /// Each limit counts UTF-16 characters after NormalizeAndBound strips invisible characters and
    /// trims.
    /// </summary>
    private const int MaxContextCharacters = 16_000;
    private const int MaxTitleCharacters = 1_024;
    private const int MaxElementCharacters = 16_000;
    private const int MaxElementNameCharacters = 2_048;
    private const int MaxElementRoleCharacters = 128;
    private const int MaxElementIdentityCharacters = 512;
    /// <summary>
    /// Caps accepted elements, not scanned ones; elements rejected by filters do not use up slots.
    /// </summary>
    private const int MaxElementCount = 96;
    /// <summary>
    /// One budget shared by the title and by every accepted element's name and text; context text
    /// is bounded separately by MaxContextCharacters.
    /// </summary>
    private const int MaxSemanticCharacters = 12_000;
    private const int MaxAssociationCount = 32;

    /// <summary>
    /// Allowlist of desktop app ids, compared case-insensitively; BuildUiaActiveWindow returns null
    /// for any app id not listed.
    /// </summary>
    private static readonly HashSet<string> SupportedDesktopAppIds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "wechat.exe",
            "weixin.exe",
            "wechatappex.exe",
            "whatsapp.exe",
            "whatsapp.root",
            "whatsapp.root.exe",
            "slack.exe",
            "discord.exe",
            "telegram.exe",
            "signal.exe",
            "outlook.exe",
            "olk.exe",
            "hxoutlook.exe",
            "ms-teams.exe",
            "teams.exe",
        };

    /// <summary>
    /// Checked before the allowlist, so these ids are rejected even if they were ever added to
    /// SupportedDesktopAppIds.
    /// </summary>
    private static readonly HashSet<string> BrowserAppIds =
        new(StringComparer.OrdinalIgnoreCase) { "chrome.exe", "msedge.exe", "arc.exe" };

    internal static Dictionary<string, object?>? BuildUiaActiveWindow(
        bool enabled,
        string requestId,
        string? appId,
        int processId,
        long nativeWindowIdentity,
        string? title,
        string? contextText,
        string? contextSource,
        WindowsObservationBounds bounds,
        DateTimeOffset capturedAt,
        WindowsObservationElementCapture? elementCapture = null)
    {
        // Context text is used only when its source is "uia" or "uia_raw"; for any other source it
        // is discarded even if non-empty.
        var semanticUia = IsSemanticUiaSource(contextSource);
        var capturedElementCount = elementCapture?.Elements?.Count ?? 0;

        // Gates: request id must be non-blank and at most 512 characters, and process id and
        // handle must be set. Bounds must be usable, and there must be semantic context or at
        // least one element. For example, source "ocr" with zero elements returns null. Set
        // lookups use appId before trimming.
        if (!enabled
            || string.IsNullOrWhiteSpace(requestId)
            || requestId.Length > MaxElementIdentityCharacters
            || string.IsNullOrWhiteSpace(appId)
            || processId <= 0
            || nativeWindowIdentity == 0
            || !IsUsable(bounds)
            || (!semanticUia && capturedElementCount == 0)
            || BrowserAppIds.Contains(appId)
            || !SupportedDesktopAppIds.Contains(appId))
        {
            return null;
        }

        // Trimmed only after the gates, so the trimmed value is what the hashes and output carry.
        var normalizedAppId = appId.Trim();
        // Passing null for non-semantic sources makes boundedContext empty, so Compose then needs
        // elements to return anything.
        var boundedContext = NormalizeAndBound(
            semanticUia ? contextText : null,
            MaxContextCharacters,
            out var contextTruncated);
        var windowRef = WindowRef(normalizedAppId, processId, nativeWindowIdentity, bounds);
        // The surface id is derived from windowRef, so it changes whenever windowRef does.
        return Compose(
            requestId,
            normalizedAppId,
            processId,
            windowRef,
            "surface-" + windowRef,
            title,
            boundedContext,
            contextTruncated,
            contextSource,
            "uia",
            bounds,
            capturedAt,
            elementCapture);
    }

    /// <summary>
    /// The same schema and limits for text recognised locally in a window the grant already names:
    /// each block becomes one text element with "ocr" as its source. Null when no block survives.
    /// </summary>
    internal static Dictionary<string, object?>? BuildLocalOcrActiveWindow(
        string requestId,
        string appId,
        int processId,
        string windowRef,
        string surfaceId,
        string? title,
        WindowsObservationBounds bounds,
        IReadOnlyList<ActiveWindowLocalOcrBlock> blocks,
        DateTimeOffset capturedAt)
    {
        // Recognition has no element tree, so each block's identity is its position in the
        // reading order; refs stay stable for the same window and layout.
        var elements = blocks
            .Select((block, index) => new WindowsObservationElement(
                FormattableString.Invariant($"ocr:{index}"),
                "Text",
                null,
                block.Text,
                block.Bounds,
                null,
                false,
                false,
                false,
                false,
                [],
                block.Confidence))
            .ToArray();
        // No app allowlist is checked here. Context is empty, so an empty block list, or one whose
        // blocks all fail PrepareElements' filters (outside the window, confidence outside 0 to
        // 1), returns null. Ids "ocr:0", "ocr:1", ... are unique, so dedup never drops a block.
        return Compose(
            requestId,
            appId.Trim(),
            processId,
            windowRef,
            surfaceId,
            title,
            string.Empty,
            false,
            null,
            "ocr",
            bounds,
            capturedAt,
            new WindowsObservationElementCapture(elements, 0, false));
    }

    /// <summary>
    /// Bounds use g17 with the invariant culture so every double round-trips exactly and the hash
    /// input does not vary with the current culture. The window reference hashes app, process,
    /// native handle and exact bounds, so moving or resizing the window yields a new windowRef and
    /// with it new element refs and surface id.
    /// </summary>
    internal static string WindowRef(
        string appId,
        int processId,
        long nativeWindowIdentity,
        WindowsObservationBounds bounds)
    {
        var boundsKey = FormattableString.Invariant(
            $"{bounds.X:g17}:{bounds.Y:g17}:{bounds.Width:g17}:{bounds.Height:g17}");
        // App id is trimmed and lowercased here, so case variants of the same app map to the same
        // windowRef.
        return Sha256($"window:{appId.Trim().ToLowerInvariant()}:{processId}:{nativeWindowIdentity}:{boundsKey}");
    }

    /// <summary>
    /// Shared by both builders; it applies the character budget, builds evidence and version, and
    /// assembles the schema dictionary, returning null when there is nothing to report.
    /// </summary>
    private static Dictionary<string, object?>? Compose(
        string requestId,
        string normalizedAppId,
        int processId,
        string windowRef,
        string surfaceId,
        string? title,
        string boundedContext,
        bool contextTruncated,
        string? contextSource,
        string elementSource,
        WindowsObservationBounds bounds,
        DateTimeOffset capturedAt,
        WindowsObservationElementCapture? elementCapture)
    {
        // The title is bounded first because its length is subtracted from the element budget: a
        // 100-character title leaves 11,900 characters for element names and texts.
        var boundedTitle = NormalizeAndBound(title, MaxTitleCharacters, out var titleTruncated);
        var preparedElements = PrepareElements(
            elementCapture,
            bounds,
            windowRef,
            MaxSemanticCharacters - boundedTitle.Length,
            out var elementTruncated);
        // A title alone is not enough; at least one element or non-empty context is required.
        if (preparedElements.Count == 0 && boundedContext.Length == 0)
        {
            return null;
        }

        var evidence = BuildEvidence(
            preparedElements,
            boundedContext,
            contextSource,
            elementSource,
            surfaceId,
            windowRef,
            bounds);
        // Hashed over the already bounded values, so truncation changes the fingerprint; the same
        // value is reused as observationFingerprint.
        var version = BuildVersion(windowRef, boundedTitle, preparedElements, boundedContext);
        var warnings = new List<string>();
        // Every source of truncation collapses into a single "capture_truncated" warning.
        if (contextTruncated || titleTruncated || elementTruncated
            || elementCapture?.Truncated == true)
        {
            warnings.Add("capture_truncated");
        }
        // A negative count from the capture is clamped to zero, and any positive count adds the
        // "secure_field" redaction marker.
        var secureFieldsRemoved = Math.Max(0, elementCapture?.SecureFieldsRemoved ?? 0);

        var surfaceBounds = Rect(bounds);
        // capturedAt is converted to UTC and written in round-trip "O" format with the invariant
        // culture.
        return new Dictionary<string, object?>
        {
            ["version"] = "welravik-workspace-observation/v1",
            ["observationId"] = "observation-" + requestId,
            ["triggerId"] = requestId,
            ["capturedAt"] = capturedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["executionOs"] = "windows",
            ["scope"] = new Dictionary<string, object?>
            {
                ["kind"] = "active_window",
                ["appId"] = normalizedAppId,
                ["windowRef"] = windowRef,
            },
            ["presentationMode"] = "screen",
            ["explicitUserInstruction"] = null,
            ["surfaces"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    ["surfaceId"] = surfaceId,
                    ["kind"] = "window",
                    ["browserContext"] = false,
                    ["appId"] = normalizedAppId,
                    ["processId"] = processId,
                    ["windowRef"] = windowRef,
                    ["tabRef"] = null,
                    ["displayId"] = null,
                    ["titleLabel"] = boundedTitle.Length == 0 ? null : boundedTitle,
                    ["origin"] = null,
                    ["bounds"] = surfaceBounds,
                    ["version"] = version,
                },
            },
            ["evidence"] = evidence,
            ["security"] = new Dictionary<string, object?>
            {
                ["secureFieldsRemoved"] = secureFieldsRemoved,
                ["redactionsApplied"] = secureFieldsRemoved > 0
                    ? new string[] { "secure_field" }
                    : Array.Empty<string>(),
                ["privateModeDetected"] = null,
                ["rawPixelsUploaded"] = false,
                ["policyWarnings"] = warnings.ToArray(),
            },
            ["destination"] = null,
            ["observationFingerprint"] = version,
        };
    }

    /// <summary>
    /// Walks the captured elements in order, filters and deduplicates them, and charges names and
    /// texts against a shared character budget. The out flag reports any cap hit or clipped value.
    /// </summary>
    private static IReadOnlyList<PreparedObservationElement> PrepareElements(
        WindowsObservationElementCapture? capture,
        WindowsObservationBounds surfaceBounds,
        string windowRef,
        int availableCharacters,
        out bool truncated)
    {
        truncated = false;
        // A null capture, null list or empty list yields no elements and no truncation.
        if (capture?.Elements is not { Count: > 0 })
        {
            return [];
        }

        var accepted = new List<PreparedObservationElement>();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // A title longer than the semantic budget would make this negative; it is clamped to zero,
        // so every name and text is then cut to empty.
        var remainingCharacters = Math.Max(0, availableCharacters);

        foreach (var element in capture.Elements)
        {
            // Checked before filtering, so once 96 elements are accepted, any further element sets
            // the flag even if it would have been rejected.
            if (accepted.Count >= MaxElementCount)
            {
                truncated = true;
                break;
            }
            // Skipped silently, without setting the truncation flag: offscreen elements, missing
            // or unusable bounds, bounds not fully inside the window, and non-finite confidence or
            // confidence outside 0 to 1.
            if (element.Offscreen
                || element.Bounds is not { } bounds
                || !IsUsable(bounds)
                || !Contains(surfaceBounds, bounds)
                || !double.IsFinite(element.Confidence)
                || element.Confidence is < 0 or > 1)
            {
                continue;
            }
            var identityKey = NormalizeAndBound(
                element.IdentityKey,
                MaxElementIdentityCharacters,
                out var identityTruncated);
            var role = NormalizeAndBound(element.Role, MaxElementRoleCharacters, out var roleTruncated);
            // The first element wins on duplicate identity keys. Dedup runs on bounded keys, so
            // two keys that differ only after 512 characters collide and the later one is dropped.
            if (identityKey.Length == 0 || role.Length == 0 || !identities.Add(identityKey))
            {
                continue;
            }
            // Name draws from the budget before text. With 50 remaining, a 30-character name and a
            // 40-character text give the full name, 20 left, and the text cut to 20 with
            // truncation set.
            var name = NormalizeAndBound(
                element.Name,
                Math.Min(MaxElementNameCharacters, remainingCharacters),
                out var nameTruncated);
            remainingCharacters -= name.Length;
            var text = NormalizeAndBound(
                element.Text,
                Math.Min(MaxElementCharacters, remainingCharacters),
                out var elementTextTruncated);
            remainingCharacters -= text.Length;
            var associationIdentityKeys = PrepareAssociationIdentities(
                element.AssociationIdentityKeys,
                identityKey,
                out var associationTruncated);
            truncated = truncated
                || identityTruncated
                || roleTruncated
                || nameTruncated
                || elementTextTruncated
                || associationTruncated;
            // The element ref depends on windowRef, so the same element gets a new ref after the
            // window moves or resizes.
            var elementRef = Sha256($"element:{windowRef}:{identityKey}");
            accepted.Add(new PreparedObservationElement(
                identityKey,
                elementRef,
                role,
                name.Length == 0 ? null : name,
                text.Length == 0 ? null : text,
                bounds,
                element.Enabled,
                element.Focused,
                element.Selected,
                element.Editable,
                associationIdentityKeys,
                element.Confidence));
        }

        // Also flags input longer than the cap even when filtering kept the loop from reaching it:
        // 100 captured and 90 accepted counts as truncated.
        if (capture.Elements.Count > accepted.Count
            && capture.Elements.Count > MaxElementCount)
        {
            truncated = true;
        }
        return accepted;
    }

    /// <summary>
    /// Bounds each associated key like an identity key so it can match accepted identities. It
    /// drops blanks, self references and duplicates, and stops after 32 accepted keys.
    /// </summary>
    private static IReadOnlyList<string> PrepareAssociationIdentities(
        IReadOnlyList<string>? associationIdentityKeys,
        string elementIdentity,
        out bool truncated)
    {
        truncated = false;
        if (associationIdentityKeys is not { Count: > 0 })
        {
            return [];
        }

        var accepted = new List<string>();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rawIdentity in associationIdentityKeys)
        {
            // Hitting the cap sets truncation even when the remaining keys would have been
            // duplicates or blanks.
            if (accepted.Count >= MaxAssociationCount)
            {
                truncated = true;
                break;
            }
            var identity = NormalizeAndBound(
                rawIdentity,
                MaxElementIdentityCharacters,
                out var rawTruncated);
            truncated = truncated || rawTruncated;
            if (identity.Length > 0
                && !identity.Equals(elementIdentity, StringComparison.Ordinal)
                && identities.Add(identity))
            {
                accepted.Add(identity);
            }
        }
        return accepted;
    }

    /// <summary>
    /// Builds one ui_element evidence entry per prepared element, or a single synthetic
    /// whole-window entry when there are none.
    /// </summary>
    private static object?[] BuildEvidence(
        IReadOnlyList<PreparedObservationElement> elements,
        string fallbackContext,
        string? contextSource,
        string elementSource,
        string surfaceId,
        string windowRef,
        WindowsObservationBounds surfaceBounds)
    {
        // Only context text can reach this branch, since Compose returns null when both elements
        // and context are empty. That context exists only on the UIA path, so the source is
        // hard-coded as "uia".
        if (elements.Count == 0)
        {
            // A fixed suffix keeps this ref stable for a given windowRef.
            var fallbackRef = Sha256($"element:{windowRef}:active-window-semantic-text");
            return
            [
                new Dictionary<string, object?>
                {
                    ["evidenceId"] = "evidence-0-" + fallbackRef,
                    ["surfaceId"] = surfaceId,
                    ["kind"] = "ui_element",
                    ["element"] = new Dictionary<string, object?>
                    {
                        ["elementRef"] = fallbackRef,
                        ["source"] = "uia",
                        ["role"] = "WindowText",
                        ["name"] = null,
                        ["text"] = fallbackContext,
                        ["bounds"] = Rect(surfaceBounds),
                        ["enabled"] = true,
                        ["focused"] = true,
                        ["selected"] = false,
                        ["editable"] = false,
                        ["offscreen"] = false,
                        ["associationRefs"] = Array.Empty<string>(),
                        ["confidence"] = SourceConfidence(contextSource),
                    },
                },
            ];
        }

        // Identity keys are already unique from PrepareElements, so building this map cannot hit a
        // duplicate key.
        var refs = elements.ToDictionary(
            element => element.IdentityKey,
            element => element.ElementRef,
            StringComparer.Ordinal);

        // The index is part of evidenceId, so capture order affects the ids even when refs are
        // unchanged.
        return elements
            .Select((element, index) =>
            {
                // Associations pointing at elements that were filtered out or never captured are
                // dropped here.
                var associationRefs = ResolveAssociationRefs(element, refs);
                return (object?)new Dictionary<string, object?>
                {
                    ["evidenceId"] = $"evidence-{index}-{element.ElementRef}",
                    ["surfaceId"] = surfaceId,
                    ["kind"] = "ui_element",
                    ["element"] = new Dictionary<string, object?>
                    {
                        ["elementRef"] = element.ElementRef,
                        ["source"] = elementSource,
                        ["role"] = element.Role,
                        ["name"] = element.Name,
                        ["text"] = element.Text,
                        ["bounds"] = Rect(element.Bounds),
                        ["enabled"] = element.Enabled,
                        ["focused"] = element.Focused,
                        ["selected"] = element.Selected,
                        ["editable"] = element.Editable,
                        ["offscreen"] = false,
                        ["associationRefs"] = associationRefs,
                        ["confidence"] = element.Confidence,
                    },
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Serialises every reported field into a length-prefixed string and hashes it, so any change
    /// in title, element content, bounds, flags, confidence or associations produces a new version.
    /// </summary>
    private static string BuildVersion(
        string windowRef,
        string boundedTitle,
        IReadOnlyList<PreparedObservationElement> elements,
        string fallbackContext)
    {
        var builder = new StringBuilder();
        AppendVersionField(builder, windowRef);
        AppendVersionField(builder, boundedTitle);
        // Context affects the version only when there are no elements, matching BuildEvidence,
        // which shows context only in that case.
        if (elements.Count == 0)
        {
            AppendVersionField(builder, fallbackContext);
        }
        var refs = elements.ToDictionary(
            element => element.IdentityKey,
            element => element.ElementRef,
            StringComparer.Ordinal);

        foreach (var element in elements)
        {
            AppendVersionField(builder, element.ElementRef);
            AppendVersionField(builder, element.Role);
            AppendVersionField(builder, element.Name);
            AppendVersionField(builder, element.Text);
            AppendVersionField(
                builder,
                FormattableString.Invariant($"{element.Bounds.X:g17}:{element.Bounds.Y:g17}:{element.Bounds.Width:g17}:{element.Bounds.Height:g17}"));
            // Enabled is nullable, so an unknown state is hashed as null, which differs from both
            // "True" and "False".
            AppendVersionField(builder, element.Enabled?.ToString());
            AppendVersionField(builder, element.Focused.ToString());
            AppendVersionField(builder, element.Selected.ToString());
            AppendVersionField(builder, element.Editable.ToString());
            AppendVersionField(
                builder,
                FormattableString.Invariant($"{element.Confidence:g17}"));
            // Uses the same resolution as BuildEvidence, so the version covers exactly the
            // associations that are emitted.
            foreach (var association in ResolveAssociationRefs(element, refs))
            {
                AppendVersionField(builder, association);
            }
        }

        return Sha256($"version:{builder}");
    }

    private static IReadOnlyList<string> ResolveAssociationRefs(
        PreparedObservationElement element,
        IReadOnlyDictionary<string, string> refs)
    {
        return element.AssociationIdentityKeys
            .Where(refs.ContainsKey)
            .Select(identity => refs[identity])
            .ToArray();
    }

    private static void AppendVersionField(StringBuilder builder, string? value)
    {
        // The length prefix makes fields unambiguous even when values contain ':' or '|'. "ab"
        // gives "2:ab|", an empty string gives "0:|", and null gives "-1:|".
        builder.Append(value?.Length ?? -1).Append(':').Append(value).Append('|');
    }

    private static double SourceConfidence(string? contextSource)
    {
        // Reached only from the fallback evidence, which exists only when contextSource is "uia"
        // or "uia_raw"; "uia" scores 0.9 and "uia_raw" scores 0.8.
        return contextSource.Equals("uia", StringComparison.OrdinalIgnoreCase) ? 0.9 : 0.8;
    }

    private static bool IsSemanticUiaSource(string? source)
    {
        return string.Equals(source, "uia", StringComparison.OrdinalIgnoreCase)
            || string.Equals(source, "uia_raw", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Negative X or Y is accepted; size must be at least 2 and below 12,000 in both dimensions.
    /// </summary>
    private static bool IsUsable(WindowsObservationBounds bounds)
    {
        return double.IsFinite(bounds.X)
            && double.IsFinite(bounds.Y)
            && double.IsFinite(bounds.Width)
            && double.IsFinite(bounds.Height)
            && bounds.Width >= 2
            && bounds.Height >= 2
            && bounds.Width < 12_000
            && bounds.Height < 12_000;
    }

    private static bool Contains(WindowsObservationBounds parent, WindowsObservationBounds child)
    {
        // Edges are inclusive. In a 0,0,100,100 window, a child filling the whole window passes,
        // while a child at x 90 with width 20 ends at 110 and fails.
        return child.X >= parent.X
            && child.Y >= parent.Y
            && child.X + child.Width <= parent.X + parent.Width
            && child.Y + child.Height <= parent.Y + parent.Height;
    }

    private static Dictionary<string, object?> Rect(WindowsObservationBounds bounds)
    {
        return new Dictionary<string, object?>
        {
            ["x"] = bounds.X,
            ["y"] = bounds.Y,
            ["width"] = bounds.Width,
            ["height"] = bounds.Height,
        };
    }

    /// <summary>
    /// Strips LRM, RLM, zero-width space and BOM, trims, then cuts to the limit. The truncation
    /// flag compares the stripped length, so invisible characters alone never count as truncation.
    /// </summary>
    private static string NormalizeAndBound(string? value, int maxCharacters, out bool truncated)
    {
        // Remove invisible formatting characters before applying the limit.
        var normalized = (value ?? string.Empty)
            .Replace("\u200e", string.Empty, StringComparison.Ordinal)
            .Replace("\u200f", string.Empty, StringComparison.Ordinal)
            .Replace("\u200b", string.Empty, StringComparison.Ordinal)
            .Replace("\ufeff", string.Empty, StringComparison.Ordinal)
            .Trim();
        var limit = Math.Max(0, maxCharacters);
        truncated = normalized.Length > limit;
        if (!truncated)
        {
            return normalized;
        }
        // With limit 3 and input "abcdef", the result is "abc" and truncated is true.
        var bounded = normalized[..limit];
        // Do not split a UTF-16 surrogate pair.
        if (bounded.Length > 0 && char.IsHighSurrogate(bounded[^1]))
        {
            // The result can therefore be one character shorter than the limit, while truncated
            // stays true.
            bounded = bounded[..^1];
        }
        return bounded;
    }

    private static string Sha256(string value)
    {
        // Always 64 lowercase hex characters computed over the UTF-8 bytes of the input.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// An element after filtering and bounding: Name and Text are null when empty, and
    /// AssociationIdentityKeys still holds identity keys that are resolved to refs only when
    /// evidence and version are built.
    /// </summary>
    private sealed record PreparedObservationElement(
        string IdentityKey,
        string ElementRef,
        string Role,
        string? Name,
        string? Text,
        WindowsObservationBounds Bounds,
        bool? Enabled,
        bool Focused,
        bool Selected,
        bool Editable,
        IReadOnlyList<string> AssociationIdentityKeys,
        double Confidence);
}
