/*
 * Each CopyVolatile overload discards its argument, replaces it with a volatile read of one static
 * int and volatile-writes the result, narrowed to int, to another; ClearArray forwards to
 * Array.Clear.
 */
using System;
using System.Threading;

internal static class VolatileHelper
{
	private static int readSource;

	private static int writeSink;

	public static void CopyVolatile(ref byte value)
	{
		value = (byte)Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, (int)value);
	}

	public static void CopyVolatile(ref int value)
	{
		value = Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, value);
	}

	public static void CopyVolatile(ref long value)
	{
		value = Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, (int)value);
	}

	public static void CopyVolatile(ref char value)
	{
		value = (char)Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, (int)value);
	}

	public static void ClearArray(Array array, int index, int length)
	{
		Array.Clear(array, index, length);
	}

	public static void ClearArray(Array array)
	{
		// Clears GetLength(0) elements from index 0, which covers the whole array only when it has
		// one dimension.
		ClearArray(array, 0, array.GetLength(0));
	}
}
