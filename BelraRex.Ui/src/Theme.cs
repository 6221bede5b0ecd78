namespace BelraRex.Ui;

/// <summary>The names of the theme's brushes App.axaml defines, for lookups from code.</summary>
public static class Theme
{
    public const string ControlStrongFillColorDisabledBrush = nameof(ControlStrongFillColorDisabledBrush);
    public const string WarnBrush = nameof(WarnBrush);
    public const string TextFillColorTertiaryBrush = nameof(TextFillColorTertiaryBrush);
    public const string TextFillColorSecondaryBrush = nameof(TextFillColorSecondaryBrush);
    public const string AccentFillColorDefaultBrush = nameof(AccentFillColorDefaultBrush);
}
