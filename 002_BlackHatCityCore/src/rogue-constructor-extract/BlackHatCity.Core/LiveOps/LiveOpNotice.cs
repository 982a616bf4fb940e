/*
 * Decides whether a running operation is announced while an admin app is open, and with what text.
 * IsAdminApp and Covers match app names against a fixed list, exactly and case-sensitively. Of
 * returns no notice unless an admin app is in front and the operation phase is Lobby, Active or
 * Ready. Otherwise it builds the title, phase word and progress detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core
{
    public static class LiveOpNotice
    {
        public static readonly string[] AdminApps =
            { "Browser", "Rack", "Markt", "Lizenzen", "Bank", "Sammlung", "Crew" };

        public static bool IsAdminApp(string app)
            => !string.IsNullOrEmpty(app) && Array.IndexOf(AdminApps, app) >= 0;

        public static bool Covers(IEnumerable<string> openApps)
            => openApps != null && openApps.Any(IsAdminApp);

        /// <summary>Der Hinweis erscheint nur, wenn eine Admin-App vorne liegt.</summary>
        public static Face Of(GameStateDto state, PlayerViewDto me, bool adminInFront)
        {
            if (!adminInFront || state == null || me == null) return null;
            var a = state.Alpha?.Operation;
            if (a == null || a.Phase is not ("Lobby" or "Active" or "Ready")) return null;
            var transfer = OperationFx.TransferOf(me, null, state);
            var trace = OperationFx.TraceOf(me);
            var phase = PhaseWord(a.Phase);
            // Transfer progress replaces the trace caption only while the transfer is live;
            // Progress 40 gives "TRANSFER AKTIV 40%".
            var detail = transfer is { Live: true }
                ? $"TRANSFER AKTIV {transfer.Progress}%" : trace.Caption;
            return new Face("EINSATZ LÄUFT", $"{a.Title} · {phase} · {detail}",
                a.Phase, transfer?.Live == true);
        }

        /// <summary>
        /// Any phase outside the three mapped names is shown as it stands.
        /// </summary>
        private static string PhaseWord(string phase) => phase switch
        {
            "Lobby" => "BEREIT",
            "Ready" => "ERGEBNIS",
            "Active" => "EINSATZ",
            _ => phase
        };

        public sealed record Face(string Title, string Detail, string Phase, bool TransferLive);
    }
}
