/*
 * Supports marshalling managed strings and native pointers to unmanaged memory through holder
 * objects that release that memory on Dispose. marshal_context keeps a list of such holders. When
 * it is disposed, it disposes each list entry that implements IDisposable and skips the rest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr
{
namespace interop
{

internal class context_node_base
{
	public static bool _Needs_Context = true;
}

internal class marshal_context : IDisposable
{
	/// <summary>
	/// Entries are disposed in list order; the list itself is not cleared after cleanup.
	/// </summary>
	internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

	public marshal_context()
	{
	}

	private void Cleanup()
	{
		foreach (object node in _clean_up_list)
		{
			IDisposable disposable = node as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			Cleanup();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class NativePointerHolder : context_node_base, IDisposable
{
	private unsafe sbyte* _ptr;

	private unsafe void Cleanup()
	{
		NativeMethods.Free(_ptr);
	}

	protected virtual void Dispose(bool disposing)
	{
		Cleanup();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class HGlobalStringHolder : context_node_base, IDisposable
{
	private IntPtr _ip;

	/// <summary>
	/// Copies the string to unmanaged UTF-16 memory and writes its address into the caller's slot;
	/// that address is valid only until this holder is disposed.
	/// </summary>
	public unsafe HGlobalStringHolder(char** _to_object, string _from_object)
	{
		_ip = Marshal.StringToHGlobalUni(_from_object);
		*_to_object = (char*)_ip.ToPointer();
	}

	private void Cleanup()
	{
		if (_ip != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(_ip);
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		Cleanup();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}

}  // namespace interop
}  // namespace msclr
