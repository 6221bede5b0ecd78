namespace BelraRex.Core;

/// <summary>
/// Свод готовности автокомпиляции шейдеров: путь компиляции и состояние задачи
/// (готова ли она и включена ли она). Потребители видят состояние одним значением.
/// </summary>
public sealed record AutoShaderState(AutoShaderCompilation Level, bool TaskReady, bool TaskEnabled)
{
    /// <summary>Путь компиляции совпадает с указанным: для Off задача выключена, иначе задача готова.</summary>
    public bool Is(AutoShaderCompilation level) => Level == level && (level == AutoShaderCompilation.Off ? !TaskEnabled : TaskReady);
}
