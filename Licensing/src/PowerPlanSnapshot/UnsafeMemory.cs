/*
 * Reinterprets a reference of one type as another without copying, so a value's storage can be
 * read as a span or element of a different type.
 */
namespace PowerPlanSnapshot
{
	internal sealed class UnsafeMemory
	{
		internal static string[] Labels;
		
		internal static System.ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
		{
			// Length counts TTo elements from the start of buffer, and the caller must keep them
			// within buffer's storage.
			return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(in System.Runtime.CompilerServices.Unsafe.As<TFrom, TTo>(ref System.Runtime.CompilerServices.Unsafe.AsRef(in buffer)), length);
		}
		
		internal static ref TTo OffsetRef<TFrom, TTo>(ref TFrom source, int offset)
		{
			// Offset counts TTo-sized elements, not bytes.
			return ref System.Runtime.CompilerServices.Unsafe.Add(ref System.Runtime.CompilerServices.Unsafe.As<TFrom, TTo>(ref source), offset);
		}
		
		internal static ref TTo ReinterpretRef<TFrom, TTo>(ref TFrom source)
		{
			return ref System.Runtime.CompilerServices.Unsafe.As<TFrom, TTo>(ref source);
		}
	}
}
