using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static MelsaTra.Tests.TestJson;

namespace MelsaTra.Tests;

public class FinalPasteTests
{
    private const string Body = "Héllo \U0001F44B";
    private const string Nonce = "nonce-0123456789abcdef";
    private static readonly DateTimeOffset T0 = new(2030, 1, 1, 0, 1, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset PerformBy = T0.AddSeconds(30);
    private static readonly string Hex = new('a', 64);

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static readonly JsonElement PreviewJson = Parse(
        "{'type':'show_final_paste_preview','protocol_version':'welravik-final-paste/v1','request_id':'req-1'," +
        $"'intent_id':'int-1','action_plan_id':'plan-1','artifact_id':'art-1','plan_fingerprint':'{Hex}'," +
        $"'body_sha256':'{Sha(Encoding.UTF8.GetBytes(Body))}','body_utf8_bytes':11,'destination':{{'platform':'windows'," +
        "'process_id':42,'display_label':'Team chat','recipient_label':null,'context_fingerprint':null," +
        "'unavailable_fields':['recipient_label','context_fingerprint','app.app_user_model_id']," +
        "'app':{'executable':'slack.exe','app_user_model_id':null},'window':{'hwnd':'0x1A2B'}," +
        $"'control':{{'fingerprint':'ctl-1','control_type':'Edit'}}}},'anchor':{{'x':10.5,'y':20}},'body_text':'{Body}'," +
        "'prepared_at':'2030-01-01T00:00:00.000Z','expires_at':'2030-01-01T00:05:00.000Z'}");

    private static readonly JsonElement V2Json = With(With(With(With(PreviewJson,
        "protocol_version", "'welravik-final-paste/v2'"), "attachment_manifest_sha256", $"'{Hex}'"),
        "attachment_count", "1"),
        "attachments", "[{'artifact_id':'a1','file_name':'notes.txt','mime_type':'text/plain'," +
            $"'sha256':'{Hex}','utf8_bytes':5,'local_path':'C:\\\\Users\\\\me\\\\notes.txt'}}]");

    private static ShowFinalPastePreviewCommand Preview() => FinalPasteProtocol.DecodePreview(PreviewJson)!;

    private static PerformFinalPasteCommand Perform(FinalPasteBinding binding, string nonce) =>
        new(binding, nonce, T0, FinalPasteProtocol.FormatTimestamp(T0), PerformBy, FinalPasteProtocol.FormatTimestamp(PerformBy));

    [Fact]
    public void PreviewApprovedByTheUserIsPastedWhenTheHostPerformsIt()
    {
        var preview = Preview();
        Assert.Equal((Body, 11, new NativePoint(10.5, 20), "req-1"),
            (preview.BodyText, preview.BodyBytes.Length, preview.Anchor, preview.Binding.RequestId));
        Assert.Equal(["recipient_label", "context_fingerprint", "app.app_user_model_id"], preview.Binding.Destination.UnavailableFields);
        var machine = new FinalPasteStateMachine();
        Assert.Equal(FinalPastePhase.Idle, machine.Phase);
        Assert.True(machine.Receive(preview, T0));
        Assert.Equal(FinalPastePhase.Prepared, machine.Phase);
        var approval = machine.Approve(T0, () => Nonce)!;
        Assert.Equal(FinalPastePhase.AwaitingPerform, machine.Phase);

        // The host reads the approval as sent and answers with the same binding and nonce.
        var approvalWire = approval.ToWireObject();
        var read = FinalPasteProtocol.DecodeApprovalRequested(Of(approvalWire))!;
        Assert.Equal((Nonce, "2030-01-01T00:01:00.000Z", "2030-01-01T00:05:00.000Z"),
            (read.LocalNonce, read.RequestedAtText, read.ExpiresAtText));
        approvalWire.Remove("requested_at");
        approvalWire.Remove("expires_at");
        approvalWire["type"] = "perform_final_paste";
        approvalWire["claimed_at"] = "2030-01-01T00:01:00.000Z";
        approvalWire["perform_by"] = "2030-01-01T00:01:30.000Z";
        var perform = FinalPasteProtocol.DecodePerform(Of(approvalWire))!;

        var token = new object();
        string? pasted = null;
        var result = machine.Perform(perform, () => T0,
            destination => FinalPasteProtocol.DestinationEquals(preview.Binding.Destination, destination)
                ? DestinationValidation.ValidWith(token) : DestinationValidation.Invalid("wrong_destination"),
            (body, dispatchToken) =>
            {
                Assert.Equal(FinalPastePhase.Performing, machine.Phase);
                Assert.Null(machine.Perform(perform, () => T0, _ => DestinationValidation.ValidWith(token), (_, _) => PasteDispatch.Pasted));
                Assert.Same(token, dispatchToken);
                pasted = body;
                return PasteDispatch.Pasted;
            })!;
        Assert.Equal(Body, pasted);
        Assert.Equal(FinalPastePhase.Idle, machine.Phase);
        var reported = FinalPasteProtocol.DecodeResult(Of(result.ToWireObject()))!;
        Assert.Equal((FinalPasteOutcome.Pasted, null, "2030-01-01T00:01:00.000Z"),
            (reported.Outcome, reported.FailureCode, reported.ObservedAtText));
        Assert.True(FinalPasteProtocol.BindingEquals(preview.Binding, reported.Binding));
    }

    /// <summary>Each case also breaks every later check, so the code shows which one ran first.</summary>
    [Theory]
    [InlineData(0, "claim_unavailable")]
    [InlineData(1, "binding_mismatch")]
    [InlineData(2, "nonce_mismatch")]
    [InlineData(3, "perform_expired")]
    [InlineData(4, "stored_body_mismatch")]
    [InlineData(5, "stored_attachment_mismatch")]
    [InlineData(6, "destination_changed")]
    [InlineData(7, "perform_expired")]
    [InlineData(8, "paste_blocked")]
    [InlineData(9, "perform_uncertain")]
    public void PerformRefusesInTheOrderItChecks(int from, string code)
    {
        bool Broken(int check) => check >= from;
        var preview = Preview();
        if (Broken(5)) preview = preview with { Binding = preview.Binding with { AttachmentCount = 1 } };
        if (Broken(4)) preview = preview with { BodyText = "Hello" };
        var machine = new FinalPasteStateMachine();
        machine.Receive(preview, T0);
        if (!Broken(0)) machine.Approve(T0, () => Nonce);
        var perform = Perform(Broken(1) ? preview.Binding with { RequestId = "req-2" } : preview.Binding,
            Broken(2) ? Nonce + "x" : Nonce);
        var now = Broken(3) ? PerformBy : T0;
        var result = machine.Perform(perform, () => now,
            _ =>
            {
                if (Broken(7)) now = PerformBy.AddMilliseconds(-250);
                return Broken(6) ? DestinationValidation.Invalid("destination_changed") : DestinationValidation.ValidWith(1);
            },
            (_, _) => from == 9 ? throw new IOException() : Broken(8) ? PasteDispatch.Failed("paste_blocked") : PasteDispatch.Pasted)!;
        Assert.Equal((from == 9 ? FinalPasteOutcome.Uncertain : FinalPasteOutcome.Failed, code), (result.Outcome, result.FailureCode));
        // Only a claimed preview is consumed.
        Assert.Equal(from == 0 ? FinalPastePhase.Prepared : FinalPastePhase.Idle, machine.Phase);
    }

    [Fact]
    public void ApprovalHoldsOnePreviewAndAnExpiredOneCannotBeApproved()
    {
        var preview = Preview();
        var machine = new FinalPasteStateMachine();
        Assert.False(machine.Receive(preview, preview.ExpiresAt));
        Assert.True(machine.Receive(preview, T0));
        Assert.True(machine.Receive(preview with { BodyText = "newer" }, T0));
        Assert.Null(machine.Approve(T0, () => "too-short"));
        Assert.Equal(FinalPastePhase.Prepared, machine.Phase);
        Assert.NotNull(machine.Approve(T0, () => Nonce));
        Assert.Null(machine.Approve(T0, () => Nonce));
        Assert.False(machine.Receive(preview, T0));
        Assert.False(machine.ExpirePrepared(preview.ExpiresAt));
        Assert.Equal(FinalPastePhase.AwaitingPerform, machine.Phase);
        machine.Reset();
        Assert.Equal(FinalPastePhase.Idle, machine.Phase);

        machine.Receive(preview, T0);
        Assert.False(machine.ExpirePrepared(preview.ExpiresAt.AddMilliseconds(-1)));
        Assert.True(machine.ExpirePrepared(preview.ExpiresAt));
        machine.Receive(preview, T0);
        Assert.Null(machine.Approve(preview.ExpiresAt, () => Nonce));
        Assert.Equal(FinalPastePhase.Idle, machine.Phase);
    }

    [Fact]
    public void VersionTwoPreviewCarriesItsAttachments()
    {
        var attachment = Assert.Single(FinalPasteProtocol.DecodePreview(V2Json)!.Attachments);
        Assert.Equal(new FinalPasteLocalAttachment("a1", "notes.txt", "text/plain", Hex, 5, @"C:\Users\me\notes.txt"), attachment);
    }

    [Theory]
    [InlineData("preview", "body_sha256", "'bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb'")]
    [InlineData("preview", "body_utf8_bytes", "8")]
    [InlineData("preview", "body_utf8_bytes", "'11'")]
    [InlineData("preview", "protocol_version", "'welravik-final-paste/v3'")]
    [InlineData("preview", "expires_at", "'2030-01-01T00:00:00.000Z'")]
    [InlineData("preview", "prepared_at", "'2030-01-01T00:00:00.000+00:00'")]
    [InlineData("preview", "plan_fingerprint", "'AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA'")]
    [InlineData("preview", "request_id", "'  '")]
    [InlineData("preview", "extra", "1")]
    [InlineData("preview", "anchor", "{'x':1}")]
    [InlineData("preview", "anchor", "{'x':'1','y':2}")]
    [InlineData("preview", "destination.platform", "'macos'")]
    [InlineData("preview", "destination.process_id", "'42'")]
    [InlineData("preview", "destination.window.hwnd", "'1A2B'")]
    [InlineData("preview", "destination.recipient_label", "'Ann'")]
    [InlineData("v2", "attachment_count", "2")]
    [InlineData("v2", "attachments.0.mime_type", "'application/json'")]
    [InlineData("v2", "attachments.0.file_name", "'con.txt'")]
    [InlineData("v2", "attachments.0.file_name", "'a:b.txt'")]
    [InlineData("v2", "attachments.0.local_path", "'notes.txt'")]
    [InlineData("v2", "attachments.0.utf8_bytes", "80001")]
    [InlineData("perform", "local_nonce", "'short-nonce'")]
    [InlineData("perform", "perform_by", "'2030-01-01T00:01:00.000Z'")]
    [InlineData("perform", "type", "'show_final_paste_preview'")]
    [InlineData("result", "failure_code", "null")]
    [InlineData("result", "outcome", "'done'")]
    [InlineData("result", "failure_code", "'Bad Code'")]
    public void DecodersRefuseAMessageThatBreaksARule(string kind, string path, string? value)
    {
        var binding = Preview().Binding;
        Func<JsonElement, object?> decode = kind switch
        {
            "perform" => FinalPasteProtocol.DecodePerform,
            "result" => FinalPasteProtocol.DecodeResult,
            _ => FinalPasteProtocol.DecodePreview
        };
        var valid = kind switch
        {
            "preview" => PreviewJson,
            "v2" => V2Json,
            "perform" => Of(Perform(binding, Nonce).ToWireObject()),
            _ => Of(new FinalPasteResultEvent(binding, Nonce, "2030-01-01T00:01:30.000Z", "2030-01-01T00:01:00.000Z",
                FinalPasteOutcome.Failed, "destination_changed").ToWireObject())
        };
        Assert.NotNull(decode(valid));
        Assert.Null(decode(With(valid, path, value)));
    }

    [Fact]
    public void AttachmentMustBeTheVeryFileThatWasPreviewed()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "a,b\n");
            var attachment = new FinalPasteLocalAttachment("a1", "t.csv", "text/csv", Sha("a,b\n"u8.ToArray()), 4, path);
            Assert.True(FinalPasteStateMachine.AttachmentFilesAreExact([attachment]));
            Assert.False(FinalPasteStateMachine.AttachmentFilesAreExact([attachment with { Utf8Bytes = 5 }]));
            Assert.False(FinalPasteStateMachine.AttachmentFilesAreExact([attachment with { LocalPath = path + ".gone" }]));
            File.CreateSymbolicLink(path + ".link", path);
            Assert.False(FinalPasteStateMachine.AttachmentFilesAreExact([attachment with { LocalPath = path + ".link" }]));
            File.WriteAllText(path, "a,c\n");
            Assert.False(FinalPasteStateMachine.AttachmentFilesAreExact([attachment]));
        }
        finally
        {
            File.Delete(path + ".link");
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("Idle", 0x100, 0x0D, false, false)]
    [InlineData("Prepared", 0x100, 0x0D, false, true)]
    [InlineData("Idle", 0x104, 0x0D, true, true)]
    [InlineData("Performing", 0x100, 0x41, false, false)]
    [InlineData("Performing", 0x102, 0x0D, false, false)]
    public void KeyboardGateHoldsBackEnterOnlyWhileAPasteIsPending(
        string phase, int message, uint key, bool grace, bool swallowed) =>
        Assert.Equal(swallowed, FinalPasteKeyboardGate.ShouldSwallow(Enum.Parse<FinalPastePhase>(phase), message, key, grace));
}
