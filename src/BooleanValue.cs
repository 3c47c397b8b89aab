/*
 * Holds a bool as a kind-1 DataValue and converts other values into it; AssignObject and most
 * AssignFrom cases go through Convert.ToBoolean, so any nonzero number becomes true and zero
 * becomes false, e.g. an Int32Value of 5 gives true.
 */
using System;

internal sealed class BooleanValue : DataValue
{
	private bool flag;

	public BooleanValue()
	{
	}

	public bool GetBool()
	{
		return this.flag;
	}

	public void SetBool(bool value)
	{
		this.flag = value;
	}

	public override object GetBoxedValue()
	{
		return this.GetBool();
	}

	public override void AssignObject(object value)
	{
		this.SetBool(Convert.ToBoolean(value));
	}

	public override int Kind()
	{
		return 1;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		// The declared type is taken from the source before the kind is checked, so it changes
		// even when the call then throws.
		this.SetDeclaredType(source.GetDeclaredType());
		switch (source.Kind())
		{
			case 1:
				this.SetBool(((BooleanValue)(source)).GetBool());
				return this;

			case 10:
				this.SetBool(Convert.ToBoolean(((Int32Value)(source)).GetInt32()));
				return this;

			case 12:
				this.SetBool(Convert.ToBoolean(((Int64Value)(source)).GetInt64()));
				return this;

			case 5:
				this.SetBool(Convert.ToBoolean(((Int16Value)(source)).GetInt16()));
				return this;

			case 18:
				this.SetBool(Convert.ToBoolean(((UIntValue)(source)).GetValue()));
				return this;

			case 3:
				this.SetBool(Convert.ToBoolean(((UInt64Value)(source)).GetUInt64()));
				return this;

			case 22:
				this.SetBool(Convert.ToBoolean(((UInt16Value)(source)).GetValue()));
				return this;

			case 17:
				// The pointer is widened to long first because Convert.ToBoolean has no IntPtr
				// overload; a zero pointer gives false.
				this.SetBool(Convert.ToBoolean((long)((IntPtrValue)(source)).GetIntPtr()));
				return this;

			case 21:
				this.SetBool(Convert.ToBoolean((ulong)((UIntPtrValue)(source)).GetUIntPtr()));
				return this;

			case 23:
				// Convert.ToBoolean on an object returns false for null and parses strings such as
				// "True"; objects it cannot convert make it throw.
				this.SetBool(Convert.ToBoolean(((ObjectValue)(source)).GetValue()));
				return this;

			case 20:
				this.SetBool(Convert.ToBoolean(((SByteValue)(source)).GetValue()));
				return this;

			case 8:
				this.SetBool(Convert.ToBoolean(((ByteValue)(source)).GetByte()));
				return this;

			case 13:
				this.SetBool(Convert.ToBoolean(((EnumValue)(source)).GetEnum()));
				return this;

			default:
				// Kinds not listed, including the double and float kinds 16 and 19, are rejected
				// here.
				throw new System.ArgumentOutOfRangeException();
		}

	}

	public override DataValue Duplicate()
	{
		BooleanValue copy = new BooleanValue();
		copy.SetBool(this.flag);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}
}
