/*
 * Immutable upload metadata for System.Text.Json: a required build key and content hash, optional
 * descriptive fields, and an optional middleware DLL list. Its last six properties carry
 * JsonIgnore WhenWritingNull, so they are omitted when null; the earlier optional ones lack that
 * attribute.
 */
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>Метаданные загрузки: версия/вендор/GPU/driver/DLL хэши.</summary>
public sealed record UploadMeta(
    string StoreBuildKey,
    string ContentHash,
    string? Engine = null,
    string? Vendor = null,
    string? AppVersion = null,
    UploadDll[]? Middleware = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RsRule = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? BuiltOk = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? BuiltN = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? PlannerVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DriverVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GpuModel = null);

/// <summary>
/// One Middleware entry; Sha1 is a plain string with no format check here.
/// </summary>
public sealed record UploadDll(string Name, string Sha1);
