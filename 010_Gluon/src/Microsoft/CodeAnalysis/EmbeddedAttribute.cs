/*
 * Declares an empty sealed attribute type in the Microsoft.CodeAnalysis namespace.
 */
namespace Microsoft.CodeAnalysis // https://stackoverflow.com/questions/62734287/use-records-but-lower-language-version/63072278#63072278
{
    sealed class EmbeddedAttribute : System.Attribute { }
}
