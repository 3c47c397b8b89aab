/*
 * Wraps a MethodBase as a kind-2 DataValue; AssignFrom and Duplicate copy only the reference, and
 * AssignFrom accepts no other kind.
 */
using System;
using System.Reflection;

internal sealed class MethodValue : DataValue
{
	private MethodBase method;

	public MethodValue()
	{
	}

	public MethodBase GetMethod()
	{
		return this.method;
	}

	public void SetMethod(MethodBase value)
	{
		this.method = value;
	}

	public IntPtr GetMethodPointer()
	{
		// Gets the native entry point through the method's runtime handle, which IntPtrValue uses
		// for its kind-2 case; throws NullReferenceException when no method is set.
		return this.GetMethod().MethodHandle.GetFunctionPointer();
	}

	public override object GetBoxedValue()
	{
		return this.GetMethod();
	}

	public override void AssignObject(object value)
	{
		this.SetMethod((MethodBase)value);
	}

	public override int Kind()
	{
		return 2;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		int kind = source.Kind();
		if (kind == 2)
		{
			this.SetMethod(((MethodValue)(source)).GetMethod());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	public override DataValue Duplicate()
	{
		MethodValue copy = new MethodValue();
		copy.SetMethod(this.method);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}
}
