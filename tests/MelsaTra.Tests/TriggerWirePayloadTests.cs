/*
 * Checks the JSON that OverlayHelper builds for cursor and action triggers. A shared Trigger
 * fixture is varied with `with` expressions and passed to the builders. The result is then either
 * serialized and compared as exact text, which also fixes key order, or checked by its keys and
 * count. Together the tests pin which fields go out when a visual screenshot is present and which
 * go out when only text context was captured.
 */
using System.Text.Json;

namespace MelsaTra.Tests;

public class TriggerWirePayloadTests
{
    // The paste target holds a UI Automation element, so it stays null here.
    private static readonly Trigger Text = new(
        "req-1", "Weixin.exe", 42, new NativePoint(10, 20), "Them: hi", "Alice", null!, null!, new { source = "ocr" },
        new Dictionary<string, object?> { ["version"] = "obs" });

    /// <summary>
    /// Every screenshot field is fixed except the window title, so a test can see exactly when
    /// window_title is added to the visual context.
    /// </summary>
    private static WindowsActiveWindowScreenshot Shot(string? title) => new(
        ImageDataUrl: "data:image/png;base64,AA==", MimeType: "image/png", ByteSize: 1, Width: 800, Height: 600,
        ScaleFactor: 1.5, AppId: "Weixin.exe", WindowId: "w1", WindowTitle: title,
        LogicalBounds: new WindowsObservationBounds(0, 0, 533.5, 400), CapturedAt: "2024-01-02T03:04:05.678Z", Fingerprint: "ab");

    private static string Json(object payload) => JsonSerializer.Serialize(payload);

    [Fact]
    public void CursorTriggerWithoutScreenshotSendsTheTextContext()
    {
        // With no screenshot, the type is mouse_event and the text context, snapshot and recipient
        // name are all sent; the exact string also fixes their order.
        Assert.Equal(
            """{"type":"mouse_event","request_id":"req-1","bundle_id":"Weixin.exe","pid":42,"point":{"x":10,"y":20},"screen_id":1,"context_text":"Them: hi","context_snapshot":{"source":"ocr"},"recipient_name":"Alice"}""",
            Json(OverlayHelper.BuildCursorTriggerWirePayload(Text)));
    }

    [Fact]
    public void VisualCursorTriggerCarriesTheScreenshotAndOnlyNonBlankText()
    {
        // The recipient name is set to a blank so the output shows it dropped, while the non-blank
        // context_text stays and context_snapshot is left out once a screenshot exists.
        var payload = OverlayHelper.BuildCursorTriggerWirePayload(Text with { VisualScreenshot = Shot(null), RecipientName = " " });
        // A null window title leaves window_title out of visual_context entirely.
        Assert.Equal(
            """{"type":"visual_draft_trigger","request_id":"req-1","bundle_id":"Weixin.exe","pid":42,"point":{"x":10,"y":20},"screen_id":1,"visual_context":""" +
            """{"version":"welravik-visual-draft/v1","image_data_url":"data:image/png;base64,AA==","mime_type":"image/png","byte_size":1,"width":800,"height":600,"scale_factor":1.5,"host_os":"windows","app_id":"Weixin.exe","window_id":"w1","logical_bounds":{"x":0,"y":0,"width":533.5,"height":400},"captured_at":"2024-01-02T03:04:05.678Z","fingerprint":"ab"},"context_text":"Them: hi"}""",
            Json(payload));
    }

    [Fact]
    public void ActionTriggerSendsEitherTheScreenshotOrTheCapturedContext()
    {
        var visual = OverlayHelper.BuildActionTriggerWirePayload(Text with { VisualScreenshot = Shot("Chat") });
        // When a screenshot is present, visual_context takes the place of every text context
        // field.
        Assert.Equal(["type", "request_id", "bundle_id", "pid", "point", "screen_id", "visual_context"], visual.Keys);
        // Without a screenshot, the four context fields follow the six common keys, in this order.
        Assert.Equal(
            ["type", "request_id", "bundle_id", "pid", "point", "screen_id", "context_text", "context_snapshot", "recipient_name", "workspace_observation"],
            OverlayHelper.BuildActionTriggerWirePayload(Text).Keys);
        // Emptying every context field leaves only the six common keys, so empty or null values
        // are omitted rather than sent.
        var bare = OverlayHelper.BuildActionTriggerWirePayload(Text with { ContextText = "", ContextSnapshot = null!, RecipientName = null!, WorkspaceObservation = null });
        Assert.Equal("action_trigger", bare["type"]);
        Assert.Equal(6, bare.Count);
    }

    [Fact]
    public void VisualContextNamesTheWindowOnlyWhenTitled()
    {
        Assert.Equal("Chat", OverlayHelper.BuildVisualScreenshotWireContext(Shot("Chat"))["window_title"]);
        // A whitespace-only title counts as no title, so the key is omitted rather than sent
        // blank.
        Assert.False(OverlayHelper.BuildVisualScreenshotWireContext(Shot("  ")).ContainsKey("window_title"));
    }
}
