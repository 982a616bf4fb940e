/*
 * Exercises the city commands through the co-op session: bank loans and transfers between two
 * players, buying gear at the day's price, accepting, abandoning and expiring jobs, and travel,
 * uplink and building breaches. NewGame hands out one send lambda whose sequence counter is shared
 * by every sender, so requests from different players still get rising numbers. Results are read
 * both from the command responses and directly from the shared state.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class CityTests
{
    static (GameState State, Player Me, AuthoritativeCoopSession Session, Func<string, string, CommandResponse> Send) NewGame()
    {
        var state = GameFactory.CreateNewGame("Neo");
        var session = new AuthoritativeCoopSession(new GameEngine(state), state.PrimaryPlayerId, "Neo");
        long seq = 0;
        // The lambda captures seq and raises it before each request, whichever player id is
        // passed.
        return (state, state.Primary, session, (who, text) => session.Apply(new CommandRequest(who, ++seq, text)));
    }

    [Fact]
    public void TheBankLendsAndTransfersWithALineOnBothAccounts()
    {
        var (state, neo, session, send) = NewGame();
        // Trinity joins as a second player; she is read later through state.Players.
        Assert.True(session.TryJoin(new PlayerPresence("trinity", "Trinity", 2, true, 0), [], out _, out _));
        var trinity = state.Players["trinity"];

        // A non-numeric amount gets the usage text.
        Assert.Equal("loan [Betrag]", send(neo.Id, "loan viel").Error);
        Assert.True(send(neo.Id, "loan 200").Accepted);
        // The loan adds 200 to money and records the same 200 as LoanAmount.
        Assert.Equal((GameFactory.StartMoney + 200, 200), (neo.Money, neo.Bank.LoanAmount));

        // Account number 1 is refused as having no recipient.
        Assert.Equal("Kein Empfängerkonto 1.", send(neo.Id, "transfer 1 50").Error);
        // After the loan the balance is 700, so 701 is refused and the message names the current
        // balance.
        Assert.Equal("Du hast nur 700 CR.", send(neo.Id, $"transfer {trinity.AccountNumber} 701").Error);
        // The words after the amount become the transfer memo.
        Assert.True(send(neo.Id, $"transfer {trinity.AccountNumber} 300 für die Miete").Accepted);
        // 700 minus 300 leaves 400. Trinity's 300 shows she held nothing before the transfer.
        Assert.Equal((400, 300), (neo.Money, trinity.Money));
        // Each side gets one line at tick 0. The sender's line reads An, with the recipient's
        // alias plus memo, her account number and a negative amount. The recipient's line mirrors
        // it with Von and a positive amount.
        Assert.Equal(new BankTransaction("An", "Trinity · für die Miete", trinity.AccountNumber.ToString(), -300, 0), neo.Bank.Transactions[^1]);
        Assert.Equal(new BankTransaction("Von", "Neo · für die Miete", neo.AccountNumber.ToString(), 300, 0), Assert.Single(trinity.Bank.Transactions));
    }

    [Fact]
    public void BuyingTakesTheDayPriceAndAppliesTheGoods()
    {
        var (state, neo, _, send) = NewGame();
        var fence = MarketCatalog.Vendors.Single(v => v.Id == "fence");
        // The price depends on vendor, item and the world's day, so the test computes it the same
        // way instead of fixing a number.
        var price = MarketCatalog.CurrentPrice(fence, MarketCatalog.Items["lockpick"], state.World.Day);

        Assert.True(send(neo.Id, "buy fence lockpick").Accepted);
        // Buying raises the lockpick level from 0 to 1 and charges the day price.
        Assert.Equal((1, GameFactory.StartMoney - price), (neo.GearLevel(GearKind.Lockpick), neo.Money));
        // The purchase is logged in the bank with the vendor's display name as counterpart.
        Assert.Equal(new BankTransaction("An", "Grigors Hehlerei", neo.AccountNumber.ToString(), -price, 0), neo.Bank.Transactions[^1]);
        // An item the vendor does not offer today is refused.
        Assert.Equal("Kein solches Angebot heute — komm wieder, wenn's verfügbar ist.", send(neo.Id, "buy fence cpu").Error);
        // Another vendor's item is refused with a requirement message; only its opening words are
        // checked.
        Assert.StartsWith("Du brauchst", send(neo.Id, "buy chipworks quickconnect").Error);
    }

    [Fact]
    public void JobsAreAcceptedAbandonedAndExpireWithTheirPenalty()
    {
        var (state, neo, session, send) = NewGame();
        // A new player starts with exactly one offered job.
        var intro = neo.Jobs.Offered.Single().Id;

        // An id that is not in the offered list is refused.
        Assert.Equal("Kein Angebot op-x im Postfach.", send(neo.Id, "accept op-x").Error);
        Assert.True(send(neo.Id, $"accept {intro}").Accepted);
        Assert.Equal(intro, neo.Jobs.Active.Single().Id);
        // Abandoning puts the job back into the offered list instead of dropping it.
        Assert.True(send(neo.Id, $"abandon {intro}").Accepted);
        Assert.Empty(neo.Jobs.Active);
        Assert.Equal(intro, neo.Jobs.Offered.Single().Id);

        // Cloned, so the player holds an own instance rather than the entry of the shared regular
        // list.
        var timed = state.Jobs.Regular.First(j => j.Scope == JobScope.Solo).Clone();
        neo.Jobs.Offered.Add(timed);
        Assert.True(send(neo.Id, $"accept {timed.Id}").Accepted);
        // One tick past the job's deadline expires it, and its penalty is taken from a reputation
        // that started at 0.
        session.AdvanceTime(timed.DeadlineTicks + 1);
        Assert.Empty(neo.Jobs.Active);
        Assert.Equal(-timed.RepPenalty, neo.Reputation);
    }

    [Fact]
    public void TravelUplinkAndBreachOpenTheSecureUplinkOfABuilding()
    {
        var (state, neo, _, send) = NewGame();
        // At the start location, uplink opens a Wifi connection.
        Assert.True(send(neo.Id, "uplink").Accepted);
        Assert.Equal((true, "Wifi"), (neo.HasUplink, neo.UplinkAccess));

        // Travel follows direct links only: underground-hub is next to residential-block,
        // finance-alley is not.
        Assert.Equal("Kein direkter Weg von residential-block nach finance-alley.", send(neo.Id, "travel finance-alley").Error);
        Assert.True(send(neo.Id, "travel underground-hub").Accepted);
        // Travelling counts one travel and drops the uplink.
        Assert.Equal(("underground-hub", 1, false), (neo.LocationId, neo.Stats.Travels, neo.HasUplink));

        // Gear levels are set directly. As the CameraLoop 1/2 message shows, the Camera breach
        // needs its gear at level 2.
        neo.Equipment[GearKind.Lockpick] = 2;
        neo.Equipment[GearKind.CameraLoop] = 1;
        Assert.Equal("Ausrüstung CameraLoop 1/2 — bei der Hehlerei (gear.onion) kaufen.", send(neo.Id, "breach old-exchange Camera").Error);
        neo.Equipment[GearKind.CameraLoop] = 2;
        // The Lock breach succeeds with lockpick 2. The building counts as fully breached only
        // after the Camera breach also succeeds.
        Assert.True(send(neo.Id, "breach old-exchange Lock").Accepted);
        Assert.Equal(["Alte Börse ist offen. Sicherer Uplink hier möglich."], send(neo.Id, "breach old-exchange Camera").Lines);
        Assert.True(state.World.Buildings.Single(b => b.Id == "old-exchange").FullyBreached);

        // Inside the breached building, uplink reports a secure connection and UplinkAccess
        // becomes Secure.
        Assert.Equal(["Sicherer Uplink steht."], send(neo.Id, "uplink").Lines);
        Assert.Equal("Secure", neo.UplinkAccess);
    }
}
