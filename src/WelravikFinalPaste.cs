using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.System;
using Windows.UI.Popups;

namespace MelsaTra;

/// <summary>
/// Identifies a target application by its executable together with its AppUserModelId.
/// </summary>
internal sealed record FinalPasteWindowsApp(
    string Executable,
    string AppUserModelId);

/// <summary>
/// The window handle is kept as a string.
/// </summary>
internal sealed record FinalPasteWindowsWindow(string Hwnd);
