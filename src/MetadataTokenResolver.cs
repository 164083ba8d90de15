/*
 * Resolves integer metadata tokens into runtime type and field handles against one module of the
 * assembly that declares MetadataTokenResolver. The static Module field is computed once, when the
 * type initializes, and both resolvers read it. GetTypeFromHandle turns a type handle back into a
 * Type, which is how Module is first reached. Every member carries NoInlining, so each stays a
 * separate call. ReturnsTrue and ReturnsFalse return fixed constants.
 */
namespace ObfuscatorRuntime.Metadata 
{
    internal class MetadataTokenResolver   
    {
        /// <summary>
        /// GetModules()[0] takes the first module only, so any token passed to ResolveTypeHandle or
        /// ResolveFieldHandle must come from that module's metadata.
        /// </summary>
        internal static System.ModuleHandle Module = GetTypeFromHandle(typeof(MetadataTokenResolver).TypeHandle).Assembly.GetModules()[0].ModuleHandle;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ReturnsTrue() { return true; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ReturnsFalse() { return false; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public MetadataTokenResolver()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static System.RuntimeTypeHandle ResolveTypeHandle(int token) { return Module.GetRuntimeTypeHandleFromMetadataToken(token);}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static System.RuntimeFieldHandle ResolveFieldHandle(int token) { return Module.GetRuntimeFieldHandleFromMetadataToken(token);}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static System.Type GetTypeFromHandle(System.RuntimeTypeHandle handle)
        {
            return System.Type.GetTypeFromHandle(handle);
        }
    }
}
