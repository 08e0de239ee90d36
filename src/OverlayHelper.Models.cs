/*
 * Turns JSON overlay commands into flow and progress models, using lenient readers that swap
 * missing or wrongly typed properties for defaults instead of throwing. FlowModel.FromJson reads a
 * command through the JsonExtensions helpers, and its computed properties then choose the primary
 * button's action and text.
 */
using System.Text.Json;
namespace MelsaTra {
    internal sealed record ProgressItem(string Id, string Title, string State, double? Progress);

    internal sealed record FlowModel(
        string RequestId,
        NativePoint Anchor,
        string Title,
        List<FlowStepModel> Steps,
        string PrimaryLabel,
        string? DraftBody,
        bool SaveEnabled,
        bool ExecuteEmptyPlan
    ) {
        /// <summary>
        /// Steps win: any step means "execute"; with none, a non-blank draft gives "copy";
        /// otherwise ExecuteEmptyPlan picks "execute" over "done". For example, zero steps and
        /// draft "Hi" give "copy".
        /// </summary>
        public string PrimaryAction =>
            Steps.Count > 0 ? "execute" :
            !string.IsNullOrWhiteSpace(DraftBody) ? "copy" :
            (ExecuteEmptyPlan ? "execute" : "done");

        /// <summary>
        /// For execute, the trimmed PrimaryLabel is kept only when it is non-blank and at most 22
        /// characters, so "  Send  " shows "Send" but a longer label shows "Execute".
        /// </summary>
        public string PrimaryButtonLabel =>
            PrimaryAction switch {
                "copy" => "Copy",
                "done" => "Done",
                _ => PrimaryLabel.Trim() is var label && !string.IsNullOrWhiteSpace(label) && label.Length <= 22 ? label : "Execute"
            };

        public static FlowModel FromJson(JsonElement cmd) => new(
            JsonExtensions.RequiredString(cmd, "request_id"),
            JsonExtensions.Point(cmd, "anchor"),
            JsonExtensions.String(cmd, "title") ?? "Magic Action",
            JsonExtensions.FlowSteps(cmd, "steps"),
            JsonExtensions.String(cmd, "primary_label") ?? "Execute",
            JsonExtensions.String(cmd, "draft_body"),
            JsonExtensions.Bool(cmd, "save_enabled"),
            JsonExtensions.Bool(cmd, "execute_empty_plan")
        );
    }

    internal static class JsonExtensions {
        public static string? String(this JsonElement el, string name) =>
            el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        /// <summary>
        /// A missing or non-string property gives an empty string rather than an exception.
        /// </summary>
        public static string RequiredString(this JsonElement el, string name) => String(el, name) ?? "";
        /// <summary>
        /// Missing or non-boolean values read as false.
        /// </summary>
        public static bool Bool(this JsonElement el, string name) =>
            el.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False && p.GetBoolean();
        /// <summary>
        /// Non-numbers, and numbers that fail TryGetInt32 such as 1.5, read as 0.
        /// </summary>
        public static int Int(this JsonElement el, string name) =>
            el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var value) ? value : 0;
        public static NativePoint Point(this JsonElement el, string name) {
            // Without an anchor object the current cursor position is used; with one, a missing or
            // non-numeric axis becomes 0.
            if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Object) return NativeMethods.GetCursorPoint();
            var x = p.TryGetProperty("x", out var xv) && xv.ValueKind == JsonValueKind.Number && xv.TryGetDouble(out var xd) ? xd : 0;
            var y = p.TryGetProperty("y", out var yv) && yv.ValueKind == JsonValueKind.Number && yv.TryGetDouble(out var yd) ? yd : 0;
            return new NativePoint(x, y);
        }
        public static List<string> StringArray(this JsonElement el, string name) {
            if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array) return new List<string>();
            // Non-string and blank entries are dropped, so the list can be shorter than the array.
            return p.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString() ?? "")
                .Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
        }
        public static List<FlowStepModel> FlowSteps(this JsonElement el, string name) {
            if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array) return new List<FlowStepModel>();
            var steps = new List<FlowStepModel>();
            foreach (var item in p.EnumerateArray()) {
                var ordinal = item.Int("ordinal");
                // The fallback label counts the steps added so far, so a third unlabeled element
                // becomes "Step 3".
                var label = item.String("label") ?? $"Step {steps.Count + 1}";
                // Native plans may name the field side_effect or sideEffect.
                var sideEffect = item.String("side_effect") ?? item.String("sideEffect") ?? "no_undo";
                // An ordinal of 0, whether missing, non-integer or explicit, becomes the 1-based
                // position; other ordinals are kept as given, duplicates included.
                steps.Add(new FlowStepModel(ordinal == 0 ? steps.Count + 1 : ordinal, label, sideEffect));
            }
            return steps;
        }
        public static List<ProgressItem> ProgressItems(this JsonElement el, string name) {
            if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array) return new List<ProgressItem>();
            var items = new List<ProgressItem>();
            foreach (var item in p.EnumerateArray()) {
                double? progress = null;
                if (item.TryGetProperty("progress", out var pp) && pp.ValueKind == JsonValueKind.Number && pp.TryGetDouble(out var pd)) progress = pd;
                // A missing id becomes a new 32-hex-digit GUID, so each parse of an id-less item
                // gives a different id; progress stays null unless it is numeric.
                items.Add(new ProgressItem(item.String("id") ?? Guid.NewGuid().ToString("N"), item.String("title") ?? "Action",
                    item.String("state") ?? "running", progress));
            }
            return items;
        }
    }
}
