using System;
using System.Runtime.InteropServices;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.Interop
{
    /// <summary>
    /// Reaches the CAD system's objects: the one behind a pointer that the platform hands, and new ones of its classes.
    /// </summary>
    internal static class AnsCommonInterop
    {
        /// <summary>
        /// Gets the object that a pointer from the platform (a handle to the object) refers to.
        /// </summary>
        public static T GetComObject<T>(IntPtr pointer) where T : class =>
            GCHandle.FromIntPtr(pointer).Target as T ?? throw new InvalidOperationException($"The pointer does not refer to a {typeof(T).Name}.");

        /// <summary>
        /// Creates an object of one of the CAD system's classes.
        /// </summary>
        public static T CreateComObject<T>() where T : new() => new();
    }
}
