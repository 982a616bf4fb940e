/*
 * Turns a GameState into the DTOs that clients receive, always seen from the player in
 * PrimaryPlayerId. ToDto builds the base snapshot of world, mission, PvP, players, market,
 * buildings, jobs and feed. It takes its nodes from WorldNodes, which filters the shared network
 * for the viewer. WithPanels then adds projected nodes, edges and desk panels from the Alpha
 * systems, and enriches only the viewer's own player view. The collaboration board is converted by
 * its own overload.
 */
namespace BlackHatCity.Core;

public static class StateReplication
{
/// <summary>
/// Mission time left is clamped at zero, so a deadline of 100 at tick 130 gives 0. Names, IPs,
/// bookmarks and software are sorted so their order is stable, and only the last 40 feed entries
/// are sent. The sixth-from-last-but-many player value is 2, plus 1 each for unlocked relay and
/// tunnel, plus CPU above 2: CPU 4 with relay unlocked gives 2+1+0+2=5. Process progress becomes a
/// rounded percent, so 0.456 gives 46. Bounties show only when co-op is on, and market prices and
/// availability follow the world day.
/// </summary>
public static GameStateDto ToDto(GameState state) => WithPanels(state,
 new(state.World.Tick,state.World.Day,state.World.Hour,state.World.Weather.ToString(),state.World.PoliceLevel,state.Campaign.IsComplete,state.Campaign.Index,state.Content.MainLine.Count,state.Campaign.Ending.ToString(),state.Mission==null?null:new MissionDto(state.Mission.Id,state.Mission.Title,state.Mission.Act.ToString(),state.Mission.Source,state.Mission.Phase.ToString(),state.Mission.Reward,Math.Max(0,state.Mission.DeadlineTick-state.World.Tick),state.Mission.Briefing,state.Mission.ActiveObjectives.Select(objective=>new ObjectiveDto(objective.Id,objective.Kind.ToString(),objective.Description,objective.IsCompleted,objective.IsScaled)).ToArray()),
 state.PvP==null?null:new PvpDto(state.PvP.Id,state.PvP.Status.ToString(),state.PvP.TargetId,state.PvP.Winner,state.PvP.Crews.Values.Select(crew=>new CrewDto(crew.Id,crew.Name,crew.Score,crew.Trace,crew.Compromised,crew.Members.Count)).ToArray()),
 WorldNodes(state).ToArray(),
 state.World.Districts.Values.Select(district=>new DistrictDto(district.Id,district.Name,district.Security,district.Mood)).ToArray(),
 state.World.Locations.Values.Select(location=>new LocationDto(location.Id,location.Name,location.DistrictId,location.AccessModes.Order().ToArray(),location.ReachableIps.Order().ToArray())).ToArray(),
 state.World.Routes.Select(route=>new RouteDto(route.From,route.To,route.TravelTicks,route.Risk.ToString())).ToArray(),
 state.Players.Values.Select(player=>new PlayerViewDto(player.Id,player.Alias,player.Trace,player.Money,player.Laptop.Battery,player.Laptop.Cpu,player.Laptop.Ram,player.Laptop.UsedStorageMb,player.Laptop.StorageMb,player.LocationId,player.Connection.TargetIp,player.Connection.Obfuscation,player.Laptop.Damage,player.HasUplink,player.UplinkAccess,player.AccountNumber,ToBankDto(player),player.Inventory.Keys.Order().ToArray(),player.Connection.Route.ToArray(),2+(state.Campaign.UnlockedCommands.Contains("relay")?1:0)+(state.Campaign.UnlockedCommands.Contains("tunnel")?1:0)+Math.Max(0,player.Laptop.Cpu-2),player.Bookmarks.Order().ToArray(),player.Equipment.OrderBy(pair=>pair.Key.ToString()).Select(pair=>$"{pair.Key}:{pair.Value}").ToArray(),CommandCatalog.UnlockedTools(player.Stats),player.TraceDetectorLevel,player.Reputation,player.Jobs.Done,player.CrewId,player.Jobs.BountiesUnlocked&&state.CoopEnabled,player.HasActiveRedOp,player.Jobs.Offered.Select(job=>ToJobDto(job,"offered",state.World.Tick)).ToArray(),player.Jobs.Active.Select(job=>ToJobDto(job,"active",state.World.Tick)).ToArray(),ToHuntDto(player),player.Laptop.BatteryCapacity,player.LocationId==state.Content.Locations[0].Id,player.Software.Order().ToArray(),player.JailUntilTick>state.World.Tick,player.Processes.Select(p=>new ProcessDto(p.Id,p.Kind.ToString(),p.Label,(int)Math.Round(p.Progress*100),(int)p.DoneMb,(int)p.TotalMb,p.EtaTicks,p.CpuLoad,p.RamLoad,p.RateMb,p.HostedOn,p.NodeIp,p.FileName)).ToArray(),player.DiskUsedMb,player.Laptop.DownloadSpeed,player.Laptop.UploadSpeed,player.QuickConnect,player.LogDeleterLevel,state.World.Nodes.Values.Where(n=>n.FudProxyOwners.Contains(player.Id)).Select(n=>n.Ip).Order().ToArray())).ToArray(),
 state.Reputation.Select(pair=>new FactionDto(pair.Key.ToString(),pair.Value)).ToArray(),
 MarketCatalog.Vendors.Select(vendor=>new MarketVendorDto(vendor.Id,vendor.Name,vendor.Category,vendor.Site,vendor.Flavor,vendor.ItemIds.Select(itemId=>MarketCatalog.Items[itemId]).Select(item=>new MarketListingDto(item.Id,item.Name,item.Kind.ToString(),item.Description,MarketCatalog.CurrentPrice(vendor,item,state.World.Day),MarketCatalog.IsAvailable(vendor,item.Id,state.World.Day))).ToArray())).ToArray(),
 state.World.Buildings.Select(building=>new BuildingDto(building.Id,building.Name,building.LocationId,building.Description,building.GrantsSecureUplink,building.FullyBreached,building.Layers.Select(layer=>new LayerDto(layer.Class.ToString(),layer.Level,layer.Defeated)).ToArray())).ToArray(),
 CityMap.Venues.Select(venue=>new VenueDto(venue.LocationId,venue.Kind.ToString(),venue.Name,venue.Detail)).ToArray(),
 state.World.SecureLocations.ToArray(),
 state.Jobs.BountiesOpen.Select(job=>ToJobDto(job,"bounty",state.World.Tick)).ToArray(),
 state.Feed.TakeLast(40).ToArray(),state.CoopEnabled));

/// <summary>
/// When ExpiryTick is set, remaining time is expiry minus tick clamped at zero (expiry 50 at tick
/// 60 gives 0). Otherwise offered jobs report their full DeadlineTicks and any other status reports
/// 0.
/// </summary>
static JobDto ToJobDto(Job job,string status,long tick)=>new(job.Id,job.Track.ToString(),status,job.Title,job.Brief,job.TargetIp,job.TargetName,job.Reward,job.Difficulty,job.Sender,job.Scope.ToString(),job.Category.ToString(),job.ExpiryTick>0?(int)Math.Max(0,job.ExpiryTick-tick):status=="offered"?job.DeadlineTicks:0);

static TraceHuntDto? ToHuntDto(Player player)
{
    ActiveTrace? hunt=player.Hunt;
    // No hunt view is produced without an ongoing hunt or with detector level 0 or below.
    if(hunt==null||hunt.Busted||hunt.Cold)return null;
    int level=player.TraceDetectorLevel;
    if(level<=0)return null;
    // Levels 1 and 2 reveal only the hop total and the cleared count. Level 3 adds the current
    // node, progress and chain, and level 5 adds both ETAs, so level 4 shows the current node with
    // ETAs of 0.
    bool showCurrent=level>=3;
    bool showEta=level>=5;
    return new TraceHuntDto(level,hunt.HopsTotal,hunt.Cleared,showCurrent?hunt.CurrentNode:null,showCurrent?hunt.Progress:0,showCurrent,showEta,showEta?hunt.EtaNodeTicks:0,showEta?hunt.EtaTotalTicks:0,showCurrent?hunt.Chain.ToArray():System.Array.Empty<string>());
}

static BankDto ToBankDto(Player player)
{
    // Balance is cash minus loan, so money 500 with a 200 loan gives 300. Transactions are listed
    // newest first.
    int balance=player.Money-player.Bank.LoanAmount;
    return new BankDto(player.Money,player.Money,player.Bank.LoanAmount,balance,player.AccountNumber.ToString(),player.Bank.Transactions.OrderByDescending(transaction=>transaction.Tick).Select(transaction=>new BankTransactionDto(transaction.Direction,transaction.Contact,transaction.AccountNo,transaction.Amount,transaction.Tick)).ToArray());
}

/// <summary>
/// Only open ports are included, and Id is set through the record initializer after construction.
/// </summary>
public static NodeDto ToNodeDto(NetworkNode node)=>new(node.Ip,node.Name,node.Kind.ToString(),node.Security,node.IsCompromised,node.IsDiscovered,node.IsHoneypot,node.HasIds,node.InDirectory,node.IsOpenRelay,node.Description,node.Ports.Where(port=>port.IsOpen).Select(port=>new PortDto(port.Number,port.Service,port.IsVulnerable)).ToArray(),node.Files.Select(ToFileDto).ToArray(),node.Links.ToArray(),node.Company,node.Role,node.IsPublic,node.LoginProtected,node.Admins.Select(admin=>new AdminContactDto(admin.Name,admin.Email,admin.Role)).ToArray(),node.HasLogging){Id=node.Id};

static FileDto ToFileDto(SimFile file)=>new(file.Name,file.SizeMb,file.IsEncrypted,file.Value,file.Kind.ToString(),file.Origin);

/// <summary>Das gemeinsame Netz aus Sicht des lokalen Spielers: ohne die Knoten, die Reviere und Rival-Matches
/// je Teilnehmer projizieren, und ohne fremde Spieler-PCs.</summary>
static IEnumerable<NodeDto> WorldNodes(GameState state)
{
    string viewer=state.PrimaryPlayerId;
    var instanced=state.Alpha?.Instanced;
    // Nodes that Alpha instances per participant are dropped unless public, and so are other
    // players' own PCs. Access is judged for the viewer, and the layer is own PC, public or
    // "World", checked in that order. Without Alpha the instanced map is null and no node is
    // dropped on that ground.
    return state.World.Nodes.Values
        .Where(node=>!(instanced?.ContainsKey(node.Id)==true&&!node.IsPublic)&&!(PublicDirectory.IsOwnPcId(node.Id)&&node.Id!=PublicDirectory.OwnPcId(viewer)))
        .Select(node=>ToNodeDto(node) with{Access=node.HasAccess(viewer),Layer=PublicDirectory.IsOwnPcId(node.Id)?PublicDirectory.LayerOwn:node.IsPublic?PublicDirectory.LayerPublic:"World"});
}

/// <summary>Die Panels der Desks und die eigene Spielersicht für den lokalen Spieler (<see cref="GameState.PrimaryPlayerId"/>).</summary>
static GameStateDto WithPanels(GameState state,GameStateDto dto)
{
    string viewer=state.PrimaryPlayerId;
    var alpha=state.Alpha;
    // Without Alpha, or when the primary id has no player, the base DTO is returned unchanged.
    if(alpha==null||!state.Players.TryGetValue(viewer,out var me))return dto;
    // The edge list starts empty, so the result's edges are only those the projectors add.
    var nodes=dto.Nodes.ToList();var edges=new List<EdgeDto>();
    // Reviere and Rival add nodes and edges to these working copies, and Operations adds nodes
    // only.
    alpha.Reviere.ProjectNodes(viewer,nodes,edges);
    alpha.Rival.ProjectNodes(viewer,nodes,edges);
    alpha.Operations.ProjectNodes(viewer,nodes);
    // Only the viewer's entry is enriched with inventory files, rig, loadout, unlocks, rack and
    // pickup; the other player views pass through as built.
    var players=dto.Players.Select(view=>view.Id!=viewer?view:view with{
        Files=me.Inventory.Values.Select(ToFileDto).ToArray(),
        Rig=RigWorkshop.ToDto(me),
        Loadout=ModuleWorkbench.ToDto(me,state),
        Unlocks=Unlocks.ToDto(me,state),
        Rack=alpha.Yard.ToDto(me),
        Pickup=me.Pickup.Select(item=>new RigPartDto(item.Id,item.Slot.ToString(),item.Model,item.Name,item.Value,RigCatalog.Unit(item.Slot),false)).ToArray()}).ToArray();
    return dto with{
        Nodes=nodes.ToArray(),Players=players,Edges=edges,
        Alpha=alpha.Operations.View(me),
        Sammlung=alpha.Sammlung.View(viewer),
        Licenses=LicenseDesk.Project(state,viewer),
        UsedMarket=UsedExchange.Project(state,viewer),
        Rival=alpha.Rival.View(viewer),
        Revier=alpha.Reviere.View(viewer),
        Risiko=alpha.Risiko.View(viewer),
        Crew=CrewPersistence.Project(state,viewer)};
}

/// <summary>
/// Copies notes, pings and positions into arrays for the DTO.
/// </summary>
public static CollaborationDto ToDto(CollaborationBoard board)=>new(board.Notes.ToArray(),board.Pings.ToArray(),board.Positions.ToArray());
}
