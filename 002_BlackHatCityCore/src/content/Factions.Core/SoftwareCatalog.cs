/*
 * Resolves software ids to SoftwarePackage records: the released hint id yields one fixed package,
 * and any other id is looked up in the module catalog and converted, while two helpers give
 * display names for models and audits.
 */
namespace BlackHatCity.Core;

// Canonical software metadata. Modules and hints are catalogued here.
public static class SoftwareCatalog
{
    public const string ReleasedHint = "hinweis-scan";

    public static readonly SoftwarePackage Hint = new(ReleasedHint, "Scan-Hinweis", "Archiv", "Öffentlich",
        1, AuditStatus.Clean, LicenseModel.Released, false, false, 2);

    public static SoftwarePackage? Find(string id)
    {
        // The hint id is matched case-insensitively before the module catalog is consulted.
        if (id.Equals(ReleasedHint, StringComparison.OrdinalIgnoreCase)) return Hint;
        var def = ModuleCatalog.Find(id);
        return def is null ? null : FromModule(def);
    }

    /// <summary>
    /// Blueprint modules get the Crafted model, all others Personal.
    /// </summary>
    public static SoftwarePackage FromModule(ModuleDefinition def) => new(
        def.Id, def.Name, "Werkbank", "Hacker City", def.Version, AuditStatus.Clean,
        def.Blueprint ? LicenseModel.Crafted : LicenseModel.Personal,
        def.Blueprint, true, 2);

    public static string ModelName(LicenseModel model) => model switch
    {
        LicenseModel.Personal => "persönlich",
        LicenseModel.Crew => "Crew",
        LicenseModel.Released => "freigegeben",
        LicenseModel.Crafted => "herstellbar",
        _ => model.ToString()
    };

    /// <summary>
    /// Every status other than Clean displays as unchecked.
    /// </summary>
    public static string AuditName(AuditStatus audit) => audit == AuditStatus.Clean ? "sauber" : "ungeprüft";
}
