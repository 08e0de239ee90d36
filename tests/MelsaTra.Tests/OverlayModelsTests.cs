/*
 * Tests how FlowModel and ProgressItems fill in defaults when they read host JSON, and how
 * FlowModel picks its primary action and button label.
 */
using System.Text.Json;

namespace MelsaTra.Tests;

public class OverlayModelsTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void FlowFromJsonNumbersUnorderedStepsByPositionAndDefaultsTheRest()
    {
        // The steps have no ordinal, ordinal 5, and no ordinal or label; both the sideEffect and
        // side_effect spellings are read.
        var model = FlowModel.FromJson(Json("""
            {"request_id":"r1","anchor":{"x":10.5,"y":20},"steps":[
              {"label":"Open"},{"ordinal":5,"label":"Read","sideEffect":"read"},{"side_effect":"reversible"}]}
            """));

        Assert.Equal(("r1", new NativePoint(10.5, 20), "Magic Action"), (model.RequestId, model.Anchor, model.Title));
        // A missing ordinal takes the 1-based position, so the third step is 3 and its label "Step
        // 3", and a missing side effect becomes "no_undo".
        Assert.Equal(
            [new FlowStepModel(1, "Open", "no_undo"), new FlowStepModel(5, "Read", "read"), new FlowStepModel(3, "Step 3", "reversible")],
            model.Steps);
        Assert.Equal(("execute", "Execute"), (model.PrimaryAction, model.PrimaryButtonLabel));
    }

    [Theory]
    [InlineData("""{"anchor":{"x":10}}""")]
    [InlineData("""{"anchor":{"x":10,"y":"5"}}""")]
    public void AnchorMissingOrNonNumericCoordinatePlacesItAtZero(string command)
    {
        // Both a missing y and a string y give 0, while x keeps its value of 10.
        Assert.Equal(new NativePoint(10, 0), FlowModel.FromJson(Json(command)).Anchor);
    }

    [Theory]
    [InlineData(1, "draft", false, "  Send it  ", "execute", "Send it")]
    [InlineData(1, null, false, "A label longer than 22!", "execute", "Execute")]
    [InlineData(0, "draft", false, "Send", "copy", "Copy")]
    [InlineData(0, " ", true, " ", "execute", "Execute")]
    [InlineData(0, null, false, "Send", "done", "Done")]
    public void PrimaryActionPutsStepsBeforeDraftAndLabelFallsBack(
        int steps, string? draft, bool executeEmpty, string label, string action, string buttonLabel)
    {
        // Steps win over a draft, and the label is trimmed; the 23-character label falls back to
        // "Execute". With no steps, a draft gives "copy", a blank draft with executeEmpty gives
        // "execute", and neither gives "done".
        var model = new FlowModel("r", new NativePoint(0, 0), "t",
            Enumerable.Range(1, steps).Select(i => new FlowStepModel(i, "s", "read")).ToList(), label, draft, false, executeEmpty);

        Assert.Equal((action, buttonLabel), (model.PrimaryAction, model.PrimaryButtonLabel));
    }

    [Fact]
    public void ProgressItemsFillMissingFieldsAndGiveEachAnIdOfItsOwn()
    {
        // The second item has its id but no title, so the missing title and state become "Action"
        // and "running", and its null progress stays null.
        var items = Json("""{"items":[{"title":"Sync","state":"done","progress":0.5},{"id":"b","progress":null},{}]}""").ProgressItems("items");

        Assert.Equal(("Sync", "done", 0.5), (items[0].Title, items[0].State, items[0].Progress));
        Assert.Equal(new ProgressItem("b", "Action", "running", null), items[1]);
        // Items without an id get 32 lowercase hex characters, a different value for each item.
        Assert.Matches("^[0-9a-f]{32}$", items[0].Id);
        Assert.NotEqual(items[0].Id, items[2].Id);
        // An object in place of the array gives an empty list instead of an error.
        Assert.Empty(Json("""{"items":{}}""").ProgressItems("items"));
    }
}
