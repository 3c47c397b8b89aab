/*
 * Wraps an Array reference as a kind-14 DataValue that can be boxed, duplicated or assigned from
 * another value; Duplicate and AssignFrom pass the same array reference along instead of copying
 * its elements.
 */
using System;

internal sealed class ArrayValue : DataValue
{
	private Array array;

	public ArrayValue()
	{
	}

	public Array GetArray()
	{
		return this.array;
	}

	public void SetArray(Array value)
	{
		this.array = value;
	}

	public override object GetBoxedValue()
	{
		return this.GetArray();
	}

	public override void AssignObject(object value)
	{
		this.SetArray((Array)value);
	}

	public override DataValue Duplicate()
	{
		ArrayValue copy = new ArrayValue();
		copy.SetArray(this.array);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}

	public override int Kind()
	{
		return 14;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		switch (source.Kind())
		{
			case 14:
				this.SetArray(((ArrayValue)(source)).GetArray());
				return this;

			case 23:
				// The wrapped object is cast to Array, so null passes through and a non-array
				// object throws InvalidCastException.
				this.SetArray((Array)((ObjectValue)(source)).GetValue());
				return this;

			default:
				throw new ArgumentOutOfRangeException();
		}

	}
}
