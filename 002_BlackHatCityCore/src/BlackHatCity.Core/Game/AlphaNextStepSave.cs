/*
 * Immutable record of four text fields, nested as AlphaResultSave's Next.
 */
namespace BlackHatCity.Core;

public sealed record AlphaNextStepSave(string Title, string Detail, string OpenApp, string Command);
