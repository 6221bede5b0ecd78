/*
 * Checks that a D3D12 compute pipeline cache file turns into a PSO recording database. The cache's
 * records are matched against a shader index, and the expected root signature comes from a stock
 * plan rule. The test then reads the database back and checks the pipeline record and the blob
 * records against the indexed shader.
 */
using System.Security.Cryptography;
using BelraRex.Core;
using BelraRex.Core.Planning;
using BelraRex.Core.Unreal;
using static BelraRex.Tests.Carved.Built;
using static BelraRex.Tests.Readers.Installs;

namespace BelraRex.Tests.Readers;

public class PsoDiskCacheTests
{
    private static readonly byte[] Cs = Container(("PSV0", Psv(5, 0, 0)), ("DXIL", Dxil(5)));
    /// <summary>
    /// This differs from Cs by an extra part, so its hash is not in the index.
    /// </summary>
    private static readonly byte[] OtherCs = Container(("PSV0", Psv(5, 0, 0)), ("DXIL", Dxil(5)), ("SFI0", Sfi(0)));

    /// <summary>A D3D12 compute PSO cache of stream records: the 32-byte head (12, the count, the record
    /// magic at 28), then per record its magic, length and a spare word, and the record.</summary>
    private static byte[] ComputeCache(params byte[][] records)
    {
        // The seven head words make 28 bytes, so the first record's magic sits at offset 28.
        var b = new List<byte>(Words(12, (uint)records.Length, 0, 0, 0, 0, 0));
        foreach (var r in records) b.AddRange([.. Words(0x342F3339, (uint)r.Length, 0), .. r]);
        return [.. b];
    }

    [Fact]
    public void AnUnrealComputeCacheBecomesARecordingOfTheIndexedShaders()
    {
        using var home = new TempHome();
        var sha = Convert.ToHexStringLower(SHA1.HashData(Cs));
        var index = new ShaderIndex("hash", ["D3D12"], new Dictionary<string, ShaderInfo> { [sha] = ShaderContainer.Parse(Cs, sha)! },
            [new ShaderMap("m", "lib", "PCD3D_SM6", [sha])]);
        var rule = new PlanRule("stock", [], new RuleMatch("Unreal"), new RootSigRule(new StockRule(["vs", "ps"], 16, 4, ["ps"], TablesWhenUsed: true)));
        // The first record puts 16 bytes before the container, the second holds a container the
        // index does not know, and the third holds no container at all.
        var cache = File(home.Root, "PipelineCache_D3DCompute.bin", ComputeCache([.. new byte[16], .. Cs], OtherCs, new byte[40]));
        Assert.True(PsoDiskCache.Is(cache));

        var db = Path.Combine(home.Root, "unreal.db");
        var written = PsoDiskCache.ToRecording([cache], index, new EngineInfo("Unreal", "5.3", "", "D3D12"), rule, false, db);
        Assert.Equal(new PsoDiskCache.Written(0, 1, 1, 1, 0, 0), written);

        var recs = PsoDb.Read(db).ToList();
        // Exactly one pipeline record results, built from the one indexed shader.
        var pso = Assert.Single(recs, r => r.Tag == 'S');
        Assert.Equal(2, recs.Count(r => r.Tag == 'B'));
        // Each blob payload starts with a 20-byte SHA-1 digest, which serves as the key here, and
        // the rest of the payload is the blob itself.
        var blobs = recs.Where(r => r.Tag == 'B').ToDictionary(r => Convert.ToHexStringLower(r.Payload[..20]), r => r.Payload[20..]);
        Assert.Equal(Cs, blobs[sha]);
        // The blob that is not the shader is the root signature that the pipeline refers to.
        var rs = blobs.Keys.Single(k => k != sha);
        Assert.Equal(rs, PsoDb.Parse(pso).Rs);
        // The pipeline has a single stage, and that stage points at the compute shader.
        Assert.Equal(sha, PsoDb.Parse(pso).Stages.Values.Single());
    }
}
