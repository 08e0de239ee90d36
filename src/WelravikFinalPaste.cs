/*
 * Records naming a Windows app and a window by handle.
 */
namespace MelsaTra;

internal sealed record FinalPasteWindowsApp(
    string Executable,
    string AppUserModelId);

internal sealed record FinalPasteWindowsWindow(string Hwnd);
