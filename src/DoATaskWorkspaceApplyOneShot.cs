/*
 * Runs a one-shot command-line mode that reads one newline-terminated command from standard input,
 * decodes it and hands it to the broker to apply or recover, then writes the receipt to standard
 * output. Exit code 0 means a receipt was written. Exit code 2 covers a wrong argument, a missing
 * environment switch, malformed input or any exception. In apply mode, a callback passed to the
 * broker writes and flushes a start record.
 */
namespace MelsaTra;

internal static class DoATaskWorkspaceApplyOneShot
{
    /// <summary>
    /// Matches either flag as the first argument only, while Run also requires it to be the sole
    /// argument.
    /// </summary>
    internal static bool IsRequest(string[] arguments) => arguments.Length > 0 && (
        arguments[0].Equals("--do-a-task-workspace-apply", StringComparison.Ordinal)
        || arguments[0].Equals("--do-a-task-workspace-apply-recover", StringComparison.Ordinal));

    internal static int Run(string[] arguments)
    {
        bool recover = arguments.Length == 1 && arguments[0] == "--do-a-task-workspace-apply-recover";
        bool request = arguments.Length == 1 && arguments[0] == "--do-a-task-workspace-apply";
        // Both the exact single flag and the environment switch set to "1" are required.
        if ((!request && !recover) || Environment.GetEnvironmentVariable("WELRAVIK_NATIVE_WORKSPACE_APPLY") != "1")
        {
            return 2;
        }
        try
        {
            using Stream input = Console.OpenStandardInput();
            using var buffer = new MemoryStream();
            var chunk = new byte[65536];
            while (true)
            {
                int read = input.Read(chunk, 0, chunk.Length);
                if (read == 0) break;
                buffer.Write(chunk, 0, read);
                // Input is capped at 8 MiB (8388608 bytes), checked after each chunk is appended.
                if (buffer.Length > 8388608L) return 2;
            }
            var raw = buffer.ToArray();
            // The input must be exactly one line: it ends in a newline, with no other newline or
            // carriage return before it, so CRLF input is rejected.
            if (raw.Length == 0 || raw[^1] != (byte)'\n' || raw.AsSpan(0, raw.Length - 1).Contains((byte)'\n') || raw.AsSpan(0, raw.Length - 1).Contains((byte)'\r'))
            {
                return 2;
            }
            DoATaskWorkspaceNativeCommand command = DoATaskWorkspaceApplyProtocol.Decode(raw.AsSpan(0, raw.Length - 1));
            DoATaskWorkspaceNativeReceipt receipt = recover
                ? DoATaskWorkspaceApplyBroker.Recover(command)
                : DoATaskWorkspaceApplyBroker.Apply(command, startedAt =>
                {
                    var started = new DoATaskWorkspaceNativeApplyStart("welravik.do-a-task-workspace-native-wire/v1", "apply_started", "welravik.do-a-task-workspace-native-apply/v1", command.authority.apply_attempt_id, command.authority.staging_id, command.authority.change_set_id, command.authority.execution_id, command.claim.local_nonce_sha256, startedAt);
                    Console.Out.Write(DoATaskWorkspaceApplyProtocol.EncodeStart(started));
                    // Flushing pushes the start line out before the broker continues.
                    Console.Out.Flush();
                }, null);
            Console.Out.Write(DoATaskWorkspaceApplyProtocol.EncodeReceipt(receipt));
            return 0;
        }
        catch
        {
            // Decode, broker and I/O failures all collapse into the same exit code.
            return 2;
        }
    }
}
