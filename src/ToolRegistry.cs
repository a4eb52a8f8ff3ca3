/*
 * Classifies a tool name by checking whether it belongs to the NonMutating, StagingTools or
 * OffMain collections.
 */
namespace FentaLix
{
    internal static partial class ToolRegistry
    {
        internal static bool IsMutating(string name)
        {
            // The check is inverted, so any name not listed, including an unknown one, counts as
            // mutating.
            return !NonMutating.Contains(name);
        }

        internal static bool StagesOnly(string name)
        {
            return StagingTools.Contains(name);
        }

        internal static bool OffMainThread(string name)
        {
            return OffMain.Contains(name);
        }
    }
}
