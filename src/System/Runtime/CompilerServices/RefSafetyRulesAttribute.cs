namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        // Holds the current version of the "safe ref fields" language feature
        public readonly int Version;

        // Constructs a new instance of the class given an integer version.
        public RefSafetyRulesAttribute(int version)
        {
            // The version of the ref safety rules this module was built under.
            this.Version = version;
        }
    }
}
