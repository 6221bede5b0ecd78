using System;

namespace BelraRex.Ui.Models;

/// One row per drive, so the box of one disk can't flip the box of another. The row keeps the value it was
/// made with; a changed box is handed to `set` with the drive's letter, and an unchanged or empty one is not.
public sealed class HddDriveRow(string drive, bool on, Action<string, bool> set)
{
    private readonly Action<string, bool> _set = set;

    public string Drive { get; } = drive;

    public bool? On
    {
        get => on;

        set
        {
            // A null from a three-state box is ignored, and since `on` never changes, setting the
            // same value twice reports it twice.
            if (value is { } check && check != on)
                _set(Drive, check);
        }
    }
}
