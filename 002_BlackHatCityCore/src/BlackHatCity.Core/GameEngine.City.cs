namespace BlackHatCity.Core;

/// <summary>Bank, Händler, Aufträge und die Stadt: Kredit, Überweisung, Kaufen, Jobs annehmen/abbrechen, Reisen, Uplink, Einbruch.</summary>
public sealed partial class GameEngine
{
    /// <summary>Kredit (BankApp): der Betrag kommt aufs Konto, die Schuld wächst um denselben Betrag.</summary>
    private CommandResult Loan(Player player, string? text)
    {
        if (!int.TryParse(text, out var amount) || amount <= 0) return Refuse("loan [Betrag]");
        player.Money += amount;
        player.Bank.LoanAmount += amount;
        player.Bank.Record("Von", "Bank", player.AccountNumber.ToString(), amount, State.World.Tick);
        return Reply((true, $"Kredit über {amount} CR gutgeschrieben."));
    }

    /// <summary>Geld senden (BankApp): <c>transfer [Konto] [Betrag] [Zweck…]</c>, gebucht auf beiden Konten.</summary>
    private (bool Ok, string Message) Transfer(Player player, string[] tokens)
    {
        if (!int.TryParse(tokens.ElementAtOrDefault(1), out var account) || !int.TryParse(tokens.ElementAtOrDefault(2), out var amount) || amount <= 0)
            return (false, "transfer [Konto] [Betrag] [Zweck]");
        var to = State.Players.Values.FirstOrDefault(p => p.AccountNumber == account);
        if (to is null || to == player) return (false, $"Kein Empfängerkonto {account}.");
        if (player.Money < amount) return (false, $"Du hast nur {player.Money} CR.");
        var note = string.Join(' ', tokens.Skip(3));
        var suffix = note.Length > 0 ? $" · {note}" : "";
        player.Money -= amount;
        to.Money += amount;
        player.Bank.Record("An", to.Alias + suffix, to.AccountNumber.ToString(), -amount, State.World.Tick);
        to.Bank.Record("Von", player.Alias + suffix, player.AccountNumber.ToString(), amount, State.World.Tick);
        return (true, $"{amount} CR an {to.Alias} (Konto {account}) überwiesen.");
    }

    /// <summary>Kaufen im Darknet-Shop (BrowserApp): Tagespreis und Bestand des Händlers, bezahlt vom Konto.</summary>
    private (bool Ok, string Message) Buy(Player player, string[] tokens)
    {
        var day = State.World.Day;
        if (MarketCatalog.Resolve(tokens.ElementAtOrDefault(1) ?? "", tokens.ElementAtOrDefault(2) ?? "", day) is not { } offer)
            return (false, "Kein solches Angebot heute — komm wieder, wenn's verfügbar ist.");
        var price = MarketCatalog.CurrentPrice(offer.Vendor, offer.Item, day);
        if (player.Money < price) return (false, $"Du brauchst {price} CR für {offer.Item.Name}.");
        player.Money -= price;
        player.Bank.Record("An", offer.Vendor.Name, player.AccountNumber.ToString(), -price, State.World.Tick);
        return (true, $"{offer.Item.Name} von {offer.Vendor.Name} für {price} CR. {MarketCatalog.Apply(State, player, offer.Item)}");
    }

    /// <summary>Ein Angebot aus dem Postfach annehmen (MailApp): die Frist läuft ab jetzt, Startgeld kommt aufs Konto.</summary>
    private (bool Ok, string Message) AcceptJob(Player player, string jobId)
    {
        var offer = player.Jobs.FindOffered(jobId);
        if (offer is null) return (false, $"Kein Angebot {jobId} im Postfach.");
        if (offer.MinCrew > 1 && (player.CrewId is null || State.Crews[player.CrewId].Roles.Count < offer.MinCrew))
            return (false, $"{offer.Title} ist ein Team-Auftrag: erst mit einer Crew ab {offer.MinCrew} Leuten.");
        var job = player.Jobs.Accept(offer.Id, State.World.Tick)!;
        if (job.Stipend <= 0) return (true, $"Auftrag angenommen: {job.Title}.");
        player.Money += job.Stipend;
        player.Bank.Record("Von", job.Sender, player.AccountNumber.ToString(), job.Stipend, State.World.Tick);
        return (true, $"Auftrag angenommen: {job.Title}. {job.Stipend} CR Startgeld gutgeschrieben.");
    }

    /// <summary>Einen laufenden Auftrag abbrechen (JobsApp); ein Standard-Auftrag liegt danach wieder im Postfach.</summary>
    private (bool Ok, string Message) AbandonJob(Player player, string jobId)
    {
        var job = player.Jobs.Active.FirstOrDefault(j => j.Id.Equals(jobId, StringComparison.OrdinalIgnoreCase));
        if (job is null) return (false, $"Kein laufender Auftrag {jobId}.");
        player.Jobs.Remove(job);
        player.Jobs.OfferStandard(State.Jobs);
        return (true, $"Auftrag abgebrochen: {job.Title}.");
    }

    /// <summary>Abgelaufene Fristen: der Auftrag fällt weg und kostet das Ansehen, das er als Strafe trägt.</summary>
    private void ExpireJobs(long tick)
    {
        foreach (var player in State.Players.Values)
            foreach (var job in player.Jobs.Expired(tick))
            {
                player.Jobs.Remove(job);
                player.Reputation -= job.RepPenalty;
                State.AddFeed($"[Frist verpasst] {job.Title} — Ansehen -{job.RepPenalty}.");
            }
    }

    /// <summary>Reisen (Stadtkarte): nur über einen direkten Weg. Uplink und Leitung bleiben am alten Zugangspunkt.</summary>
    private (bool Ok, string Message) Travel(Player player, string destination)
    {
        var trip = new CitySimulation(State.World).Travel(player, destination);
        if (trip.Kind != "travel") return (false, trip.Text);
        player.Stats.Travels++;
        player.HasUplink = false;
        player.UplinkAccess = "";
        player.Connection.Drop();
        return (true, trip.Text);
    }

    /// <summary>Uplink am aktuellen Ort: sicher an einem sicheren Ort oder in einem offenen Gebäude mit Uplink, sonst über den Zugangspunkt.</summary>
    private (bool Ok, string Message) Uplink(Player player)
    {
        var secure = State.World.SecureLocations.Contains(player.LocationId)
            || State.World.Buildings.Any(b => b.LocationId == player.LocationId && b.GrantsSecureUplink && b.FullyBreached);
        var access = State.World.Locations.GetValueOrDefault(player.LocationId)?.AccessModes.FirstOrDefault();
        if (!secure && access is null) return (false, "Hier gibt es keinen Zugangspunkt. Reise an einen anderen Ort.");
        player.HasUplink = true;
        player.UplinkAccess = secure ? "Secure" : access!;
        return (true, secure ? "Sicherer Uplink steht." : $"Uplink über {access} steht.");
    }

    /// <summary>Einbruch (Gebäude-App): eine Sicherheitsschicht fällt, wenn die passende Ausrüstung ihre Stufe erreicht.</summary>
    private (bool Ok, string Message) Breach(Player player, string[] tokens)
    {
        var building = State.World.Buildings.FirstOrDefault(b => b.Id.Equals(tokens.ElementAtOrDefault(1), StringComparison.OrdinalIgnoreCase));
        if (building is null || !Enum.TryParse<SecurityClass>(tokens.ElementAtOrDefault(2), true, out var layerClass)) return (false, "breach [Gebäude] [Schicht]");
        if (building.LocationId != player.LocationId) return (false, $"{building.Name} steht nicht hier. Reise erst hin.");
        var layer = building.Layers.FirstOrDefault(l => l.Class == layerClass && !l.Defeated);
        if (layer is null) return (false, $"{building.Name} hat keine offene {layerClass}-Schicht.");
        // Schicht und Werkzeug stehen paarweise in derselben Reihenfolge: Lock→Lockpick … Biometric→BioSpoof (BuildingApp.ClassGear).
        var gear = (GearKind)(int)layerClass;
        if (player.GearLevel(gear) < layer.Level) return (false, $"Ausrüstung {gear} {player.GearLevel(gear)}/{layer.Level} — bei der Hehlerei (gear.onion) kaufen.");
        layer.Defeated = true;
        if (!building.FullyBreached) return (true, $"{layerClass} Stufe {layer.Level} überwunden.");
        return (true, $"{building.Name} ist offen." + (building.GrantsSecureUplink ? " Sicherer Uplink hier möglich." : ""));
    }
}
