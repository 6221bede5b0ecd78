using System.ComponentModel;
using System.Windows.Input;

namespace BelraRex.Core.App;

/// <summary>
/// The per-game disk limit control: a combo box over one slider, a range box and
/// preset buttons, bound to a single stored value.
/// </summary>
/// <remarks>
/// The combo is "Use default limit" or "Set a size limit". The slider steps by
/// value over a log track: powers of two fall evenly and 1 to 4 GB gets as much
/// room as 64 to 128. The range box takes any whole number of GB from 1 to 128.
/// All controls show one number.
///
/// Every write carries a version, and only the newest pick is written; a pick
/// that a newer one replaced is dropped. Until its write lands, a pick is shown
/// ahead of the stored value. Slider moves settle briefly first, so a drag writes
/// once. The value is never awaited at write time; the Saving handle lets a
/// caller that needs the write on disk await it.
/// </remarks>
public sealed class LimitPick(Func<int?> read, Func<int?, Task> write, Func<long?> used) : INotifyPropertyChanged
{
    /// <summary>Held before this long, so a run of writes from one drag lands once.</summary>
    internal static TimeSpan Settle = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// One write at a time, so an older write can never land after a newer one.
    /// </summary>
    private readonly SemaphoreSlim writing = new(1, 1);
    /// <summary>
    /// The last custom number, kept while the mode is default so switching back restores it.
    /// </summary>
    private int spare;
    private int version;

    /// <summary>The number picked but not yet written, with the version that
    /// picked it; see Saved.</summary>
    private (int? value, int version)? want;

    /// <summary>The stored number as this control sees it: a pending pick ahead
    /// of the config.</summary>
    private int? Saved => want is { } pending ? pending.value : read();

    /// <summary>Both choices, for the control.</summary>
    public List<string> Modes { get; } = ["Use default limit", "Set a size limit"];

    /// <summary>0 for the default, 1 for a custom number. Writing a mode keeps the
    /// number aside, so switching modes back and forth never forgets it.</summary>
    public int ModeIndex
    {
        get => Saved is > 0 ? 1 : 0;
        set
        {
            // A combo box with nothing selected reports -1. Re-selecting the current mode writes
            // nothing.
            if (value < 0 || value == ModeIndex) return;
            // Kept aside before the save, since a switch to default makes Size fall back to spare.
            spare = Size;
            Save(value == 1 ? Size : null);
        }
    }

    /// <summary>Whether a custom number is set; see ModeIndex.</summary>
    public bool IsSize => ModeIndex == 1;

    /// <summary>The number, for the range box.</summary>
    public int Size => Saved is > 0 ? CompileLimit.Clamp(Saved.Value) : spare;

    /// <summary>The number in gigabytes, for the range box.</summary>
    public double Gb
    {
        get => Size;
        set
        {
            // A cleared box gives NaN; raising Changed makes it show the stored number again.
            if (double.IsNaN(value)) { Changed(); return; }
            // Rounds before clamping, so 2.6 becomes 3 and 200 becomes 128.
            SetSize((int)Math.Clamp(Math.Round(value), CompileLimit.MinGb, CompileLimit.MaxGb));
        }
    }

    /// <summary>The number on the slider's own log scale.</summary>
    public double Track
    {
        get => CompileLimit.TrackAt(Size);
        set
        {
            if (double.IsNaN(value)) return;
            var last = CompileLimit.TrackAt(Size);
            var gb = CompileLimit.GbAt(value);
            // Near the top of the log track one point is less than a gigabyte: at 64 GB the track
            // sits at 857, and 858 maps back to 64. A step of up to 1.5 points that lands on the
            // same number moves one GB instead, so small nudges never stall.
            if (gb == Size && Math.Abs(value - last) is > 0 and <= 1.5)
                gb = CompileLimit.Clamp(Size + Math.Sign(value - last));
            SetSize(gb, true);
        }
    }

    /// <summary>Click targets, for the preset buttons.</summary>
    public IReadOnlyList<LimitPreset> Presets => field ??= CompileLimit.Presets.Select(gb => new LimitPreset(gb, this)).ToArray();

    /// <summary>A click on one of the preset buttons.</summary>
    public void Pick(int gb) => SetSize(CompileLimit.Clamp(gb));

    private void SetSize(int gb, bool settle = false)
    {
        // An unchanged number neither writes nor bumps the version.
        if (gb == Size) return;
        spare = gb;
        Save(gb, settle);
    }

    /// <summary>The last save, awaited by a caller that needs the write on disk;
    /// see the class remarks for why a drag must not await.</summary>
    public Task Saving { get; private set; } = Task.CompletedTask;

    private void Save(int? value, bool settle = false)
    {
        // The version tags this pick so that any older write still pending or settling drops
        // itself.
        want = (value, ++version);
        Saving = Write(version, settle);
        // Raised at once so every control shows the pick before it is written.
        Changed();
    }

    private async Task Write(int version, bool settle)
    {
        // Only slider moves wait; a preset or typed number writes straight away.
        if (settle) await Task.Delay(Settle);
        // A pick that a newer one replaced while this one waited does not write.
        if (want?.version != version) return;
        await writing.WaitAsync();
        try
        {
            // Checked again after the wait, because a newer pick may have arrived while an older
            // write held the semaphore.
            if (want is not { } pending || pending.version != version) return;
            try { await write(pending.value); }
            catch (Exception) { }
            // Cleared only if no newer pick came in during the write. This runs whether or not the
            // write threw, and then the control shows whatever the config holds.
            if (want?.version == version) want = null; // the value is in the config now
        }
        finally { writing.Release(); }
        // Raised after the release, so listeners see the cleared pending pick.
        Changed();
    }

    // The control binds several properties at once; an empty name tells WPF
    // that they all changed.

    public event PropertyChangedEventHandler PropertyChanged;

    public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>What this game's shader cache uses now, or empty when there is
    /// nothing to say.</summary>
    public string UsesNow
    {
        get
        {
            var bytes = used();
            // Null or zero bytes give an empty text, which makes HasUsesNow false.
            return bytes is > 0 ? "This game's shader cache uses " + Format.Bytes(bytes) + " now." : "";
        }
    }

    /// <summary>Whether there is anything to say about this game's use yet.</summary>
    public bool HasUsesNow => UsesNow.Length > 0;
}

/// <summary>One click target. Its gigabyte number, with the way to pick it as
/// its command.</summary>
public sealed class LimitPreset(int gb, LimitPick pick) : ICommand
{
    /// <summary>The choice's gigabytes.</summary>
    public int Gb => gb;

    /// <summary>The number and its unit, for the button and its tooltip.</summary>
    public string Label => gb + " GB";

    /// <inheritdoc />
    public override string ToString() => Label;

    /// <inheritdoc />
    public event EventHandler CanExecuteChanged { add { } remove { } }

    /// <inheritdoc />
    public bool CanExecute(object _) => true;

    /// <inheritdoc />
    public void Execute(object _) => pick.Pick(gb);
}
