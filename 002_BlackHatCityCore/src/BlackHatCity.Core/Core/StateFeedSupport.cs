namespace BlackHatCity.Core;

public enum ConflictMarkKind { Cracked, Spent, Refusal, RoleQuarantined, StackQuarantined, LateStackReceipt, CardResult, PortfolioResult, SecurityBreak, Delay }

/// <summary>D-06. Events the player can still perceive.</summary>
public sealed record ConflictMark(ConflictMarkKind Kind, string NodeId, string NodeIp,
    string Caption, string Cause, string Next);

/// <summary>
/// D-01/D-07. Local authored face only. Visible consequence and hidden cause are
/// different fields.
/// </summary>
public sealed record NpcHostFace(string Role, string Place, string BaseLoad,
    string Reserved, string OwnAccess, string Traces, string Window,
    bool Veil, bool Sensor, bool Defense,
    string Visible, string HiddenNote);
