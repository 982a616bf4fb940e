/*
 * Builds one scrolling panel for a simulated risk-package desk and redraws it from game-state
 * snapshots. The constructor builds the labels, two button rows and three list boxes once. Each
 * button only passes a text command to the submit callback, so results arrive through a later
 * state. Refresh stores the first parcel, effect and update id for the id-based buttons, and
 * resets button states and status texts on every call. It rebuilds the three lists only when a
 * fingerprint of the desk changes.
 */
using System;
using System.Linq;
using BlackHatCity.Core;
using Godot;
namespace BlackHatCity.Client;
public partial class RisikoApp : Control
{
    private readonly Label _title, _hint, _report, _access, _banner, _clean; private readonly VBoxContainer _parcels, _effects, _updates; private readonly RiskStageBoard _stages;
    private readonly Button _start, _backup, _inspect, _quarantine, _restore, _install, _publish, _apply, _remove, _help, _accept;
    private readonly ConflictHeader _header; private readonly Action<string> _submit;
    /// <summary>
    /// The three ids hold the first entry of each list as of the last Refresh, and empty means
    /// none; the handlers check Length &gt; 0 so their buttons send nothing until a non-empty list
    /// has been seen.
    /// </summary>
    private string _key = "", _parcelId = "", _effectId = "", _updateId = ""; 
    public RisikoApp(Action<string> submit)
    {
        _submit = submit;
        var scroll=new ScrollContainer{HorizontalScrollMode=ScrollContainer.ScrollMode.Disabled}; scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); AddChild(scroll); var column=new VBoxContainer{SizeFlagsHorizontal=SizeFlags.ExpandFill}; column.AddThemeConstantOverride("separation",12); scroll.AddChild(column);
        _header=new ConflictHeader(); column.AddChild(_header); column.AddChild(OperationsApp.Text("MERIDIAN / RISIKOPAKETE", "eac782",12,true)); column.AddChild(OperationsApp.Text("Nur Simulation. Kein ausführbarer Inhalt.", "edf4f6",26,true)); column.AddChild(OperationsApp.Text("NPC-Auftrag: sichern, prüfen, sperren. PvP nur über einen erarbeiteten Update-Zugang. Shops bleiben sauber.", "d8b277",13,true)); _banner=OperationsApp.Text("ÖFFENTLICH / SICHER", "a3e9c4",16,true); column.AddChild(_banner); _stages=new RiskStageBoard(); column.AddChild(_stages);
        _clean=OperationsApp.Text("UNGEPRÜFT · KEINE GARANTIERTE SAUBERKEIT", "e4455f",13,true); column.AddChild(_clean);
        _title=OperationsApp.Text("KEIN AUFTRAG","62d9df",16,true);column.AddChild(_title);_hint=OperationsApp.Text("","a4b6c7",13,true);column.AddChild(_hint);_access=OperationsApp.Text("","8197a9",12,true);column.AddChild(_access);
        // Quarantine targets the effect when one exists and falls back to the parcel, so with
        // effect "e1" and parcel "p1" it sends "risiko quarantine e1".
        var row=new HFlowContainer(); _start=OperationsApp.Button("Auftrag starten",()=>submit("risiko start")); row.AddChild(_start); _backup=OperationsApp.Button("Sichern",()=>submit("risiko backup")); row.AddChild(_backup); _inspect=OperationsApp.Button("Paket prüfen",()=>{if(_parcelId.Length>0)_submit("risiko inspect "+_parcelId);}); row.AddChild(_inspect); _quarantine=OperationsApp.Button("Quarantäne",()=>{if(_effectId.Length>0)_submit("risiko quarantine "+_effectId);else if(_parcelId.Length>0)_submit("risiko quarantine "+_parcelId);}); row.AddChild(_quarantine); _restore=OperationsApp.Button("Sicherung holen",()=>submit("risiko restore")); row.AddChild(_restore); column.AddChild(row);
        var row2=new HFlowContainer(); _install=OperationsApp.Button("Einsetzen (NPC)",()=>{if(_parcelId.Length>0)_submit("risiko einsetzen "+_parcelId);}); row2.AddChild(_install); _publish=OperationsApp.Button("Update legen",()=>submit("risiko publish last")); row2.AddChild(_publish); _apply=OperationsApp.Button("Update einspielen",()=>{if(_updateId.Length>0)_submit("risiko apply "+_updateId);}); row2.AddChild(_apply); _remove=OperationsApp.Button("Effekt entfernen",()=>{if(_effectId.Length>0)_submit("risiko remove "+_effectId);}); row2.AddChild(_remove); _help=OperationsApp.Button("Hilferuf",()=>submit("risiko help")); row2.AddChild(_help); _accept=OperationsApp.Button("Hilfe annehmen",()=>submit("risiko accept")); row2.AddChild(_accept); column.AddChild(row2);
        // Box hands back its inner container through the out parameter, and Refresh fills and
        // clears those containers later.
        column.AddChild(OperationsApp.Box("PAKETE",out _parcels));column.AddChild(OperationsApp.Box("EFFEKTE · SCHADEN / DAUER / SCOPE",out _effects));column.AddChild(OperationsApp.Box("OFFENE UPDATES",out _updates));_report=OperationsApp.Text("","eac782",16,true);column.AddChild(_report);column.AddChild(OperationsApp.Text("Schaden, Dauer, Entfernen, Hilferuf und Scope prüft der Server. Ein Seitenbesuch setzt nichts ein. Sichere Lizenzen und Depots bleiben sauber.","b2c8d5",13,true));
    }
    public void Refresh(GameStateDto state)
    {
        // Each id falls back to "" when the desk or its list is empty, which keeps later Length
        // checks free of null.
        var desk=state.Risiko;_header.Show(state);_parcelId=desk?.Parcels.FirstOrDefault()?.Id??"";_effectId=desk?.Effects.FirstOrDefault()?.Id??"";_updateId=desk?.Updates.FirstOrDefault()?.Id??"";
        // With a null desk both null comparisons give false, so running and hasEffect are false
        // and no exception is raised.
        bool running=desk?.Phase is "active" or "help"; bool hasEffect=desk?.Effects.Count>0; bool hasParcel=_parcelId.Length>0;
        _start.Disabled=running;
        // Backup stays enabled in every phase.
        _backup.Disabled=false;
        _inspect.Disabled=!hasParcel;
        _quarantine.Disabled=!hasEffect&&!hasParcel;
        _restore.Disabled=!(desk?.BackupReady==true);
        // Installing is blocked if any parcel is quarantined, not only the first one whose id
        // would be sent.
        _install.Disabled=!hasParcel||(desk?.Parcels.Any(p=>p.Quarantined)==true);
        _publish.Disabled=!(desk?.UpdateAccess==true);
        _apply.Disabled=_updateId.Length==0;
        _remove.Disabled=!hasEffect;
        // Help is enabled while a mission runs or while any effect remains, even after the mission
        // ends.
        _help.Disabled=(!running&&(desk?.Effects.Count??0)==0);
        // Accept is disabled only when there are no help slots and the phase is not "help". For
        // example, 0 slots in phase "active" disables it, but 0 slots in phase "help" enables it.
        _accept.Disabled=(desk?.HelpSlots??0)<=0&&desk?.Phase!="help";
        var banner=ConflictFx.Arena(state);
        var risk=ConflictFx.Risk(desk);
        // The cleanliness line turns green when risk.LooksClean is true and red otherwise.
        _banner.Text=banner.Label+"  ·  "+banner.Detail;_banner.AddThemeColorOverride("font_color",new Color(banner.Color)); _stages.Show(risk); _clean.Text=risk.Cleanliness+"  ·  "+risk.Origin; _clean.AddThemeColorOverride("font_color",new Color(risk.LooksClean?"a3e9c4":"e4455f"));
        // Phase "active", mission "M" and 30 seconds left give "ACTIVE / M · 30s".
        _title.Text=desk?.Mission==null?"KEIN AUFTRAG":$"{desk.Phase?.ToUpperInvariant()} / {desk.Mission} · {desk.SecondsLeft}s";
        _hint.Text=(desk?.BackupReady==true)?"Sicherung bereit. Prüfung und Quarantäne schließen den Auftrag.":"Zuerst sichern, dann prüfen, dann sperren.";
        _access.Text=(desk?.UpdateAccess==true)?"Update-Zugang gültig. publish last|koder|bake — nur Simulation.":"Kein Update-Zugang. Logistik-Host im Vorfall öffnen. Shop und Besuch bleiben unberührt.";
        _report.Text=desk?.Report??"";
        // The fingerprint covers mission, phase, timer, flags, each parcel's inspection and
        // quarantine state, each effect's timer and damage, and each update's id and kind. A
        // ticking timer changes it every second, while a change only to names, audits or notes
        // does not.
        var key=string.Concat(desk?.Mission,desk?.Phase,desk?.SecondsLeft.ToString(),desk?.BackupReady.ToString(),desk?.UpdateAccess.ToString(),string.Join("|",desk?.Parcels.Select(p=>p.Id+p.Inspected.ToString()+p.Quarantined.ToString())??Array.Empty<string>()),string.Join("|",desk?.Effects.Select(e=>e.Id+e.SecondsLeft.ToString()+e.Damage.ToString())??Array.Empty<string>()),string.Join("|",desk?.Updates.Select(u=>u.Id+u.Kind)??Array.Empty<string>()));
        // An unchanged fingerprint ends the call here, after buttons and status texts are already
        // updated, so only the list rebuild is skipped.
        if(_key==key)return;_key=key;OperationsApp.Clear(_parcels);OperationsApp.Clear(_effects);OperationsApp.Clear(_updates);
        if(desk==null||desk.Parcels.Count==0)_parcels.AddChild(OperationsApp.Text("Kein ungeprüftes Paket. Auftrag starten legt ein NPC-Update auf den Schreibtisch.", "8197a9",12,true));
        foreach(var p in desk?.Parcels??Array.Empty<RisikoParcelDto>())
        {
            _parcels.AddChild(OperationsApp.Text($"{p.Name}   {p.Kind}   {(p.Inspected?p.Audit:"UNGEPRÜFT · KEINE GARANTIERTE SAUBERKEIT")}   Scope {p.Scope}","edf4f6",14,true));
            _parcels.AddChild(OperationsApp.Text($"Prüfung {(p.Inspected?"erledigt":"offen")}   ·   Quarantäne {(p.Quarantined?"ja":"nein")}   ·   {p.Damage}   ·   {p.Removal}","a4b6c7",12,true));
            // The red warning stays until the parcel is inspected and its audit reads "sauber",
            // ignoring case, so "Sauber" also counts.
            if(!p.Inspected || !string.Equals(p.Audit,"sauber",StringComparison.OrdinalIgnoreCase)) _parcels.AddChild(OperationsApp.Text("UNGEPRÜFT · KEINE GARANTIERTE SAUBERKEIT  ·  "+risk.Delivery,"e4455f",12,true));
        }
        if(desk==null||desk.Effects.Count==0)_effects.AddChild(OperationsApp.Text("Kein aktiver Effekt. Schaden, Dauer und Hilferuf erscheinen hier.", "8197a9",12,true));
        foreach(var e in desk?.Effects??Array.Empty<RisikoEffectDto>())
        { _effects.AddChild(OperationsApp.Text($"{e.Kind}   Ziel {e.Target}   {e.SecondsLeft}s   Schaden {e.Damage}   Scope {e.Scope}","edf4f6",14,true)); _effects.AddChild(OperationsApp.Text($"Entfernen {e.Removal}   ·   Hilferuf {(e.HelpOpen?"offen":"zu")}"+(string.IsNullOrEmpty(e.Revealed)?"":"   · sichtbar "+e.Revealed),"a4b6c7",12,true)); }
        if(desk==null||desk.Updates.Count==0)_updates.AddChild(OperationsApp.Text("Kein offenes Update. Ein Seitenbesuch spielt nichts ein.", "8197a9",12,true));
        // Each open update gets one line with its kind, publisher, scope and risk note.
        foreach(var u in desk?.Updates??Array.Empty<RisikoUpdateDto>())
            _updates.AddChild(OperationsApp.Text($"{u.Kind}   von {u.Publisher}   {u.Scope}   ·   {u.RiskNote}","edf4f6",13,true));
    }
}
