/*
 * Holds small records for capture regions, screen points and paste outcomes, plus a gate that lets
 * each paste request be claimed once.
 */
namespace MelsaTra;

internal sealed record ComposerCaptureRegion(int Left, int Top, int Width, int Height);

internal sealed record PasteResult(
    bool Success,
    string Code,
    string Message,
    int SentInputs,
    bool FocusOk,
    uint ForegroundPid,
    bool UsedWmPasteFallback)
{
    /// <summary>
    /// Ok fixes the code to "ok" with an empty message; Fail defaults the counts, flags and process
    /// id to zero or false.
    /// </summary>
    public static PasteResult Ok(int sentInputs, bool focusOk, uint foregroundPid, bool usedWmPasteFallback)
        => new(true, "ok", "", sentInputs, focusOk, foregroundPid, usedWmPasteFallback);

    public static PasteResult Fail(string code, string message, int sentInputs = 0, bool focusOk = false, uint foregroundPid = 0, bool usedWmPasteFallback = false)
        => new(false, code, message, sentInputs, focusOk, foregroundPid, usedWmPasteFallback);
}

internal sealed class CursorPasteAttemptGate
{
    private string requestId = "";
    private bool claimed;

    /// <summary>
    /// A new id also re-arms the gate.
    /// </summary>
    internal void Reset(string nextRequestId)
    {
        requestId = nextRequestId;
        claimed = false;
    }

    internal bool TryClaim(string candidateRequestId)
    {
        // After Reset("a"), TryClaim("a") returns true once, then false, and TryClaim("b") always
        // returns false.
        if (claimed || candidateRequestId != requestId) return false;
        claimed = true;
        return true;
    }
}

internal sealed record NativePoint(double X, double Y);
