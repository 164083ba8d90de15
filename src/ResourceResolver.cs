/*
 * Adds manifest-resource lookup for the assembly that declares MetadataTokenResolver by merging in
 * names from a second assembly held in resourceAssembly. Two entry points share the static fields
 * resourceNames, resourceAssembly and loaded. GetManifestResourceNames is called directly.
 * OnResourceResolve runs after Register subscribes it to AppDomain.ResourceResolve. Each entry
 * point calls LoadResources while loaded is false, so that call comes before any read of the
 * shared fields. The other static members are object-typed wrappers over Assembly, Stream and
 * BinaryReader calls, plus Decode and Convert, which cast to byte[] and forward to the nested
 * Codec.
 */
namespace ObfuscatorRuntime.Resources
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows.Forms;
    using zenrelin.S7Simulator;
    using ObfuscatorRuntime.Initialization;
    using ObfuscatorRuntime.Metadata;
    using ObfuscatorRuntime;

    internal partial class ResourceResolver   
    {
        /// <summary>
        /// Nested helper set. Its members are static, and the outer Decode and Convert wrappers
        /// reach it. Its public constructor has an empty body.
        /// </summary>
        internal class Codec
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe uint Checksum(void* data, uint length)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe void WriteValue(uint value, void* target, uint length)
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe bool CompareMemory(void* first, void* second, uint length)
            {
                return true;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe bool CompareString(void* data, string text)
            {
                return true;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe void FillMemory(void* target, byte value, uint length)
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe void CopyMemory(void* target, void* source, uint length)
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe void WriteString(void* target, string text)
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static unsafe void CopyBytes(byte* target, byte* source, uint length)
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static uint ProcessBlock(byte[] data, uint offset, dde9wksVEKdElHkEKH state)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static uint ComputeLength(byte[] data)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static uint ReadUInt32(byte[] data, uint offset)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static uint CompareRange(byte[] first, uint firstOffset, byte[] second, uint secondOffset)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static uint FindPattern(byte[] data, uint offset, byte[] pattern)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static byte[] ReadSource(string path)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static byte[] LoadFromFile(string path)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static byte[] LoadFromResource(string name)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static byte[] Encode(byte[] data)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static byte[] Decode(byte[] data)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static object Convert(byte[] data)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static byte[] Slice(byte[] data, uint offset, uint length)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static byte[] SliceFrom(byte[] data, uint offset)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public Codec()
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static object NewByteArray(int length)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static uint ArrayLength(object array)
            {
                return 0;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static void InitializeArray(object array, RuntimeFieldHandle field)
            {
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static object OpenFile(object path, FileMode mode, FileAccess access, FileShare share)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static object GetLocation(object assembly)
            {
                return null;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static uint ToUInt32(int value) { return 0; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static object GetString(object encoding, uint offset, uint length) { return null; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static Type GetTypeFromHandle(RuntimeTypeHandle handle) { return null; }

            /// <summary>
            /// Runs Startup.Run once, before the first use of any Codec member, so that call comes
            /// before every decode or convert.
            /// </summary>
            static Codec()
            {
                ObfuscatorRuntime.Startup.Run();
            }
        }

        /// <summary>
        /// Names that OnResourceResolve checks for a match. While the array stays empty, that
        /// handler finds no match and returns null for every request.
        /// </summary>
        private static string[] resourceNames = new string[]{};

        /// <summary>
        /// Typed as object. Both lookups cast it to Assembly before use, so it must hold an
        /// Assembly by the time either one reads it.
        /// </summary>
        private static object resourceAssembly = null;

        /// <summary>
        /// Both lookups check this flag, and each one runs LoadResources first while it is false.
        /// </summary>
        private static bool loaded = false;

        /// <summary>
        /// Returns the names of the resources an assembly embeds. Only the assembly that declares
        /// MetadataTokenResolver also gets the names from resourceAssembly. Any other assembly gets
        /// its own list unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string[] GetManifestResourceNames(Assembly assembly)
        {
            // This identity test picks the merge path. An assembly that fails it skips
            // LoadResources entirely.
            if (assembly == typeof(ObfuscatorRuntime.Metadata.MetadataTokenResolver).Assembly)
            {
                if (!loaded)
                {
                    // This runs on every call while loaded is false, not only on the first call.
                    LoadResources();
                }

                // Own names are added first, then the second assembly's names. For example,
                // ["a.resources"] plus ["b.resources"] gives ["a.resources", "b.resources"]. A
                // name present in both assemblies appears twice, because List.AddRange keeps
                // duplicates.
                var list = new List<string>();

                list.AddRange(assembly.GetManifestResourceNames());
                list.AddRange(((System.Reflection.Assembly)resourceAssembly).GetManifestResourceNames());

                // The result is a new array on each call, so a caller that changes it does not
                // affect later results.
                return list.ToArray();
            }

            // The pass-through path, identical to calling Assembly.GetManifestResourceNames
            // directly.
            return assembly.GetManifestResourceNames();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (!loaded)
            {
                LoadResources();
            }

            // args.Name holds the resource name that was requested and not found.
            var name = args.Name;

            // A linear scan that stops at the first match. The == operator on strings is ordinal
            // and case-sensitive, so "Data.bin" does not match "data.bin".
            for (var i = 0; i < resourceNames.Length; i++)
            {
                if (resourceNames[i] == name)
                {
                    // Every matching name maps to the same single assembly.
                    return (Assembly)resourceAssembly;
                }
            }

            // No match: the runtime treats the resource as missing, just as it would without the
            // handler.
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ResourceResolver()
        {
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
        }

        /// <summary>
        /// Guards Register, so the handler is subscribed at most once through that method.
        /// </summary>
        private static bool registered = false;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            if (!registered)
            {
                // The flag is set before the instance is built, so every later call skips the body
                // and adds no handler.
                registered = true;
                new ResourceResolver();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static Type GetTypeFromHandle(RuntimeTypeHandle handle) { return Type.GetTypeFromHandle(handle);}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetResourceStream(object assembly, object name) { return ((System.Reflection.Assembly)assembly).GetManifestResourceStream((String)name); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetBaseStream(object reader) { return ((System.IO.BinaryReader)reader).BaseStream; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetPosition(object stream, long position) { ((System.IO.Stream)stream).Position = position; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long GetLength(object stream) { return ((System.IO.Stream)stream).Length;}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ReadBytes(object reader, int count) { return ((System.IO.BinaryReader)reader).ReadBytes(count); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object Decode(object data) { return Codec.Decode((byte[])data); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object Convert(object data) { return Codec.Convert((byte[])data); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetResourceNames(object assembly) { return ((System.Reflection.Assembly)assembly).GetManifestResourceNames();}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ReturnsTrue() { return true; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ReturnsFalse() { return false; }
    }
}
