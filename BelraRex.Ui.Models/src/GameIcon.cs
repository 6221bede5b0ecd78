using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelraRex.Ui.Models;

/// <summary>
/// A game's icon as bytes: a Store package's manifest logo as it is,
/// an installed game its executable's first icon group re-framed as a .ico.
/// Pure and shared — each UI deserialises it into its own image type.
/// </summary>
public static partial class GameIcon {
    // The icon size preferred
    private const int Wanted = 64;

    private const uint IconType = 3;
    private const uint GroupIconType = 14;

    // The largest resource or package logo read.
    private const uint MaxResource = 1_024 * 1_024;

    // A 1024x1024 32-bit image with its mask and header — entries this large
    // are taken only when nothing within MaxResource is available.
    private const uint MaxLargeIcon = 1_024u * 1_024 * 4 + 1_024 * 1_024 / 8 + 40;

    public static byte[] Read(string exePath) {
        try {
            // A Store package's logo wins even when the exe is readable. Logos over MaxResource
            // give no icon at all rather than an exe fallback.
            if (PackageLogo(exePath) is { } logo) {
                return new FileInfo(logo).Length > MaxResource ? null : File.ReadAllBytes(logo);
            }

            if (!File.Exists(exePath)) {
                return null;
            }

            // Shares everything, so a running game's executable stays readable.
            using var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return ExeIcon(stream);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// A game installed from the Microsoft Store keeps its executable inside an access-restricted
    /// package folder, while its logo stays readable under the package root.
    /// An installed copy's <c>appxmanifest.xml</c> names exactly which file to show.
    /// </summary>
    private static string PackageLogo(string exePath) {
        try {
            for (var dir = Path.GetDirectoryName(exePath); dir != null; dir = Path.GetDirectoryName(dir)) {
                var manifest = Path.Combine(dir, "appxmanifest.xml");
                if (File.Exists(manifest)) {
                    // Only the first Square44x44Logo attribute in the manifest counts.
                    var match = Square44().Match(File.ReadAllText(manifest));
                    if (match.Success) {
                        var logo = Path.Combine(dir, match.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar));
                        if (File.Exists(logo)) {
                            return logo;
                        }
                    }

                    // Only the nearest manifest is searched, even when its logo is missing, so an
                    // outer folder's package never supplies the icon.
                    break;
                }
            }
        } catch (Exception) {
            // No icon for a package this host cannot read — the caller falls back to the exe.
        }

        return null;
    }

    [GeneratedRegex(@"Square44x44Logo=""([^""]+)""")]
    private static partial Regex Square44();

    public static byte[] ExeIcon(byte[] pe) {
        return ExeIcon(new MemoryStream(pe));
    }

    /// <summary>
    /// An executable's first icon group as a single-image .ico — the
    /// smallest icon at least <see cref="Wanted"/>px, else the largest below
    /// it. Reads only what it picks, so an executable's resources stay
    /// untouched beyond the directories.
    /// </summary>
    private static byte[] ExeIcon(Stream pe) {
        try {
            var resources = new Resources(pe);
            var group = resources.First(GroupIconType);
            if (group is null || group.Length < 6) {
                return null;
            }

            var count = U16(group, 4);
            int best = -1, bestAt = 0, bestDepth = 0, fallback = -1;
            uint fallbackSize = 0;
            // The loop stops at the declared count or at the group's end, whichever comes first,
            // so a count larger than the data never reads past the buffer.
            for (var i = 0; i < count && 6 + 14 * (i + 1) <= group.Length; i++) {
                var at = 6 + 14 * i;
                // A width byte of 0 means 256px, so a 256px image still ranks above a 64px one.
                var (size, depth, bytes) = (group[at] == 0 ? 256 : group[at], U16(group, at + 6),
                    BinaryPrimitives.ReadUInt32LittleEndian(group.AsSpan(at + 8)));
                // In a group entry, the four bytes at offset 8 are the image's byte count. That
                // count is what gets weighed against the read limits.
                if (bytes > MaxResource) {
                    // Too large for the usual limit — the smallest such entry
                    // within MaxLargeIcon is kept, used solely when nothing
                    // else is available.
                    if (bytes <= MaxLargeIcon && (fallback < 0 || bytes < fallbackSize)) {
                        (fallback, fallbackSize) = (i, bytes);
                    }

                    continue;
                }

                // The smallest icon at least Wanted px, else the largest below
                // it, ties broken by depth.
                var better = best < 0 || (size >= Wanted ? bestAt < Wanted || size < bestAt
                                                         : bestAt < Wanted && size > bestAt) ||
                             size == bestAt && depth > bestDepth;
                if (better) {
                    (best, bestAt, bestDepth) = (i, size, depth);
                }
            }

            if (best < 0) {
                best = fallback;
            }

            if (best < 0) {
                return null;
            }

            // The entry's last two bytes hold the id of the icon resource it describes.
            var at2 = 6 + 14 * best;
            var image = resources.Find(IconType, U16(group, at2 + 12),
                best == fallback ? MaxLargeIcon : MaxResource);
            if (image is null) {
                return null;
            }

            // Twenty-two bytes is a 6-byte icon header plus one 16-byte directory entry. For a
            // 1,000-byte image that gives a 1,022-byte file with the image at offset 22.
            var ico = new byte[22 + image.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(ico.AsSpan(2), 1); // RES_ICON
            BinaryPrimitives.WriteUInt16LittleEndian(ico.AsSpan(4), 1);
            // Width, height, colour count, reserved, planes, bit count — 8 of
            // the group entry's 14 bytes, ending before its byte count.
            group.AsSpan(at2, 8).CopyTo(ico.AsSpan(6));
            BinaryPrimitives.WriteInt32LittleEndian(ico.AsSpan(14), image.Length);
            // The image's offset in the file, just past the single directory entry.
            BinaryPrimitives.WriteInt32LittleEndian(ico.AsSpan(18), 22);
            image.CopyTo(ico, 22);
            return ico;
        } catch (Exception e) when (e is IndexOutOfRangeException or EndOfStreamException or ArgumentException) {
            return null;
        }
    }

    private static int U16(byte[] b, int at) {
        return BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    }

    /// <summary>A PE stream's resource directory: 2 levels, the third — the
    /// language — ignored: type → id → the first entry.</summary>
    private sealed class Resources {
        private readonly Stream pe;
        private readonly (uint rva, uint size, uint start)[] sections;
        private readonly long root;

        public Resources(Stream pe) {
            this.pe = pe;
            var header = U32(0x3C);
            // The offset at 0x3C points to the PE signature. Anything else is rejected before a
            // header field is trusted.
            if (U32(header) != 0x00004550 /* "PE\0\0" */) {
                throw new ArgumentException("not a PE file");
            }

            var sectionCount = U16(header + 6);
            var optional = header + 24;
            var optionalSize = U16(header + 20);
            // 0x20B marks a 64-bit optional header, whose data directories start 16 bytes later
            // than a 32-bit one's.
            var directory = optional + (U16(optional) == 0x20B ? 112 : 96);
            sections = Enumerable.Range(0, sectionCount).Select(i => optional + optionalSize + 40 * i)
                .Select(s => (U32(s + 12), Math.Max(U32(s + 8), U32(s + 16)), U32(s + 20))).ToArray();
            // Resources are the third data directory, and each directory entry is 8 bytes, giving
            // offset 16.
            root = Offset(U32(directory + 16)) ?? throw new ArgumentException("no resources");
        }

        private void Fill(long at, Span<byte> into) {
            pe.Position = at;
            pe.ReadExactly(into);
        }

        private int U16(long at) {
            Span<byte> b = stackalloc byte[2];
            Fill(at, b);
            return BinaryPrimitives.ReadUInt16LittleEndian(b);
        }

        private uint U32(long at) {
            Span<byte> b = stackalloc byte[4];
            Fill(at, b);
            return BinaryPrimitives.ReadUInt32LittleEndian(b);
        }

        /// <summary>A virtual address's file offset, via the section holding it.</summary>
        private long? Offset(uint rva) {
            var (address, size, start) = sections.FirstOrDefault(s => rva >= s.rva && rva - s.rva < s.size);
            // A miss yields the default tuple, whose size of 0 makes the result null.
            return size > 0 ? (long)rva - address + start : null;
        }

        /// <summary>A directory's entries: named ones first, then by id.</summary>
        private IEnumerable<(uint Id, bool Named, uint Target)> Entries(long dir) {
            var named = U16(dir + 12);
            var byId = U16(dir + 14);
            for (var i = 0; i < named + byId; i++) {
                yield return (U32(dir + 16 + 8 * i), i < named, U32(dir + 20 + 8 * i));
            }
        }

        /// <summary>A directory's subdirectory with the given id or — with
        /// <c>pick</c> — whatever first matches.</summary>
        private long? Child(long dir, Func<(uint Id, bool Named, uint Target), bool> pick) {
            var target = Entries(dir).Where(pick).Select(e => (long?)e.Target).FirstOrDefault();
            // The high bit flags a subdirectory. Clearing it leaves the offset from the resource
            // root, which leaf entries also use.
            return target is null ? null : root + (target.Value & 0x7FFFFFFF);
        }

        private byte[] Data(long languages, uint max) {
            // Whichever language comes first is taken.
            var entry = Child(languages, _ => true);
            if (entry is null) {
                return null;
            }

            var leaf = entry.Value;
            var at = Offset(U32(leaf));
            if (at is null) {
                return null;
            }

            var size = U32(leaf + 4);
            // Checking the size against the stream's length turns a truncated file into null
            // rather than a read past the end.
            if (size > max || at.Value + size > pe.Length) {
                return null;
            }

            var data = new byte[(int)size];
            Fill(at.Value, data);
            return data;
        }

        public byte[] First(uint type) {
            var types = Child(root, e => !e.Named && e.Id == type);
            var ids = types is null ? null : Child(types.Value, _ => true);
            return ids is null ? null : Data(ids.Value, MaxResource);
        }

        public byte[] Find(uint type, int id, uint max) {
            var types = Child(root, e => !e.Named && e.Id == type);
            var ids = types is null ? null : Child(types.Value, e => !e.Named && e.Id == id);
            return ids is null ? null : Data(ids.Value, max);
        }
    }
}
