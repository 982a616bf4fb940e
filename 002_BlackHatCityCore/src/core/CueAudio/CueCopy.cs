namespace BlackHatCity.Core;

/// <summary>Short prose for every semantic cue, the visible counterpart of the audio cue.</summary>
public static class CueCopy
{
    public static string Caption(CueKind kind) => kind switch
    {
        CueKind.Insight => "Neue Erkenntnis",
        CueKind.Access => "ZUGANG",
        CueKind.Suspicion => "VERDACHT",
        CueKind.Locating => "ORTUNG",
        CueKind.Help => "HILFERUF",
        CueKind.Transfer => "Transfer gesichert",
        CueKind.Failure => "FEHLSCHLAG",
        CueKind.Completion => "Abschluss",
        _ => "",
    };
}
