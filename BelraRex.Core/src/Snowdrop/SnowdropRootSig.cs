/*
 * Assembles a root signature description and a serialized static sampler blob from fixed tables.
 * Build lays out seven entries in a fixed order: a leading constant buffer entry, the bindless
 * table, tables of four constant buffers, twelve per-slot constant buffers, per-id textures and
 * thirteen buffers, and a four-sampler table. It then appends three sampler entries, or four when
 * a compute stage is present. Every table passes through Table, and each range is six words: type,
 * count, two register or space values, flags, then an offset. Samplers stands apart, writing
 * thirteen words per record, so 52 bytes each and 1664 bytes for all 32.
 */
using System.Collections.Generic;
using System.Linq;
using BelraRex.Core.Planning;
using static BelraRex.Core.Planning.RootSig;

namespace BelraRex.Core.Snowdrop;

/// <summary>
/// root signature and static samplers for Snowdrop pipelines, built from fixed tables; texture ids 32 through 128 each take
/// one or more registers, and the bindless ranges are laid out as unbounded spaces
/// </summary>
public static class SnowdropRootSig
{
    /// <summary>
    /// Range type codes and flag words shared by every table; Unbounded as a range count makes a
    /// range open-ended, and ExtensionSpace is used only by the single extension UAV range in
    /// Bindless.
    /// </summary>
    const uint
        Srv = 0u,
        Uav = 1u,
        Cbv = 2u,
        Sampler = 3u,
        Unbounded = uint.MaxValue,
        Volatile = 1,
        ExtensionSpace = 0x7FFF0ADE;

    /// <summary>
    /// tables are named by where their descriptor ranges start
    /// </summary>
    const uint
        FirstTexture = 32,
        FirstConstants = 132,
        FirstBuffer = FirstConstants + 21,
        Constants = 12,
        Buffers = 13;

    /// <summary>
    /// Passed unchanged as the last argument of every description Build returns.
    /// </summary>
    internal const bool MeshShaders = true;

    /// <summary>
    /// Default for the anisotropy argument of Samplers; Bindless also uses it as the count of
    /// spaces starting at 600.
    /// </summary>
    public const int DefaultAnisotropy = 16;

    /// <summary>the thirty-two registered static samplers in serialized form</summary>
    public static byte[] Samplers(int anisotropy = DefaultAnisotropy)
        => System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Linq.Enumerable.SelectMany(Registered, (s, i) => new[] { s.Filter, s.AddressU, s.AddressV, s.AddressW, 0u, s.Anisotropic ? (uint)anisotropy : 1u, s.Comparison, s.BorderColor, 0u, 0x7F7FFFFFu, (uint)i, 1u, 0u }).ToArray().AsSpan()).ToArray();

    /// <summary>
    /// Builds the bindless table from 190 six-word ranges (16+14+15+8+8+1+64+64), which follow the
    /// two-word prefix from Table.
    /// </summary>
    static uint[] Bindless()
    {
        var ranges = new List<uint>();
        // Local helper that appends to ranges; for example Spaces(Uav, 3340, 8) adds spaces 3340
        // through 3347, each with register 0 and offset 0.
        void Spaces(uint type, uint first, int count)
        {
            for (uint i = 0; i < count; i++)
            {
                ranges.AddRange(new uint[] { type, Unbounded, 0, first + i, Volatile, 0 });
            }
        }

        Spaces(Srv, 600, DefaultAnisotropy);

        Spaces(Srv, 3380, 14);

        Spaces(Srv, 2900, 15);

        Spaces(Uav, 3340, 8);

        Spaces(Uav, 3360, 8);

        // The one bounded range: a single UAV in ExtensionSpace, placed between the UAV spaces and
        // the final SRV block.
        ranges.AddRange(new uint[] { Uav, 1, 0, ExtensionSpace, Volatile, 0 });

        // The last two blocks are contiguous: SRV spaces 3400 through 3463, then UAV spaces 3464
        // through 3527.
        Spaces(Srv, 3400, 64);

        Spaces(Uav, 3464, 64);

        return Table(ranges.ToArray());
    }

    public static RootSig.Desc Build(IReadOnlyDictionary<Stage, ShaderInfo> stages)
    {
        // Mesh and amplification stages are refused before any work, so callers get a
        // SerializeException instead of a description.
        if (stages.ContainsKey(Stage.Mesh) || stages.ContainsKey(Stage.Amplification))
        {
            throw new Planning.RootSig.SerializeException("Snowdrop mesh pipelines aren't rebuilt");
        }

        // The presence of a compute stage sets both the flags word and whether a fourth sampler
        // entry is appended.
        bool compute = stages.ContainsKey(Stage.Compute);

        var textures = new List<uint>();
        // Running offset: each texture range starts where the previous ones end, so id 32 sits at
        // 0, 33 at 1, 34 at 2, and 35 at 3, which takes three registers and pushes 36 to 6.
        uint at = 0;
        for (uint i = 0; i < TextureCounts.Length; i++)
        {
            // The base register is the id times 20; for example, id 45 (i = 13) starts at 900 and
            // spans two registers.
            textures.AddRange(new uint[] {
                Srv,
                TextureCounts[i],
                (FirstTexture + i) * 20,
                0,
                Volatile,
                at });

            at += TextureCounts[i];
        }

        // The constant table covers registers 2640 through 2860 in steps of 20, and the buffer
        // table covers 3060 through 3300, each range holding one register with its index as
        // offset.
        var list = new List<uint[]>(7)
            {
                new uint[] { Cbv, 0, 0, 2, 0 },
                Bindless(),
                Table(new uint[] { Cbv, 4, 2600, 0, Volatile, 0 }),
                Table(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(
                    System.Linq.Enumerable.Range(0, (int)Constants),
                    i => new uint[] { Cbv, 1, (uint)((FirstConstants + i) * 20), 0, Volatile, (uint)i }))),
                Table(textures.ToArray()),
                Table(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(
                    System.Linq.Enumerable.Range(0, (int)Buffers),
                    i => new uint[] {
                        Srv,
                        1,
                        (uint)((FirstBuffer + i) * 20),
                        0,
                        Volatile,
                        (uint)i }))),
                Table(new uint[] { Sampler, 4, 0, 0, 0, 0 })
            };

        // These register values go unchanged into the appended sampler entries; compute gets the
        // extra 0xBB8.
        uint[] arguments = compute
            ? new[] { 0xB7Cu, 0xB90u, 0xBA4u, 0xBB8u }
            : new[] { 0xB7Cu, 0xB90u, 0xBA4u };

        for (int i = 0; i < arguments.Length; i++)
        {
            uint register = arguments[i];
            list.Add(new uint[] {
                Sampler,
                0,
                register,
                0,
                0 });
        }

        // The flags word works out to 0x33E for compute and 0x31D otherwise.
        return new(
            (
                (compute ? 0x3Eu : 0x1Du)
                |
                0x300u),
            list,
            false,
            false,
            MeshShaders);
    }

    /// <summary>
    /// Prefixes a range list with two zero words and copies the ranges after them in order; every
    /// table in Build and Bindless goes through here.
    /// </summary>
    static uint[] Table(uint[] ranges)
    {
        return [0, 0, .. ranges];
    }

    /// <summary>static sampler records, with ids numbered in declaration order</summary>
    static readonly (uint Filter, uint AddressU, uint AddressV, uint AddressW, bool Anisotropic, uint Comparison, uint BorderColor)[] Registered =
    [
        (0x55, 1, 1, 1, true, 1, 0),
        (0, 3, 3, 3, true, 1, 0),
        (0, 1, 1, 1, false, 1, 0),
        (0x14, 3, 3, 3, true, 1, 0),
        (0x55, 4, 4, 4, true, 1, 0),
        (0x15, 1, 3, 3, false, 1, 0),
        (0x15, 3, 3, 3, false, 1, 0),
        (0x94, 3, 3, 3, true, 5, 0),
        (0, 1, 1, 1, true, 1, 0),
        (0x15, 1, 1, 1, false, 1, 0),
        (0x55, 3, 3, 3, true, 1, 0),
        (0x14, 3, 3, 3, false, 1, 0),
        (0x14, 1, 1, 1, true, 1, 0),
        (0, 3, 3, 3, false, 1, 0),
        (0, 4, 4, 4, true, 1, 0),
        (0x80, 3, 3, 3, true, 5, 0),
        (0x55, 2, 2, 2, true, 1, 0),
        (0x55, 1, 3, 1, true, 1, 0),
        (0x55, 1, 3, 3, true, 1, 0),
        (0x55, 3, 3, 1, true, 1, 0),
        (0x55, 1, 1, 3, true, 1, 0),
        (0x55, 3, 3, 3, true, 1, 1),
        (0x55, 1, 4, 1, true, 1, 0),
        (0x55, 5, 5, 5, true, 1, 0),
        (1, 1, 1, 1, true, 1, 0),
        (0x55, 3, 1, 1, true, 1, 0),
        (0x55, 3, 1, 3, true, 1, 0),
        (0x14, 4, 3, 3, true, 1, 0),
        (0x55, 4, 4, 4, true, 1, 2),
        (0x14, 1, 3, 3, true, 1, 0),
        (0x14, 4, 4, 4, true, 1, 1),
        (0, 2, 2, 2, true, 1, 0)
    ];

    /// <summary>register count for each texture id from 32 through 128: ids 35 and 37 take three, ids 45, 88, 125 and 126 take two, all others one</summary>
    static readonly uint[] TextureCounts = System.Linq.Enumerable.Range(32, 97).Select(id => id switch
    {
        35 or 37 => 3u,

        45 or 88 or 125 or 126 => 2u,

        _ => 1u
    }).ToArray();
}
