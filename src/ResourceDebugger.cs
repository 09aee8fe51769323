/*
 * Writes every manifest resource name of the running assembly, and then the total count, to
 * DebugHelper's log.
 */
using System.Reflection;

namespace AlteVex;

public static class ResourceDebugger
{
    public static void ListAllEmbeddedResources()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resources = assembly.GetManifestResourceNames();

        DebugHelper.Log("=== 所有嵌入式資源列表 ===");
        foreach (var resource in resources)
        {
            DebugHelper.Log($"  {resource}");
        }

        // Zero means the assembly has no embedded resources.
        DebugHelper.Log($"總共找到 {resources.Length} 個嵌入式資源");
        DebugHelper.Log("========================");
    }
}
