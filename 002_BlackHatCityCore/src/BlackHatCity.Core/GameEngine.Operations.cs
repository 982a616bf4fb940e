/*
 * Splits the op and mail commands by their second token into calls on the Auftragspost mailbox and
 * the Alpha operations desk.
 */
namespace BlackHatCity.Core;

/// <summary>Die Nightschool-Einsätze (Einsatz, AlphaPanel, Postfach): op … und mail ….</summary>
public sealed partial class GameEngine
{
    /// <summary>
    /// Accept and decline act on the mailbox, and everything else goes to Alpha.Operations; "op
    /// upgrade" never arrives here because Route catches it first. Join passes true only for the
    /// word support, ignoring case, and deliver passes the raw third token, which may be null.
    /// </summary>
    private CommandResult Op(Player player, string[] tokens)
    {
        var ops = Alpha.Operations;
        var arg = tokens.ElementAtOrDefault(2) ?? "";
        return (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant() switch
        {
            "accept" => Reply(Auftragspost.Accept(player, State, arg)),
            "decline" => Reply(Auftragspost.Decline(player, State, arg)),
            "start" => Reply(ops.Start(player, arg)),
            "launch" => Reply(ops.Launch(player)),
            "join" => Reply(ops.Join(player, arg.Equals("support", StringComparison.OrdinalIgnoreCase))),
            "reserve" => Reply(ops.Reserve(player, arg)),
            "handoff" => Reply(ops.Handoff(player, arg, tokens.ElementAtOrDefault(3) ?? "")),
            "deliver" => Reply(ops.Deliver(player, tokens.ElementAtOrDefault(2))),
            "abort" => Reply(ops.Abort(player)),
            "answer" => Reply(ops.Answer(player, string.Join(' ', tokens.Skip(2)))),
            _ => Refuse("op accept|decline|start [Auftrag] · launch · join [support] · reserve [1-3] · handoff [IP] [Mitglied|all] · deliver [Datei] · abort · answer [Name]"),
        };
    }

    /// <summary>
    /// Archive and restore share one call that differs only in its flag, and any other or missing
    /// subcommand lists the mailbox.
    /// </summary>
    private CommandResult Mail(Player player, string[] tokens)
    {
        var id = tokens.ElementAtOrDefault(2) ?? "";
        return (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant() switch
        {
            "read" => Reply(Auftragspost.MarkRead(player, id)),
            "archive" => Reply(Auftragspost.Archive(player, id, true)),
            "restore" => Reply(Auftragspost.Archive(player, id, false)),
            _ => Lines(Auftragspost.Describe(player, false)),
        };
    }
}
