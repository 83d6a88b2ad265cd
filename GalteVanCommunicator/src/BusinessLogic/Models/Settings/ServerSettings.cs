/*
 * Server-wide settings as a record struct, so two values compare equal field by field; the two
 * list properties compare by reference, not by contents.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

public record struct ServerSettings
{
    public string Company { get; init; }
    public long Tabs { get; init; }
    public IReadOnlyList<long> Modules { get; init; }
    public long UploadMax { get; init; }
    public long SrvBuild { get; init; }
    public long TelephonyBuild { get; init; }
    public IReadOnlyList<long> ModulesEdit { get; init; }
    public int LanguageId { get; init; }
    public bool TranslateEnabled { get; init; }
}
