namespace BelraRex.Core
{
    /// <summary>
    /// A middleware found by the scan, with the DLLs it was recognised by.
    /// `Pipelines` is how many pipelines it runs.
    /// </summary>
    public sealed record MiddlewareTag(string Label, IReadOnlyList<string> Dlls, int Pipelines);
}
