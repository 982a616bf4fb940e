using System.Collections.Generic;

namespace BlackHatCity.Core;

/// A site variant's per-player cosmetic face: alias, title, tagline, owner,
/// profile, layer with its label, a safe note, and whether it is listed.
public sealed record SiteFace(
    string Alias,
    string Title,
    string Tagline,
    string Owner,
    string Profile,
    SiteLayer Layer,
    string LayerLabel,
    string SafeNote,
    bool Listed
);

/// A block for a variant-authored site: a plain kind, heading and body,
/// its asset paths, and an accent tone.
public sealed record SiteBlockFace(
    string Kind,
    string Heading,
    string Body,
    IReadOnlyList<string> Assets,
    string Accent
);

/// Authored CSS art for one part's paper card (no asset): glyph and tone.
public sealed record PartArt(string Slot, string Glyph, string Accent);

/// One Black Market ware as the site renders it: market-result facts, the handoff
/// `itemId`, and whether it's the player's own.
public sealed record WareCard(
    string Id,
    string ItemId,
    string Name,
    string Model,
    string Slot,
    int Value,
    string Unit,
    string Seller,
    int Price,
    int Fee,
    string Condition,
    string Compare,
    WarePlace Place,
    string PlaceLabel,
    bool Mine
);
