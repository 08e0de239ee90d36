/*
 * Declares a paste callback that takes text and two caller-supplied checks and returns a terminal
 * result.
 */
namespace MelsaTra;

internal delegate DictationTerminalResult DictationPasteDispatcher(
    string text,
    Func<bool> canStartMutation,
    Func<bool> canObserveResult);
