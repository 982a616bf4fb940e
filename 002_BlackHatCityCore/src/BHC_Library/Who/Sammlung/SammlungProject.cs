using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

namespace BlackHatCity.Core
{
    /// <summary>Ein gesichertes Vorhaben, wie der Save es trägt.</summary>
    public sealed record SavedProject(string CrewId, string CatalogId, int Pooled, bool Complete,
        IReadOnlyList<string> Claimed, IReadOnlyList<string> Contributors);

    /// <summary>Der Spielstand der Aktiven Sammlung: je Crew ein Vorhaben —
    /// Kern, Beiträge und Einlösungen.</summary>
    public sealed record SammlungSave(int Version, IReadOnlyList<SavedProject> Projects);
}
