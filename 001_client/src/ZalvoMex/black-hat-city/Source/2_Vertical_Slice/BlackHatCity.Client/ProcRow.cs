namespace BlackHatCity.Client;

/// <summary>Eine Zeile im Task-Manager: Kind "Malware" oder "Proc", CpuPct &lt; 0 = aus dem RAM geschätzt, Kill = ✕.</summary>
public sealed record ProcRow(string Name, string Kind, int CpuPct, int RamMb, string Eta, System.Action? Kill = null);
