/*
 * Runs a co-op session on top of one shared GameEngine and GameState, keeping a presence record
 * for each player beside the state's own player objects. Players join only with the session's
 * exact mod set. Their commands are then checked for membership and rising sequence numbers. Notes
 * and pings are handled here and everything else goes to the engine. Each change raises
 * State.Revision and returns a StateDelta built by StateReplication, which carries the full state,
 * the players and the board. Leave keeps a disconnected presence so the player can rejoin, and
 * Prune removes a player completely.
 */
namespace BlackHatCity.Core;

public sealed class AuthoritativeCoopSession
{
    readonly GameEngine _engine;
    readonly GameState _state;
    /// <summary>
    /// Presence per player id, kept after Leave with Connected set to false, so Apply and
    /// EnsureConnected can tell a departed player from an unknown one.
    /// </summary>
    readonly Dictionary<string,PlayerPresence> _players=new(StringComparer.Ordinal);
    readonly HashSet<string> _activeMods=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Highest accepted command sequence per player; a player's first request is accepted with any
    /// sequence.
    /// </summary>
    readonly Dictionary<string,long> _lastSequence=new(StringComparer.Ordinal);
    public AuthoritativeCoopSession(GameEngine engine,string hostPlayerId,string hostAlias)
    {
        _engine=engine;_state=engine.State;HostPlayerId=hostPlayerId;
        // If the host id is not yet a state player, the current primary player is removed and
        // recreated under the host id with its stats copied, so the state keeps a single primary
        // stored under the host id.
        if(!_state.Players.ContainsKey(hostPlayerId))
        {
            Player existing=_state.Primary;
            _state.Players.Remove(existing.Id);
            Player host=_state.AddPlayer(hostPlayerId,hostAlias);
            CopyPlayer(existing,host);
            _state.PrimaryPlayerId=hostPlayerId;
        }
        _players[hostPlayerId]=new PlayerPresence(hostPlayerId,hostAlias,1,true,_state.Players[hostPlayerId].Trace);
    }
    public string HostPlayerId{get;private set;}
    public IReadOnlyCollection<string> ActiveMods=>_activeMods;
    public CollaborationBoard Board=>_state.Board;
    public GameState State=>_state;
    public bool TryJoin(PlayerPresence presence,IEnumerable<string> requestedMods,out SessionSnapshot? snapshot,out string? error)
    {
        // Both sets are sorted case-insensitively before comparing, so {"A","b"} matches
        // {"B","a"}, but a request that repeats an id never matches because the active set holds
        // no duplicates.
        string[] requested=requestedMods.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        string[] active=_activeMods.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if(!requested.SequenceEqual(active,StringComparer.OrdinalIgnoreCase)){snapshot=null;error="Mod-Satz ist nicht kompatibel.";return false;}
        // Only a first-time player is created, placed at the first content location and counted
        // into the mission scaling. A rejoining player keeps their location and does not trigger a
        // rescale.
        if(!_state.Players.TryGetValue(presence.PlayerId,out Player? player))
        {
            player=_state.AddPlayer(presence.PlayerId,presence.Alias);
            player.LocationId=_state.Content.Locations[0].Id;
            RescaleMission();
        }
        _players[presence.PlayerId]=presence with{Connected=true,Trace=player.Trace};
        _engine.Attach(player);
        _state.Board.UpdatePosition(player.Id,player.LocationId,1,_state.World.Tick);
        _state.Revision++;snapshot=CreateSnapshot();error=null;return true;
    }
    public CommandResponse Apply(CommandRequest request)
    {
        if(!_players.TryGetValue(request.PlayerId,out PlayerPresence presence)||!presence.Connected)return new CommandResponse(false,"Spieler ist nicht Teil der Session.");
        // A sequence equal to or below the last accepted one is rejected. The new number is stored
        // before the command runs, so a command that later fails still uses up its sequence.
        if(_lastSequence.TryGetValue(request.PlayerId,out long previous)&&request.Sequence<=previous)return new CommandResponse(false,"Command-Reihenfolge ungültig.");
        _lastSequence[request.PlayerId]=request.Sequence;
        int from=_state.Revision;
        // The note text is everything after the five-character prefix. Revision is raised here
        // because the engine is not involved.
        if(request.Text.StartsWith("note ",StringComparison.OrdinalIgnoreCase)){
            try{AddNote(request.PlayerId,request.Text[5..]);}catch(ArgumentException error){return new CommandResponse(false,error.Message);}
            _state.Revision++;return new CommandResponse(true,null,CreateDelta(from,_state.Revision,"note"));
        }
        if(request.Text.StartsWith("ping ",StringComparison.OrdinalIgnoreCase)){
            // The split into at most three parts keeps spaces inside the target. "ping danger hq
            // 2" gives kind Danger, because the parse ignores case, and target "hq 2".
            string[] bits=request.Text.Split(' ',3,StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
            if(bits.Length!=3||!Enum.TryParse<PingKind>(bits[1],true,out PingKind kind))return new CommandResponse(false,"Nutzung: ping [Location|Node|Objective|Danger|Help] [Ziel].");
            try{AddPing(request.PlayerId,kind,bits[2]);}catch(ArgumentException error){return new CommandResponse(false,error.Message);}
            _state.Revision++;return new CommandResponse(true,null,CreateDelta(from,_state.Revision,"ping"));
        }
        // The delta's upper revision comes from the engine result. The presence trace is refreshed
        // after every engine command, whether it succeeded or not.
        CommandResult result=_engine.Execute(request.PlayerId,request.Text);
        _players[request.PlayerId]=presence with{Trace=_state.Players[request.PlayerId].Trace};
        return result.Success?new CommandResponse(true,null,CreateDelta(from,result.Revision,request.Text),result.Lines):new CommandResponse(false,string.Join(" ",result.Lines));
    }
    public void Leave(string playerId)
    {
        if(!_players.TryGetValue(playerId,out PlayerPresence presence))return;
        _players[playerId]=presence with{Connected=false};
        _engine.Drop(playerId);
        if(_state.Players.TryGetValue(playerId,out Player? player)){player.Connection.Drop();player.TraceFrozen=true;}
        // The leaving host is already marked disconnected, so the connected presence with the
        // lowest PeerId becomes host and primary. If nobody else is connected, the host id stays
        // unchanged.
        if(playerId==HostPlayerId){PlayerPresence? replacement=_players.Values.Where(entry=>entry.Connected).OrderBy(entry=>entry.PeerId).FirstOrDefault();if(replacement!=null){HostPlayerId=replacement.PlayerId;_state.PrimaryPlayerId=replacement.PlayerId;}}
    }
    public void Prune(string playerId)
    {
        if(playerId==HostPlayerId)return;
        // The host is never pruned; removing the sequence entry lets a later player with the same
        // id start at any sequence.
        _players.Remove(playerId);_lastSequence.Remove(playerId);_state.Players.Remove(playerId);_state.Board.RemovePosition(playerId);
    }
    public SharedNote AddNote(string playerId,string text){EnsureConnected(playerId);return _state.Board.AddNote(playerId,text,_state.World.Tick);}
    public MapPing AddPing(string playerId,PingKind kind,string targetId){EnsureConnected(playerId);return _state.Board.AddPing(playerId,kind,targetId,_state.World.Tick,24);}
    /// <summary>
    /// Replaces the whole set, and ids that differ only by case collapse into one.
    /// </summary>
    public void SetActiveMods(IEnumerable<string> modIds){_activeMods.Clear();foreach(string id in modIds)_activeMods.Add(id);}
    public StateDelta AdvanceTime(int ticks=1)
    {int from=_state.Revision;_engine.Tick(ticks);_state.Revision++;return CreateDelta(from,_state.Revision,"tick");}
    public SessionSnapshot CreateSnapshot()=>new(_state.Revision,StateReplication.ToDto(_state),Players(),_activeMods.Order(StringComparer.OrdinalIgnoreCase).ToArray(),StateReplication.ToDto(_state.Board));
    public StateDelta CreateDelta(int fromRevision,int toRevision,string reason)=>new(fromRevision,toRevision,reason,StateReplication.ToDto(_state),Players(),StateReplication.ToDto(_state.Board));
    /// <summary>
    /// Ordering by PeerId gives snapshots and deltas a stable player order.
    /// </summary>
    IReadOnlyList<PlayerPresence> Players()=>_players.Values.OrderBy(player=>player.PeerId).ToArray();
    /// <summary>
    /// Skipped when there is no mission, the mission is over, or its definition is not found; the
    /// player count passed to Scale is at least 1.
    /// </summary>
    void RescaleMission()
    {Mission? mission=_state.Mission;if(mission==null||mission.IsOver)return;MissionDefinition? definition=_state.Content.Find(mission.Id);if(definition!=null)MissionLoader.Scale(_state,mission,definition,Math.Max(1,_state.Players.Count));}
    static void CopyPlayer(Player from,Player to)
    {
        to.Alias=from.Alias;to.Money=from.Money;to.TraceValue=from.TraceValue;to.LocationId=from.LocationId;to.HasUplink=from.HasUplink;to.UplinkAccess=from.UplinkAccess;
        to.Laptop.Cpu=from.Laptop.Cpu;to.Laptop.Ram=from.Laptop.Ram;to.Laptop.StorageMb=from.Laptop.StorageMb;to.Laptop.Battery=from.Laptop.Battery;to.Laptop.Damage=from.Laptop.Damage;to.Laptop.UsedStorageMb=from.Laptop.UsedStorageMb;
        // Inventory and blueprint entries are written by name into the target's dictionaries,
        // overwriting same-named entries and leaving the others in place.
        foreach((string name,SimFile file)in from.Inventory)to.Inventory[name]=file;foreach((string name,Blueprint blueprint)in from.Blueprints)to.Blueprints[name]=blueprint;
    }
    /// <summary>
    /// Throws InvalidOperationException for unknown or disconnected players, which guards the
    /// public AddNote and AddPing.
    /// </summary>
    void EnsureConnected(string playerId){if(!_players.TryGetValue(playerId,out PlayerPresence? presence)||!presence.Connected)throw new InvalidOperationException("Spieler ist nicht verbunden.");}
}
