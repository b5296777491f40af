namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Delegate |
        AttributeTargets.Interface |
        AttributeTargets.Method |
        AttributeTargets.Struct,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        // Holds the state of the annotation scoped to the method
        public readonly byte Flag;

        // Constructs a new instance of the class given an 8-bit value
        public NullableContextAttribute(byte value)
        {
            // Sets the default nullability for members that carry no NullableAttribute of their
            // own.
            this.Flag = value;
        }
    }
}
