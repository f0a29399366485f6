/*
 * Assert throws a bare Exception on false; calls compile away unless ENABLE_ASSERTS is defined.
 */
using System;
using System.Diagnostics;

public class DebugUtils
{
	[Conditional("ENABLE_ASSERTS")]
	public static void Assert(bool condition)
	{
		if (!condition)
			throw new Exception();
	}
}
