/*
 * Exercises the adapter that turns a UI Automation capture of the active window into a nested
 * workspace observation dictionary. The helpers build elements and observations with fixed
 * defaults: an 800 by 600 window at the origin and a fixed capture time. D, Surface and Elements
 * then cast their way into the dictionaries and arrays the adapter returns. The tests cover the
 * window reference hash, the fallback from bare text to one element, the inputs that make the
 * adapter return null, element filtering and de-duplication, and the element and text budgets.
 */
namespace MelsaTra.Tests;

public class WorkspaceObservationTests
{
    /// <summary>
    /// The offset is not zero, so parsing capturedAt back checks that the instant survives the
    /// round trip.
    /// </summary>
    internal static readonly DateTimeOffset At = new(2030, 1, 1, 8, 0, 0, TimeSpan.FromHours(2));

    /// <summary>
    /// By default each element is usable and lies inside the window: x 10, y 20, 100 wide, 30 high,
    /// confidence 0.9. A test changes one argument to break one rule.
    /// </summary>
    internal static WindowsObservationElement El(
        string id, string? text = "Hello", double x = 10, double confidence = 0.9, string role = "Edit",
        bool offscreen = false, params string[] associations) =>
        new(id, role, "Name", text, new WindowsObservationBounds(x, 20, 100, 30), true, false, false, true,
            offscreen, associations, confidence);

    /// <summary>As the screen-task capture builds it: a tree walk of the window, no context text.</summary>
    internal static Dictionary<string, object?>? Observe(
        WindowsObservationElement[] elements, string appId = "slack.exe", int pid = 4242, double x = 0,
        int secureFieldsRemoved = 0, bool truncated = false) =>
        WindowsWorkspaceObservationAdapter.BuildUiaActiveWindow(
            true, "req-1", appId, pid, 0x1234, "General", null, "uia", new(x, 0, 800, 600), At,
            new(elements, secureFieldsRemoved, truncated));

    /// <summary>
    /// The cast throws if the value is not this dictionary type, which fails the test.
    /// </summary>
    internal static Dictionary<string, object?> D(object? value) => (Dictionary<string, object?>)value!;

    internal static Dictionary<string, object?> Surface(Dictionary<string, object?> observation) =>
        D(((object?[])observation["surfaces"]!)[0]);

    /// <summary>
    /// Each evidence item wraps its element dictionary under the "element" key.
    /// </summary>
    internal static List<Dictionary<string, object?>> Elements(Dictionary<string, object?> observation) =>
        ((object?[])observation["evidence"]!).Select(item => D(D(item)["element"])).ToList();

    [Fact]
    public void ActiveWindowObservationNamesTheWindowAndItsElements()
    {
        // Element a names b as an association, and secureFieldsRemoved is 1, so the output must
        // map the raw id to b's reference and record a redaction.
        var observation = Observe([El("a", associations: "b"), El("b", x: 200)], secureFieldsRemoved: 1)!;
        // SHA-256 of "window:slack.exe:4242:4660:0:0:800:600": app, process, window handle, bounds.
        const string windowRef = "e2e4735f7620fd4c4636846ade7c5514249f67588fa418f27ff12ba1f059e964";
        Assert.Equal("welravik-workspace-observation/v1", observation["version"]);
        Assert.Equal("observation-req-1", observation["observationId"]);
        Assert.Equal(At, DateTimeOffset.Parse((string)observation["capturedAt"]!));
        Assert.Equal("windows", observation["executionOs"]);
        Assert.Equal(windowRef, D(observation["scope"])["windowRef"]);
        var surface = Surface(observation);
        // The surface id is the window reference with a "surface-" prefix.
        Assert.Equal(("surface-" + windowRef, 4242, "General"), (surface["surfaceId"], surface["processId"], surface["titleLabel"]));
        // The observation fingerprint doubles as the surface version.
        Assert.Equal(observation["observationFingerprint"], surface["version"]);
        Assert.Matches("^[0-9a-f]{64}$", (string)surface["version"]!);
        var security = D(observation["security"]);
        Assert.Equal(1, security["secureFieldsRemoved"]);
        Assert.Equal(["secure_field"], (string[])security["redactionsApplied"]!);
        Assert.Equal(false, security["rawPixelsUploaded"]);
        Assert.Empty((string[])security["policyWarnings"]!);
        var elements = Elements(observation);
        Assert.Equal(["uia", "uia"], elements.Select(element => element["source"]));
        // An association given as a raw id comes back as the other element's elementRef.
        Assert.Equal([elements[1]["elementRef"]], (IEnumerable<string>)elements[0]["associationRefs"]!);
        Assert.NotEqual(elements[0]["elementRef"], elements[1]["elementRef"]);
    }

    /// <summary>
    /// The source decides the confidence of the text-only element: 0.9 for "uia" and 0.8 for
    /// "UIA_RAW".
    /// </summary>
    [Theory]
    [InlineData("uia", 0.9)]
    [InlineData("UIA_RAW", 0.8)]
    public void SemanticTextWithoutElementsBecomesOneWindowTextElement(string source, double confidence)
    {
        // There are no elements, and the context text is padded with spaces and a zero-width
        // space; it comes back trimmed to "Hi there".
        var observation = WindowsWorkspaceObservationAdapter.BuildUiaActiveWindow(
            true, "req-1", "teams.exe", 7, 9, null, "  Hi there\u200b ", source, new(0, 0, 800, 600), At)!;
        var element = Assert.Single(Elements(observation));
        Assert.Equal(("WindowText", "Hi there", confidence), (element["role"], element["text"], element["confidence"]));
        Assert.Null(Surface(observation)["titleLabel"]);
    }

    [Fact]
    public void WindowRefFollowsTheWindowNotTheSpellingOfItsApp()
    {
        WindowsObservationBounds bounds = new(0, 0, 800, 600);
        var windowRef = WindowsWorkspaceObservationAdapter.WindowRef("slack.exe", 1, 2, bounds);
        // The app id is trimmed and compared without case, so both spellings hash alike. A change
        // in width or window handle gives a different reference.
        Assert.Equal(windowRef, WindowsWorkspaceObservationAdapter.WindowRef(" Slack.EXE", 1, 2, bounds));
        Assert.NotEqual(windowRef, WindowsWorkspaceObservationAdapter.WindowRef("slack.exe", 1, 2, bounds with { Width = 801 }));
        Assert.NotEqual(windowRef, WindowsWorkspaceObservationAdapter.WindowRef("slack.exe", 1, 3, bounds));
    }

    /// <summary>
    /// Each row breaks one condition of the baseline (enabled, request id "r", that app id, pid 1,
    /// handle 1, width 800, "uia", one element). In turn they use: disabled, a blank request id, a
    /// null app id, pid 0, handle 0, another app id, widths 1.5 and 12000, "ocr" with no elements,
    /// and two elements that are both unusable.
    /// </summary>
    [Theory]
    [InlineData(false, "r", "slack.exe", 1, 1, 800, "uia", 1)]
    [InlineData(true, " ", "slack.exe", 1, 1, 800, "uia", 1)]
    [InlineData(true, "r", null, 1, 1, 800, "uia", 1)]
    [InlineData(true, "r", "slack.exe", 0, 1, 800, "uia", 1)]
    [InlineData(true, "r", "slack.exe", 1, 0, 800, "uia", 1)]
    [InlineData(true, "r", "notepad.exe", 1, 1, 800, "uia", 1)]
    [InlineData(true, "r", "slack.exe", 1, 1, 1.5, "uia", 1)]
    [InlineData(true, "r", "slack.exe", 1, 1, 12000, "uia", 1)]
    [InlineData(true, "r", "slack.exe", 1, 1, 800, "ocr", 0)]
    [InlineData(true, "r", "slack.exe", 1, 1, 800, "uia", 2)]
    public void RefusesWhatItMayNotOrCannotObserve(
        bool enabled, string requestId, string? appId, int pid, long hwnd, double width, string source, int elements)
    {
        // In case 2, "a" is offscreen and "b" runs from 790 to 890, past the 800-wide window, so
        // nothing is left to observe.
        WindowsObservationElement[] capture = elements switch
        {
            0 => [],
            1 => [El("a")],
            _ => [El("a", offscreen: true), El("b", x: 790)]
        };
        // The context text is only a zero-width space, so it gives no fallback element.
        Assert.Null(WindowsWorkspaceObservationAdapter.BuildUiaActiveWindow(
            enabled, requestId, appId, pid, hwnd, "T", "\u200b", source, new(0, 0, width, 600), At,
            new(capture, 0, false)));
    }

    [Fact]
    public void KeepsOnlyUsableUniqueElementsInsideTheWindow()
    {
        // Only a, b and h survive. The dropped ones are the second "a", offscreen c, d (750 plus
        // 100 passes 800), e (confidence above 1), f (NaN), g (blank role) and the zero-width id.
        // h ends exactly at 800 and is kept. A's associations lose itself, the unknown id, the
        // duplicate b and the dropped c.
        var observation = Observe(
        [
            El("a", "\u200eHello\u200b ", associations: ["a", "gone", "b", "b", "c"]),
            El("b", x: 200),
            El("a", "second a"),
            El("c", offscreen: true),
            El("d", x: 750),
            El("e", confidence: 1.5),
            El("f", confidence: double.NaN),
            El("g", role: " "),
            El("\u200b"),
            El("h", x: 700),
        ])!;
        var elements = Elements(observation);
        Assert.Equal(3, elements.Count);
        // The leading mark and the trailing zero-width space and space are stripped.
        Assert.Equal("Hello", elements[0]["text"]);
        Assert.Equal([elements[1]["elementRef"]], (IEnumerable<string>)elements[0]["associationRefs"]!);
        Assert.Equal(700.0, D(elements[2]["bounds"])["x"]);
        Assert.Empty((string[])D(observation["security"])["policyWarnings"]!);
    }

    [Fact]
    public void BoundsElementCountAndTextBudgetAndSaysSo()
    {
        // 100 elements are capped at 96, and the cap is reported as a warning.
        var many = Observe(Enumerable.Range(0, 100).Select(index => El("e" + index)).ToArray())!;
        Assert.Equal(96, Elements(many).Count);
        Assert.Equal(["capture_truncated"], (string[])D(many["security"])["policyWarnings"]!);

        // The budget is 12,000 characters less the title ("General") and the name charged before
        // the text ("Name"); a cut never splits a surrogate pair.
        var longText = Observe([El("a", new string('a', 11988) + "\U0001F600")])!;
        // The budget is 12000 − 7 − 4 = 11989 characters. The emoji takes two characters and would
        // end at 11990, so the cut falls before it.
        Assert.Equal(11988, ((string)Elements(longText)[0]["text"]!).Length);
        Assert.Equal(["capture_truncated"], (string[])D(longText["security"])["policyWarnings"]!);
        // A capture already flagged as truncated also raises the warning.
        Assert.Equal(["capture_truncated"],
            (string[])D(Observe([El("a")], truncated: true)!["security"])["policyWarnings"]!);
    }
}
