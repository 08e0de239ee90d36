using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace MelsaTra
{
    /// <summary>
    /// One permitted recognition request; GrantedAt and ExpiresAt bound the grant, and
    /// SourceObservation keeps the prior observation as raw JSON.
    /// </summary>
    internal sealed record ActiveWindowLocalOcrCommand(
        string RequestId,
        string GrantId,
        string AppId,
        int ProcessId,
        string WindowRef,
        string SurfaceId,
        string SurfaceVersion,
        WindowsObservationBounds SurfaceBounds,
        string TitleLabel,
        string SourceObservationFingerprint,
        int SourceSecureFieldsRemoved,
        DateTimeOffset GrantedAt,
        DateTimeOffset ExpiresAt,
        JsonElement SourceObservation);

    /// <summary>
    /// One recognised text block, its bounds and confidence.
    /// </summary>
    internal sealed record ActiveWindowLocalOcrBlock(
        string Text,
        WindowsObservationBounds Bounds,
        double Confidence);
}
