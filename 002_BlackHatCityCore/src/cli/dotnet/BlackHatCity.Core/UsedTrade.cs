namespace BlackHatCity.Core;

/// An arena banner: its kind, label, colour and detail text.
public sealed record ArenaBanner(ArenaKind Kind, string Label, string Color, string Detail)
{
}
