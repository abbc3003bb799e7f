// Attributes the compiler expects to find in the assembly.
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Carries no data, and with no usage attribute it may mark any target, once each.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Readonly, so the number given to the constructor stays fixed for the attribute's
        /// lifetime.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
