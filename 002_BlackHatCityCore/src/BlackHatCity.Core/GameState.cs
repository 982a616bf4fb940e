/*
 * Declares two immutable records with value equality, one describing a map region and one
 * describing a map cue.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

/// <summary>
/// The position and size floats are not validated, so negative or zero sizes are accepted.
/// </summary>
public sealed record MapRegion(
    string Id,
    string Title,
    string Layer,
    int KnownCount,
    float X,
    float Y,
    float Width,
    float Height,
    string Identity);

public sealed record MapCue(
    string Id,
    string Label,
    string Command,
    string OpenApp,
    bool Enabled,
    string Reason);
