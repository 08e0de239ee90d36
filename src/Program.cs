/*
 * Picks the process mode from the command-line arguments. A one-shot workspace-apply request, or a
 * foreground-window query or restore, runs and exits before any WPF application exists. Otherwise
 * a WPF Application with explicit shutdown either inspects UI Automation at one point and quits,
 * or starts the overlay helper on startup and stops it on exit. Exit code 2 means
 * foreground-window arguments that failed to parse.
 */
namespace MelsaTra;

public sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Console.InputEncoding = System.Text.Encoding.UTF8;
        // Output is UTF-8 without a byte-order mark, so stdout such as the printed window handle
        // starts directly with its text.
        Console.OutputEncoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        if (DoATaskWorkspaceApplyOneShot.IsRequest(args))
        {
            Environment.ExitCode = DoATaskWorkspaceApplyOneShot.Run(args);
            return;
        }

        // Matching looks only at the first argument. A malformed form like "--focus-window 0"
        // still lands here and exits with 2 instead of starting the UI.
        if (IsForegroundWindowCommandRequest(args))
        {
            Environment.ExitCode = TryParseForegroundWindowCommand(args, out var command)
                ? RunForegroundWindowCommand(command)
                : 2;
            return;
        }

        // With explicit shutdown the app keeps running without windows until Shutdown is called,
        // which the inspection path does itself.
        var app = new System.Windows.Application
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
        };
        var helper = new OverlayHelper(app.Dispatcher);
        if (TryParseUiaInspectionArgs(args, out var inspectX, out var inspectY))
        {
            app.Startup += (_, _) =>
            {
                helper.InspectUiaAtPoint(inspectX, inspectY);
                app.Shutdown();
            };
            app.Run();
            return;
        }

        app.Startup += (_, _) => helper.Start();
        app.Exit += (_, _) => helper.Stop();
        app.Run();
    }

    internal static bool TryParseUiaInspectionArgs(string[] args, out int x, out int y)
    {
        x = 0;
        y = 0;
        // Exactly three arguments are required. For example "--inspect-uia 100 200" gives x=100,
        // y=200; extra or non-integer arguments fall through to the overlay path.
        return args.Length == 3
            && args[0].Equals("--inspect-uia", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(args[1], out x)
            && int.TryParse(args[2], out y);
    }

    internal static bool TryParseForegroundWindowCommand(string[] args, out ForegroundWindowCommand command)
    {
        if (args.Length == 1
            && args[0].Equals("--foreground-window", StringComparison.OrdinalIgnoreCase))
        {
            command = new ForegroundWindowCommand(ForegroundWindowCommandKind.Capture, IntPtr.Zero);
            return true;
        }

        // The handle must parse as a positive long, so "--focus-window 0" or a negative value is
        // rejected.
        if (args.Length == 2
            && args[0].Equals("--focus-window", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(args[1], out var handleValue)
            && handleValue > 0)
        {
            command = new ForegroundWindowCommand(ForegroundWindowCommandKind.Restore, new IntPtr(handleValue));
            return true;
        }

        command = default;
        return false;
    }

    internal static bool IsForegroundWindowCommandRequest(string[] args)
    {
        return args.Length > 0
            && (args[0].Equals("--foreground-window", StringComparison.OrdinalIgnoreCase)
                || args[0].Equals("--focus-window", StringComparison.OrdinalIgnoreCase));
    }

    private static int RunForegroundWindowCommand(ForegroundWindowCommand command)
    {
        if (command.Kind == ForegroundWindowCommandKind.Capture)
        {
            var foregroundWindow = NativeMethods.GetForegroundWindow();
            if (foregroundWindow == IntPtr.Zero)
            {
                // No foreground window means exit code 1 and nothing is printed.
                return 1;
            }

            // The handle is printed in decimal, the same form that "--focus-window" parses back.
            Console.WriteLine(foregroundWindow.ToInt64());
            return 0;
        }

        return NativeMethods.ForceForegroundWindow(command.Handle) ? 0 : 1;
    }
}

readonly record struct ForegroundWindowCommand(
    ForegroundWindowCommandKind Kind,
    IntPtr Handle);
