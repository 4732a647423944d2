namespace System.Runtime.CompilerServices
    {
    // This is needed so a BepInEx.AssemblyPublicizer assembly used by a plugin
    // can have its readonly and init-only fields set
    // https://docs.microsoft.com/en-us/dotnet/api/system.runtime.compilerservices.ignoresaccesschecksto
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
        {
        /// <summary>
        /// The assembly name is only read by the runtime from the attribute metadata, so the
        /// constructor does not need to store it.
        /// </summary>
        public IgnoresAccessChecksToAttribute( string assemblyName )
            {
            }
        }
    }
