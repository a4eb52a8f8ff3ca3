namespace FentaLix
{
    internal static partial class ToolRegistry
    {
    }
}
