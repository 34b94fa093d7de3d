/*
 * Declares an empty attribute that can be applied only to classes.
 */
namespace Microsoft.CodeAnalysis
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class)]
    sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
