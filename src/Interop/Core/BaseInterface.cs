using System.Runtime.InteropServices;

namespace Interop.Core
{
    /// <summary>
    /// The engine's frame object: an IUnknown-based COM interface with no members of its own.
    /// </summary>
    [ComImport]
    [Guid("c013dac8-88fb-43e8-bb17-336c6c1f7a33")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface BaseInterface
    {
    }
}
