using System;
using System.Linq;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using BelraRex.Ui.Models;
using BelraRex.Core;

namespace BelraRex.Ui;

/// Value converters used in compiled bindings.
public static class Converters
{
    // Colours arrive as packed 0xAARRGGBB values; bindings want brushes.
    public static readonly IValueConverter ArgbBrush = new FuncValueConverter<uint, IBrush>(
        argb => new SolidColorBrush(argb));

    // Passes an image through; anything else becomes null.
    public static readonly IValueConverter Image = new FuncValueConverter<object?, Avalonia.Media.IImage?>(
        o => o as Avalonia.Media.IImage);

    /// <summary>
    /// The status icon as a glyph; any status without a case of its own gets the last glyph.
    /// </summary>
    public static readonly IValueConverter StatusGlyph = new FuncValueConverter<StatusIcon, string>(
        i => i switch
        {
            StatusIcon.Partial   => Glyphs.Warning,
            StatusIcon.Installed => Glyphs.Checkmark,
            StatusIcon.Off       => Glyphs.Bolt,
            StatusIcon.Toggle    => Glyphs.Record,
            _                    => Glyphs.Blocked,
        });

    // Path data as a geometry; no data gives no geometry.
    public static readonly IValueConverter PathData = new FuncValueConverter<string?, Geometry?>(
        d => d is null ? null : Geometry.Parse(d));

    // The queue's per-item icon: one for done, one for failed, one for anything
    // still going.
    public static readonly IValueConverter StageGlyph = new FuncValueConverter<QueueStage, string>(
        s => s switch
        {
            QueueStage.Done   => Glyphs.Checkmark,
            QueueStage.Failed => Glyphs.Warning,
            _                 => Glyphs.Stop,
        });

    // Width at a text scale: the width times each scale over 11.
    public static readonly IMultiValueConverter At11 = new FuncMultiValueConverter<double, double>(
        v => v.Aggregate((width, size) => width * size / 11));

    // A caption's line limit: none above a 12pt scale, otherwise the parameter's count.
    public static readonly IValueConverter CaptionLines = new FuncValueConverter<double, string, int>(
        (size, lines) => size > 12 ? 0 : int.Parse(lines));

    // A caption's wrapping: it wraps above a 12pt scale.
    public static readonly IValueConverter CaptionWrap = new FuncValueConverter<double, TextWrapping>(
        size => size > 12 ? TextWrapping.Wrap : TextWrapping.NoWrap);

    // Whether a value equals the position given as the parameter, for checks and
    // radios bound to an index.
    public static readonly IValueConverter Index = new IndexConverter();

    /// <summary>
    /// Turns an int into "is it at this position" and back, with the position taken from the
    /// binding parameter.
    /// </summary>
    private sealed class IndexConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not an int is never at the position, so it reads as false.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is int index && index == Of(parameter);

        // A radio or a check turning on picks its position; turning off changes nothing.
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Of(parameter) : BindingOperations.DoNothing;

        /// <summary>
        /// Parameters from markup arrive as strings, so they are parsed invariantly; a non-numeric
        /// parameter throws.
        /// </summary>
        private static int Of(object? parameter)
            => System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
    }
}
