namespace System.Runtime.CompilerServices
{
    // The compiler's marker for a module initializer (StandIn.SetUp), which .NET Framework 4.8 does not ship.
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
