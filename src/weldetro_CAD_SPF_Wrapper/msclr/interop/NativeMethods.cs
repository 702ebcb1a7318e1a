using System;
using System.Runtime.InteropServices;

namespace msclr
{
namespace interop
{

internal static class NativeMethods
{
	/// <summary>
	/// frees native memory allocated from the global heap; a null pointer is left alone
	/// </summary>
	public static unsafe void Free(void* ptr)
	{
		// Pass only memory from the global heap, and each block once.
		Marshal.FreeHGlobal((IntPtr)ptr);
	}
}

}  // namespace interop
}  // namespace msclr
