/*
 * Turns a host's JSON grant for local text recognition of one window into a typed command, checks
 * a newer observation of that window against it, and shapes the reply. TryParse accepts the
 * command only when every field is within its limits and the embedded source observation agrees
 * with it on platform, fingerprint, scope, secure-field count and one matching surface. The parsed
 * command is then the input to ValidateFreshSemanticObservation, BuildObservation and
 * SuccessEvent, while FailureEvent needs only the two ids. All members are static and share no
 * mutable state.
 */
using System.Text.Json;

namespace MelsaTra
{
    /// <summary>
    /// Holds a grant that TryParse has already checked. SourceObservation is a cloned element, so
    /// it stays readable after the parsed JSON document is disposed.
    /// </summary>
    internal sealed record ActiveWindowLocalOcrCommand(
        string RequestId,
        string GrantId,
        string AppId,
        int ProcessId,
        string WindowRef,
        string SurfaceId,
        string SurfaceVersion,
        WindowsObservationBounds SurfaceBounds,
        string TitleLabel,
        string SourceObservationFingerprint,
        int SourceSecureFieldsRemoved,
        DateTimeOffset GrantedAt,
        DateTimeOffset ExpiresAt,
        JsonElement SourceObservation);

    /// <summary>
    /// One piece of recognised text with its box and confidence; BuildObservation hands a list of
    /// these to the workspace adapter.
    /// </summary>
    internal sealed record ActiveWindowLocalOcrBlock(
        string Text,
        WindowsObservationBounds Bounds,
        double Confidence);

    /// <summary>
    /// Local recognition of the active window, granted by the host for one window it already saw:
    /// the command is checked against the observation it was granted on, the window is checked
    /// again before and after recognition, and only recognised text leaves the machine.
    /// </summary>
    internal static class ActiveWindowLocalOcrProtocol
    {
        /// <summary>
        /// Key list handed to the key-set check before any field is read. Each name here is one
        /// that TryParse reads, so a new command field has to be added in both places.
        /// </summary>
        private static readonly string[] CommandKeys =
        [
            "type",
            "request_id",
            "grant_id",
            "app_id",
            "process_id",
            "window_ref",
            "surface_id",
            "surface_version",
            "surface_bounds",
            "title_label",
            "source_observation_fingerprint",
            "source_secure_fields_removed",
            "granted_at",
            "expires_at",
            "source_observation"
        ];

        /// <summary>
        /// Returns false and leaves parsed null as soon as any field or the source observation is
        /// rejected.
        /// </summary>
        internal static bool TryParse(
            JsonElement command,
            string platform,
            out ActiveWindowLocalOcrCommand? parsed)
        {
            parsed = null;
            // The || chain stops at the first failed check, so later reads run only on a command
            // that passed the key-set check. The fingerprint must be at most 64 characters and
            // match Hex64. grantedAt must be strictly before expiresAt, so a grant whose two
            // timestamps are equal is refused.
            if (!FinalPasteProtocol.HasExactKeys(command, CommandKeys) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "request_id", 512, out var requestId) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "grant_id", 512, out var grantId) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "app_id", 512, out var appId) ||
                FinalPasteProtocol.PositiveInt(command, "process_id") is not { } processId ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "window_ref", 512, out var windowRef) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "surface_id", 512, out var surfaceId) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "surface_version", 512, out var surfaceVersion) ||
                !TryBounds(command.GetProperty("surface_bounds"), out var bounds) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "title_label", 1024, out var titleLabel) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "source_observation_fingerprint", 64, out var fingerprint) ||
                !FinalPasteProtocol.Hex64.IsMatch(fingerprint) ||
                FinalPasteProtocol.NonNegativeInt(command, "source_secure_fields_removed") is not { } secureFieldsRemoved ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "granted_at", 64, out var grantedText) ||
                !FinalPasteProtocol.TryTimestamp(grantedText, out var grantedAt) ||
                !ScreenTaskDockProtocol.TryBoundedString(command, "expires_at", 64, out var expiresText) ||
                !FinalPasteProtocol.TryTimestamp(expiresText, out var expiresAt) ||
                grantedAt >= expiresAt)
            {
                return false;
            }

            // The grant is only as good as the observation it was given on: that observation must
            // come from this platform and name the same window, surface and fingerprint.
            var source = command.GetProperty("source_observation");
            // Any over surfaces needs one element that meets every condition at once; two surfaces
            // that each match only some of the conditions do not count. Its processId must equal
            // the parsed one and its bounds must equal surface_bounds. These string comparisons
            // are ordinal, so an appId that differs only in letter case fails here, although the
            // fresh check later ignores case.
            if (source.ValueKind != JsonValueKind.Object ||
                !JsonString(source, "executionOs", platform) ||
                !JsonString(source, "observationFingerprint", fingerprint) ||
                !source.TryGetProperty("scope", out var scope) ||
                scope.ValueKind != JsonValueKind.Object ||
                !JsonString(scope, "appId", appId) ||
                !JsonString(scope, "windowRef", windowRef) ||
                !source.TryGetProperty("security", out var security) ||
                security.ValueKind != JsonValueKind.Object ||
                FinalPasteProtocol.NonNegativeInt(security, "secureFieldsRemoved") != secureFieldsRemoved ||
                !source.TryGetProperty("surfaces", out var surfaces) ||
                surfaces.ValueKind != JsonValueKind.Array ||
                !surfaces.EnumerateArray().Any(surface =>
                    surface.ValueKind == JsonValueKind.Object &&
                    JsonString(surface, "surfaceId", surfaceId) &&
                    JsonString(surface, "version", surfaceVersion) &&
                    JsonString(surface, "appId", appId) &&
                    JsonString(surface, "windowRef", windowRef) &&
                    FinalPasteProtocol.PositiveInt(surface, "processId") == processId &&
                    surface.TryGetProperty("bounds", out var surfaceBounds) &&
                    TryBounds(surfaceBounds, out var observedBounds) && observedBounds == bounds))
            {
                return false;
            }

            parsed = new ActiveWindowLocalOcrCommand(
                requestId,
                grantId,
                appId,
                processId,
                windowRef,
                surfaceId,
                surfaceVersion,
                bounds,
                titleLabel,
                fingerprint,
                secureFieldsRemoved,
                grantedAt,
                expiresAt,
                source.Clone());
            return true;
        }

        /// <summary>
        /// A fresh tree observation of the window must still match the grant: anything else about
        /// the window that changed (surface, version, fingerprint, secure fields) means the text
        /// would no longer belong to what the user granted.
        /// </summary>
        internal static bool ValidateFreshSemanticObservation(
            ActiveWindowLocalOcrCommand command,
            Dictionary<string, object?> observation,
            out string? failureCode)
        {
            failureCode = null;
            // Expiry is checked first against the current UTC time, so an expired grant reports
            // grant_expired even if the window also changed. A check made exactly at ExpiresAt
            // already counts as expired.
            if (DateTimeOffset.UtcNow >= command.ExpiresAt)
            {
                failureCode = "grant_expired";
                return false;
            }

            var scope = observation.GetValueOrDefault("scope") as Dictionary<string, object?>;
            // Only the first dictionary in the surfaces array is compared; later entries and
            // non-dictionary items are ignored.
            var surface = (observation.GetValueOrDefault("surfaces") as object?[])?
                .OfType<Dictionary<string, object?>>()
                .FirstOrDefault();
            // A missing scope or surface, an appId that is not a string, or a processId not boxed
            // as int all end as app_changed. The appId comparison ignores case. Once this passes,
            // scope and surface are known to be non-null, which lets the next check use them
            // directly.
            if (scope?.GetValueOrDefault("appId") is not string appId ||
                !appId.Equals(command.AppId, StringComparison.OrdinalIgnoreCase) ||
                surface?.GetValueOrDefault("processId") is not int processId ||
                processId != command.ProcessId)
            {
                failureCode = "app_changed";
                return false;
            }

            var security = observation.GetValueOrDefault("security") as Dictionary<string, object?>;
            // object.Equals compares the boxed values, so a field matches only with the same
            // ordinal text, and a value of any other type fails. A missing security dictionary or
            // a non-int count also ends here as window_changed.
            if (!Equals(scope.GetValueOrDefault("windowRef"), command.WindowRef) ||
                !Equals(surface.GetValueOrDefault("surfaceId"), command.SurfaceId) ||
                !Equals(surface.GetValueOrDefault("version"), command.SurfaceVersion) ||
                !Equals(observation.GetValueOrDefault("observationFingerprint"), command.SourceObservationFingerprint) ||
                security?.GetValueOrDefault("secureFieldsRemoved") is not int secure ||
                secure != command.SourceSecureFieldsRemoved)
            {
                failureCode = "window_changed";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the request, app, process, window, surface, title and bounds are passed on from the
        /// command; GrantId, SurfaceVersion and the fingerprint are not. The result may be null,
        /// while SuccessEvent expects a non-null observation.
        /// </summary>
        internal static Dictionary<string, object?>? BuildObservation(
            ActiveWindowLocalOcrCommand command,
            IReadOnlyList<ActiveWindowLocalOcrBlock> blocks,
            DateTimeOffset capturedAt)
        {
            return WindowsWorkspaceObservationAdapter.BuildLocalOcrActiveWindow(
                command.RequestId,
                command.AppId,
                command.ProcessId,
                command.WindowRef,
                command.SurfaceId,
                command.TitleLabel,
                command.SurfaceBounds,
                blocks,
                capturedAt);
        }

        internal static Dictionary<string, object?> SuccessEvent(
            ActiveWindowLocalOcrCommand command,
            Dictionary<string, object?> observation)
        {
            // Both reply builders use one event type, and status captured or rejected tells them
            // apart. Only the success form carries workspace_observation.
            return new Dictionary<string, object?>
            {
                ["type"] = "screen_task_local_ocr_captured",
                ["request_id"] = command.RequestId,
                ["grant_id"] = command.GrantId,
                ["status"] = "captured",
                ["workspace_observation"] = observation
            };
        }

        /// <summary>
        /// Takes the ids as plain strings, so a reply can be built without a parsed command.
        /// </summary>
        internal static Dictionary<string, object?> FailureEvent(
            string requestId,
            string grantId,
            string failureCode)
        {
            return new Dictionary<string, object?>
            {
                ["type"] = "screen_task_local_ocr_captured",
                ["request_id"] = requestId,
                ["grant_id"] = grantId,
                ["status"] = "rejected",
                ["failure_code"] = failureCode
            };
        }

        /// <summary>
        /// False when the key is missing, when the value is not a JSON string, or when its text
        /// differs in any character, case included.
        /// </summary>
        private static bool JsonString(JsonElement value, string key, string expected)
        {
            return value.TryGetProperty(key, out var property) &&
                property.ValueKind == JsonValueKind.String &&
                string.Equals(property.GetString(), expected, StringComparison.Ordinal);
        }

        private static bool TryBounds(JsonElement value, out WindowsObservationBounds bounds)
        {
            bounds = default;
            // Needs exactly four keys holding finite numbers. Width and height must be above zero,
            // while x and y may be negative, so {x:-8, y:0, width:1920, height:1080} passes and
            // width 0 fails. On failure, bounds stays default.
            if (!FinalPasteProtocol.HasExactKeys(value, ["x", "y", "width", "height"]) ||
                !TryFinite(value, "x", out var x) ||
                !TryFinite(value, "y", out var y) ||
                !TryFinite(value, "width", out var width) ||
                !TryFinite(value, "height", out var height) ||
                width <= 0 ||
                height <= 0)
            {
                return false;
            }

            bounds = new WindowsObservationBounds(x, y, width, height);
            return true;
        }

        private static bool TryFinite(JsonElement value, string key, out double number)
        {
            number = 0;
            // Passes only JSON numbers that read as a finite double; a string such as "12" fails.
            return value.GetProperty(key).ValueKind == JsonValueKind.Number &&
                value.GetProperty(key).TryGetDouble(out number) &&
                double.IsFinite(number);
        }
    }
}
