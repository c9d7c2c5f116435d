namespace System.Runtime.CompilerServices // https://stackoverflow.com/questions/64749385/predefined-type-system-runtime-compilerservices-isreadonlyattribute-is-not-defi
{
    using System.ComponentModel;
    /// <summary>Reserved to be used by the compiler for tracking metadata.
    /// This class should not be used by developers in source code.</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class IsReadOnlyAttribute : Attribute
    { }
}
