/*
 * Declares the internal attribute types the C# compiler uses to record nullable reference
 * annotations. NullableAttribute holds one flag byte per annotated position. Its single-byte
 * constructor wraps that flag in a one-element array, so readers always see an array.
 * NullableContextAttribute holds one default flag for a whole type or method.
 */
namespace System.Runtime.CompilerServices
{
// ReSharper disable All

    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class | global::System.AttributeTargets.Property |
        global::System.AttributeTargets.Field |
        global::System.AttributeTargets.Event | global::System.AttributeTargets.Parameter |
        global::System.AttributeTargets.ReturnValue |
        global::System.AttributeTargets.GenericParameter, AllowMultiple = false,
        Inherited = false)]
    internal sealed class
        NullableAttribute : Attribute
    {
        /// <summary>
        /// By the compiler's convention, 0 means oblivious, 1 means not null and 2 means nullable;
        /// the array form covers nested type arguments in order.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            NullableFlags = new byte[] {flag};
        }

        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Class | 
                                   global::System.AttributeTargets.Struct |
        global::System.AttributeTargets.Method | global::System.AttributeTargets.Interface |
        global::System.AttributeTargets.Delegate, AllowMultiple = false,
        Inherited = false)]
    internal sealed class
        NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default nullability for members that carry no NullableAttribute of their own.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            this.Flag = flag;
        }
    }
}
