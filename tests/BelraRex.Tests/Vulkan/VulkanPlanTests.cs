/*
 * Checks that VulkanPlan.UsesRayQuery decides from the capability values in a module's SPIR-V,
 * using records that ModuleWith builds around one capability each.
 */
using System.Text;
using BelraRex.Core.Vulkan;

namespace BelraRex.Tests.Vulkan;

public sealed class VulkanPlanTests
{
    /// <summary>A shader module's record whose SPIR-V declares one capability.</summary>
    private static byte[] ModuleWith(uint capability)
    {
        // Five SPIR-V header words, starting with the magic number, then one two-word capability
        // instruction whose operand is the given value.
        uint[] words = [0x07230203, 0x10000, 0, 1, 0, 0x00020011, capability];
        var code = Convert.ToBase64String(words.SelectMany(BitConverter.GetBytes).ToArray());
        // codeSize is in bytes, so seven words make 28.
        return Encoding.ASCII.GetBytes("{\"shaderModules\":{\"a\":{\"codeSize\":" + words.Length * 4 + ",\"code\":\"" + code + "\"}}}");
    }

    [Fact]
    public void RayQueryIsToldByItsSpirvCapabilitiesAndNotByIntegerDotProducts()
    {
        Assert.True(VulkanPlan.UsesRayQuery(ModuleWith(4472)));
        Assert.True(VulkanPlan.UsesRayQuery(ModuleWith(4471)));
        Assert.False(VulkanPlan.UsesRayQuery(ModuleWith(6016)));
    }
}
