using System;
using System.Linq;

namespace BlackHatCity.Core;

/// <summary>Generated low-latency cue voice. Its contour follows the verb: discovery is a singular bright cue,
/// access brightens into a rising double, suspicion turns inward and darker, locating is urgent, helping is a
/// warning chord, transfer is a settling cue and failure is a low noisy cue. Reduced motion keeps each cue's pitch
/// but shortens it and drops chords and noise, apart from completion.</summary>
public static class CueTone
{
    public const int Rate = 22_050;

    /// <summary>Generation contour for one cue kind.</summary>
    public static CueSpec Of(CueKind kind, bool reduced) => kind switch
    {
        CueKind.Insight => reduced ? new CueSpec(880, 0.040f, false, false, 0) : new CueSpec(880, 0.070f, false, false, 0),
        CueKind.Access => reduced ? new CueSpec(660, 0.040f, false, false, 0) : new CueSpec(660, 0.090f, false, true, 990),
        CueKind.Suspicion => reduced ? new CueSpec(196, 0.045f, false, false, 0) : new CueSpec(196, 0.110f, false, false, 0),
        CueKind.Locating => reduced ? new CueSpec(440, 0.040f, false, false, 0) : new CueSpec(440, 0.080f, false, false, 0),
        CueKind.Help => reduced ? new CueSpec(520, 0.040f, false, false, 0) : new CueSpec(520, 0.100f, false, true, 780),
        CueKind.Transfer => reduced ? new CueSpec(640, 0.045f, false, false, 0) : new CueSpec(640, 0.120f, false, false, 0),
        CueKind.Failure => reduced ? new CueSpec(140, 0.050f, false, false, 0) : new CueSpec(140, 0.160f, true, false, 0),
        CueKind.Completion => reduced ? new CueSpec(784, 0.050f, false, false, 0) : new CueSpec(523, 0.160f, false, true, 784),
        _ => new CueSpec(440, 0.040f, false, false, 0),
    };

    /// <summary>True only when every current cue has a distinct note set for the requested scale.</summary>
    public static bool Distinct(bool reduced)
    {
        var profiles = Enum.GetValues<CueKind>().Select(kind => Of(kind, reduced)).ToArray();
        for (var i = 0; i < profiles.Length; i++)
            for (var j = i + 1; j < profiles.Length; j++)
                if (profiles[i].Hz == profiles[j].Hz && profiles[i].Chord == profiles[j].Chord
                    && profiles[i].Noise == profiles[j].Noise && profiles[i].SecondHz == profiles[j].SecondHz)
                    return false;
        return profiles.Length == 8;
    }

    /// <summary>16-bit mono PCM. The noise is seeded per cue kind, so the output is deterministic.</summary>
    public static byte[] Pcm(CueKind kind, bool reduced)
    {
        var spec = Of(kind, reduced);
        var count = Math.Max(1, (int)(spec.Seconds * Rate)); var data = new byte[count * 2]; var random = new Random(kind.GetHashCode());
        for (var i = 0; i < count; i++)
        {
            var second = i / (float)Rate;
            var envelope = MathF.Exp(-second / MathF.Max(0.02f, spec.Seconds * 0.55f));
            var value = spec.Noise
                ? ((float)(random.NextDouble() * 2 - 1) * 0.35f) + MathF.Sin(2 * MathF.PI * spec.Hz * second) * 0.45f
                : MathF.Sin(2 * MathF.PI * spec.Hz * second);
            if (spec.Chord) value = (value * 0.6f) + MathF.Sin(2 * MathF.PI * spec.SecondHz * second) * 0.4f;
            Write(data, i, value * envelope * 0.32f);
        }
        return data;
    }

    private static void Write(byte[] data, int i, float sample)
    {
        var value = (short)(Math.Clamp(sample, -1f, 1f) * short.MaxValue);
        data[i * 2] = (byte)(value & 0xff); data[i * 2 + 1] = (byte)((value >> 8) & 0xff);
    }
}
