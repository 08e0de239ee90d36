/*
 * Immutable records for captured window elements: each has an identity key, optional role, name,
 * text, bounds and enabled state, flags, linked keys and a confidence.
 */
namespace MelsaTra;

internal readonly record struct WindowsObservationBounds(
    double X,
    double Y,
    double Width,
    double Height);

internal sealed record WindowsObservationElement(
    string IdentityKey,
    string? Role,
    string? Name,
    string? Text,
    WindowsObservationBounds? Bounds,
    bool? Enabled,
    bool Focused,
    bool Selected,
    bool Editable,
    bool Offscreen,
    IReadOnlyList<string> AssociationIdentityKeys,
    double Confidence);

/// <summary>
/// Groups the captured elements with an integer count and a flag marking the capture as truncated.
/// </summary>
internal sealed record WindowsObservationElementCapture(
    IReadOnlyList<WindowsObservationElement> Elements,
    int SecureFieldsRemoved,
    bool Truncated);
