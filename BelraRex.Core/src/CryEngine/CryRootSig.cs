using static BelraRex.Core.CryEngine.CryStatics;
using static BelraRex.Core.Planning.RootSig;

namespace BelraRex.Core.CryEngine;

/// <summary>
/// A Cry layout's version 1 root signature, built from the layout's own facts and nothing
/// else.  Slot i becomes root parameter i: an inline CBV, an inline SRV, root constants, or
/// a descriptor table whose sampler ranges are split into a second table.  A layout the
/// model cannot faithfully serialize is read as no layout at all, with a reason, rather
/// than guessed into one.
/// </summary>
public static class CryRootSig
{
    // CrySlot.Kind
    const byte KindCbv = 0, KindSrv = 1, KindTable = 2, KindConstants = 3;
    // CryBinding.Type
    const byte TypeCbv = 0, TypeSrv = 1, TypeSampler = 2, TypeUav = 3;

    /// <summary>
    /// Resolve a root signature: shipped layouts first, then layouts the pass already
    /// rebuilt.  Any layout the model cannot faithfully serialize reads as absent, with a
    /// reason.
    /// </summary>
    public static Built For(ulong id,
        IReadOnlyDictionary<ulong, CryLayout> shipped,
        IReadOnlyDictionary<ulong, CryLayout>? rebuilt = null,
        bool samplersAfterSet = false, bool banner = false)
    {
        // A shipped layout with a given id wins over a rebuilt one with the same id.
        if (!shipped.TryGetValue(id, out var l)
            && (rebuilt is null || !rebuilt.TryGetValue(id, out l)))
            return new(null, $"layout {id:x16} is neither shipped nor rebuilt");
        try
        {
            // Build throws InvalidDataException when it refuses a layout, and Serialize throws
            // SerializeException; the catch turns both into a reason. Any other exception still
            // propagates.
            return new(Serialize(Build(l, samplersAfterSet), []), null);
        }
        catch (Exception e) when (e is SerializeException or InvalidDataException)
        {
            // An unaccounted field is LOUD by contract: the refusal carries the reason.
            return new(null, $"layout {id:x16}: {e.Message}");
        }
    }

    /// <summary>
    /// A resolved root signature: its serialized bytes, or null with the reason.
    /// </summary>
    public sealed record Built(byte[]? Bytes, string? Reason);

    /// <summary>
    /// The model -> <see cref="RootSig.Desc"/> rule.  A slot has one root-parameter
    /// kind: inline (CBV/SRV/constants) or table.  A table's non-sampler ranges form one
    /// table parameter and its sampler ranges another, which follows directly or, unless
    /// <paramref name="samplersAfterSet"/>, after all other parameters.
    /// </summary>
    public static Desc Build(CryLayout l, bool samplersAfterSet = false) => Build(l, samplersAfterSet, null);

    /// <summary>
    /// The static-sampler shape: the same slot walk as <see cref="Build(CryLayout,bool)"/>, but
    /// every sampler range of a table slot becomes a STATIC SAMPLER descriptor instead of
    /// part of a descriptor table.  <paramref name="places"/> reports where each lands.
    /// </summary>
    public static byte[] Static(CryLayout l, Func<uint, uint, int> state, out (uint Reg, uint Space)[] places) =>
        // The state block is built from the sampler's register, space and visibility.
        Static(l, (reg, space, vis) =>
        {
            // The caller's state is looked up by register and space only; visibility reaches
            // CryStatics.State on its own.
            return CryStatics.State(state(reg, space), reg, space, vis);
        }, out places);

    /// <summary>
    /// The static-sampler serializer: each sampler range of a table slot serializes as the
    /// block <paramref name="desc"/> returns for its register, space and visibility instead
    /// of a descriptor table, and the blocks are serialized after the root parameters.
    /// </summary>
    public static byte[] Static(CryLayout l, Func<uint, uint, uint, byte[]> desc, out (uint Reg, uint Space)[] places)
    {
        var at = new List<(uint Reg, uint Space)>();
        var statics = new List<byte>();
        var v = Build(l, false, (reg, space, stages) =>
        {
            at.Add((reg, space));
            statics.AddRange(desc(reg, space, Vis(stages)));
        });
        places = at.ToArray();
        return Serialize(v, statics.ToArray());
    }

    /// <summary>Where each STATIC SAMPLER lands, in slot order.</summary>
    public static (uint Reg, uint Space)[] StaticPlaces(CryLayout l)
    {
        // Layouts that keep their samplers in tables have no static samplers, so this gives an
        // empty list without walking the slots.
        if (l.SamplerTables) return [];
        var at = new List<(uint, uint)>();
        Build(l, false, (reg, space, _) => at.Add((reg, space)));
        return at.ToArray();
    }

    static Desc Build(CryLayout l, bool samplersAfterSet, Action<uint, uint, int>? addStatic)
    {
        var ps = new List<uint[]>();
        var tail = new List<uint[]>();
        // Sorting by index and pairing each slot with its position requires the indices to be
        // exactly 0..n-1, so slot i becomes root parameter i. A gap or a repeat breaks the pairing
        // and is refused.
        foreach (var (i, s) in l.Slots.OrderBy(s => s.Index).Index())
        {
            if (s.Index != i) throw new InvalidDataException($"slot indices leave a gap or repeat at {s.Index}");
            if (s.Bindings.Length == 0) throw new InvalidDataException($"slot {s.Index} is empty");
            // inline kinds bind exactly the one descriptor their root parameter names; a
            // table kind's bindings are exactly its ranges.
            if (s.Kind != KindTable && s.Bindings.Length != 1)
                throw new InvalidDataException($"inline slot {s.Index} has {s.Bindings.Length} bindings");
            // A producer that breaks the type order is a producer bug with a place to point,
            // not a byte string that ships.
            if (!TypeSorted(s)) throw new InvalidDataException($"slot {s.Index} lists its bindings out of type order");
            var b = s.Bindings[0];
            // The parameter kind and the binding type are validated together, so a combination
            // no rule answers for is refused rather than given an invented byte.
            if ((s.Kind is KindCbv or KindConstants && b.Type != TypeCbv)
                || (s.Kind == KindSrv && b.Type != TypeSrv))
                throw new InvalidDataException($"slot {s.Index} of kind {s.Kind} binds type {b.Type}");
            if (s.Kind != KindTable && b.Flags != 2)
                throw new InvalidDataException($"inline slot {s.Index} has binding flags {b.Flags}");
            // Root constants: the value count rides in bits 32..39 of the resource, whose low
            // byte must be 9.
            uint constants = (uint)(b.Resource >> 32) & 0xff;
            if (s.Kind == KindConstants
                && ((b.Resource & 0xff) != 9 || constants == 0 || constants > 63))
                throw new InvalidDataException($"slot {s.Index}: root constants resource {b.Resource:x16}");
            switch (s.Kind)
            {
                case KindCbv:
                    ps.Add([2, Vis(b.Stages), 0, s.Index, 0]);
                    break;
                case KindSrv:
                    ps.Add([3, Vis(b.Stages), 0, s.Index, 0]);
                    break;
                case KindConstants:
                    ps.Add([1, Vis(b.Stages), 0, s.Index, constants]);
                    break;
                case KindTable:
                    var ranges = s.Bindings.Select((x, k) => (X: x, K: (uint)k)).ToArray();
                    // The non-sampler ranges form one table and the sampler ranges another;
                    // each range keeps its position within the slot.
                    var srvs = ranges.Where(x => x.X.Type != TypeSampler).ToArray();
                    var sams = ranges.Where(x => x.X.Type == TypeSampler).ToArray();
                    var srvRow = Table(srvs, s.Index);
                    var samRow = Table(sams, s.Index);
                    if (addStatic is not null)
                    {
                        // every sampler range becomes a static sampler, and the sampler table
                        // never reaches the root signature.
                        if (srvRow is not null) ps.Add(srvRow);
                        // The sampler's register and space are reported before the ones of later
                        // slots, so the order of the static blocks and of places follows slot
                        // order.
                        foreach (var (x, k) in sams)
                            addStatic(k, s.Index, x.Stages);
                        break;
                    }
                    // A table slot always has at least one binding, so when there are no
                    // non-sampler ranges the sampler table must exist and takes the slot's own
                    // parameter position.
                    ps.Add(srvRow ?? samRow!);
                    if (srvRow is not null && samRow is not null)
                        (samplersAfterSet ? ps : tail).Add(samRow);
                    break;
                default:
                    throw new InvalidDataException($"slot {s.Index} is of an unknown kind {s.Kind}");
            }
        }
        // Appending tail last keeps slot i as parameter i; the second table of each mixed slot
        // follows in slot order.
        return new Desc(Flags(l), [.. ps, .. tail], false, true, true);
    }

    /// <summary>
    /// The layout's root signature flags: allow the input assembler, deny amplification and
    /// mesh shaders, and deny every classic stage that no binding reaches.
    /// </summary>
    internal static uint Flags(CryLayout l)
    {
        var bound = l.Slots.SelectMany(s => s.Bindings).Aggregate(0, (m, b) => m | b.Stages);
        // 0x301 allows the input assembler and denies amplification and mesh shaders; the loop
        // below only adds deny bits for the classic stages.
        uint f = 0x301;
        // add the DENY bits for stages that are NOT bound
        foreach (var (stage, bit) in new[] { (1, 0x2u), (16, 0x4u), (8, 0x8u), (4, 0x10u), (2, 0x20u) })
            if ((bound & stage) == 0) f |= bit;
        return f;
    }

    /// <summary>One table parameter over the given ranges, each a singleton.  null when there are none.</summary>
    static uint[]? Table((CryBinding X, uint K)[] bs, uint space)
    {
        if (bs.Length == 0) return null;
        var p = new List<uint> { 0, Vis(bs.Aggregate(0, (m, x) => m | x.X.Stages)) };
        foreach (var (k, (x, r)) in bs.Index())
        {
            // Flags 0 maps to 1u and flags 1 or 5 on an SRV map to uint.MaxValue; any other flag
            // on any other type is refused, so a combination like flags 1 on a UAV is never given
            // a value.
            var flags = x.Flags switch { 0 => 1u, 1 or 5 when x.Type == TypeSrv => uint.MaxValue, _ => throw new InvalidDataException($"binding flags {x.Flags} on type {x.Type}") };
            var type = x.Type switch { TypeCbv => 2u, TypeSrv => 0u, TypeSampler => 3u, TypeUav => 1u, _ => throw new InvalidDataException($"binding type {x.Type}") };
            // Each range is a singleton: the register r is the binding's position within the slot,
            // the space is the slot index, and the offset k is its position within this table. A
            // slot 3 whose bindings run SRV, SRV, sampler gives sampler register 2, space 3,
            // offset 0.
            p.AddRange([type, flags, r, space, (uint)k]);
        }
        return p.ToArray();
    }

    /// <summary>
    /// Whether a slot lists its bindings in the model's order: non-decreasing by
    /// <see cref="CryBinding.Type"/>.  A slot that breaks it is refused.
    /// </summary>
    internal static bool TypeSorted(CrySlot s) => s.Bindings.Zip(s.Bindings.Skip(1)).All(x => x.First.Type <= x.Second.Type);

    /// <summary>Stage bit to shader visibility; anything else is visible to all.</summary>
    static uint Vis(int stages) => stages switch { 1 => 1, 2 => 5, 4 => 4, 8 => 3, 16 => 2, _ => 0 };

}
