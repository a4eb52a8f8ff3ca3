// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Internal, in acmgd): FentaLix imports the
// namespace (LspCommands.cs) but calls nothing in it; a namespace exists for the compiler only
// through a type, so its Utils class is here, empty.
namespace Autodesk.AutoCAD.Internal
{
    public static class Utils { }
}
