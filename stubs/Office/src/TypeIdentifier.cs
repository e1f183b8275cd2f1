// Stand-in for the Office interop assemblies: the project's own copies of interop types (linked in Office.csproj) carry
// [TypeIdentifier], which would make the compiler hide them from other assemblies as embedded types. Inside their namespaces
// this attribute of the same name is found first; it has no effect.
namespace Microsoft.Office.Core
{
    [System.AttributeUsage(System.AttributeTargets.All)]
    internal sealed class TypeIdentifierAttribute : System.Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    [System.AttributeUsage(System.AttributeTargets.All)]
    internal sealed class TypeIdentifierAttribute : System.Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}
