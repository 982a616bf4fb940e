using System.Collections.Generic;

namespace BlackHatCity.Core
{
    /// <summary>The Sammlung screen's whole state in one read: the catalog block, each card's
    /// label + which card is equipped (empty id = Standard), the Themes tab's curated rows
    /// (disabled ones included — the screen dims what <see cref="ThemeDto.Disabled"/> says), the
    /// active crew's project, and the Heist Ledger (setback + funding).</summary>
    public sealed record SammlungDeskDto(IReadOnlyList<SammlungItem> Catalog, IReadOnlyList<CardDto> Cards,
        string EquippedCard, IReadOnlyList<ThemeDto> Themes, ProjectDto Project, BilanzDto Bilanz);
}
