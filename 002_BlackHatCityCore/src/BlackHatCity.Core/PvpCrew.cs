/*
 * Holds one PvP crew's mutable state: member ids compared ordinally, so ids differing only in case
 * count separately, plus score, trace, a compromised flag and blueprint entries.
 */
namespace BlackHatCity.Core;

/// <summary>Eine PvP-Crew mit Mitgliedern, Punktestand, Trace und Blueprints.</summary>
public sealed class PvpCrew
{
    public string Id { get; }
    public string Name { get; }
    public HashSet<string> Members { get; } = new(StringComparer.Ordinal);
    public int Score { get; set; }
    public decimal Trace { get; set; }
    public bool Compromised { get; set; }
    public List<string> Blueprints { get; } = [];
    public PvpCrew(string id, string name) { Id = id; Name = name; }
}
