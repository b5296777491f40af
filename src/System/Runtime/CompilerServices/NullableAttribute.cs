namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Event |
        AttributeTargets.Field |
        AttributeTargets.GenericParameter |
        AttributeTargets.Parameter |
        AttributeTargets.Property |
        AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        // Holds the state of the annotation on the property, field or method type
        public readonly byte[] NullableFlags;

        // Constructs a new instance of the class given an 8-bit value.
        public NullableAttribute(byte value)
        {
            // A single flag applies to the whole type, including any nested type arguments.
            this.NullableFlags = new byte[] { value };
        }

        // Constructs a new instance of the class given an array of values.
        public NullableAttribute(byte[] value)
        {
            // The array holds one flag per type position, in order.
            this.NullableFlags = value;
        }
    }
}
