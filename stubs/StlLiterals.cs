// Stand-in for MeshGeneration.StlLiterals, the hidden names of the STL resources that
// MeshTools.LoadMesh also looks up in the assembly. The resources and their names are not part of
// this source, so every name is empty: no file name matches one, and LoadMesh reads files only.
namespace MeshGeneration
{
    internal static class StlLiterals
    {
        internal static string A() { return string.Empty; }
        internal static string B() { return string.Empty; }
        internal static string C() { return string.Empty; }
        internal static string D() { return string.Empty; }
        internal static string E() { return string.Empty; }
        internal static string F() { return string.Empty; }
        internal static string G() { return string.Empty; }
        internal static string H() { return string.Empty; }
        internal static string I() { return string.Empty; }
        internal static string a() { return string.Empty; }
        internal static string b() { return string.Empty; }
        internal static string c() { return string.Empty; }
        internal static string d() { return string.Empty; }
        internal static string e() { return string.Empty; }
        internal static string f() { return string.Empty; }
        internal static string g() { return string.Empty; }
        internal static string h() { return string.Empty; }
        internal static string i() { return string.Empty; }
    }
}
