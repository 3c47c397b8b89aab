/*
 * Holds a pointer-sized integer as a kind-17 DataValue and converts integer, floating, enum,
 * object and method values into it; the kind-2 case stores the native entry point of a
 * MethodValue's method.
 */
using System;

internal sealed class IntPtrValue : DataValue
{
	private IntPtr pointer;

	public IntPtrValue()
	{
	}

	public IntPtr GetIntPtr()
	{
		return this.pointer;
	}

	public void SetIntPtr(IntPtr value)
	{
		this.pointer = value;
	}

	public override DataValue Duplicate()
	{
		IntPtrValue copy = new IntPtrValue();
		copy.SetIntPtr(this.pointer);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}

	public override object GetBoxedValue()
	{
		return this.GetIntPtr();
	}

	public override void AssignObject(object value)
	{
		// This is an unboxing cast: only a boxed IntPtr is accepted, any other type throws
		// InvalidCastException and null throws NullReferenceException.
		this.SetIntPtr((IntPtr)value);
	}

	public override int Kind()
	{
		return 17;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		int kind = source.Kind();
		switch (kind)
		{
			case 17:
				this.SetIntPtr(((IntPtrValue)(source)).GetIntPtr());
				return this;

			case 8:
				this.SetIntPtr((IntPtr)((ByteValue)(source)).GetByte());
				return this;

			case 10:
				this.SetIntPtr((IntPtr)((Int32Value)(source)).GetInt32());
				return this;

			case 20:
				this.SetIntPtr((IntPtr)((SByteValue)(source)).GetValue());
				return this;

			case 22:
				this.SetIntPtr((IntPtr)((UInt16Value)(source)).GetValue());
				return this;

			case 18:
				this.SetIntPtr((IntPtr)((UIntValue)(source)).GetValue());
				return this;

			case 12:
				// Converting a long to IntPtr throws OverflowException in a 32-bit process when
				// the value does not fit.
				this.SetIntPtr((IntPtr)((Int64Value)(source)).GetInt64());
				return this;

			case 3:
				this.SetIntPtr((IntPtr)((UInt64Value)(source)).GetUInt64());
				return this;

			case 16:
				this.SetIntPtr((IntPtr)((DoubleValue)(source)).GetValue());
				return this;

			case 23:
				this.SetIntPtr((IntPtr)((ObjectValue)(source)).GetValue());
				return this;

			case 19:
				this.SetIntPtr((IntPtr)((FloatValue)(source)).GetValue());
				return this;

			case 13:
				// The enum is widened to long through Convert and then wrapped; the IntPtr
				// constructor follows the same 32-bit overflow rule.
				this.SetIntPtr(new IntPtr(Convert.ToInt64(((EnumValue)(source)).GetEnum())));
				return this;

			case 2:
				MethodValue methodValue = (MethodValue)(source);
				this.SetIntPtr(methodValue.GetMethodPointer());
				return this;


			case 5:
				this.SetIntPtr((IntPtr)((Int16Value)(source)).GetInt16());
				return this;
		}
		// Bool and UIntPtr sources, kinds 1 and 21, have no case and end here.
		throw new ArgumentOutOfRangeException();
	}
}
