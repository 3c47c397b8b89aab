/*
 * Holds an int as a kind-10 DataValue. AssignObject casts long, unsigned and floating inputs
 * directly and sends every other type, including int itself, through Convert.ToInt32; AssignFrom
 * mixes the same cast and Convert styles per source kind.
 */
using System;

internal sealed class Int32Value : DataValue
{
	private int number;

	public Int32Value()
	{
	}

	public int GetInt32()
	{
		return this.number;
	}

	public void SetInt32(int value)
	{
		this.number = value;
	}

	public override object GetBoxedValue()
	{
		return this.GetInt32();
	}

	public override void AssignObject(object value)
	{
		if (value is long)
		{
			this.SetInt32((int)((long)value));
			return;
		}
		else
		{
			if (value is ushort)
			{
				this.SetInt32((int)((ushort)value));
				return;
			}
			else
			{
				if (value is uint)
				{
					this.SetInt32((int)((uint)value));
					return;
				}
				else
				{
					if (value is ulong)
					{
						this.SetInt32((int)((ulong)value));
						return;
					}
					else
					{
						if (value is float)
						{
							// Float and double casts truncate toward zero, e.g. 2.9 becomes 2 and
							// -2.9 becomes -2.
							this.SetInt32((int)((float)value));
							return;
						}
						else
						{
							if (value is double)
							{
								this.SetInt32((int)((double)value));
								return;
							}
							else
							{
								// A boxed int arrives here and is returned unchanged; null gives
								// 0.
								this.SetInt32(Convert.ToInt32(value));
								return;
							}
						}
					}
				}
			}
		}
	}

	public override DataValue Duplicate()
	{
		Int32Value copy = new Int32Value();
		copy.SetInt32(this.number);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}

	public override int Kind()
	{
		return 10;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		switch (source.Kind())
		{
			case 1:
				// true becomes 1 and false becomes 0.
				this.SetInt32((int)Convert.ToByte(((BooleanValue)(source)).GetBool()));
				return this;

			case 8:
				this.SetInt32((int)((ByteValue)(source)).GetByte());
				return this;

			case 5:
				this.SetInt32((int)((Int16Value)(source)).GetInt16());
				return this;

			case 10:
				this.SetInt32(((Int32Value)(source)).GetInt32());
				return this;

			case 20:
				this.SetInt32((int)((SByteValue)(source)).GetValue());
				return this;

			case 22:
				this.SetInt32((int)((UInt16Value)(source)).GetValue());
				return this;

			case 12:
				// Convert.ToInt32 throws OverflowException for a long outside the int range,
				// whereas the UInt64 case below casts and wraps, e.g. 5000000000 becomes 705032704
				// there.
				this.SetInt32(Convert.ToInt32(((Int64Value)(source)).GetInt64()));
				return this;

			case 13:
				this.SetInt32(Convert.ToInt32(((EnumValue)(source)).GetEnum()));
				return this;

			case 23:
				this.SetInt32(Convert.ToInt32(((ObjectValue)(source)).GetValue()));
				return this;

			case 17:
				this.SetInt32((int)((IntPtrValue)(source)).GetIntPtr());
				return this;

			case 21:
				// The unsigned value is reinterpreted as int, so 4294967295 becomes -1 in an
				// unchecked context.
				this.SetInt32((int)(uint)((UIntPtrValue)(source)).GetUIntPtr());
				return this;

			case 19:
				this.SetInt32((int)((FloatValue)(source)).GetValue());
				return this;

			case 16:
				this.SetInt32((int)((DoubleValue)(source)).GetValue());
				return this;

			case 3:
				this.SetInt32((int)((UInt64Value)(source)).GetUInt64());
				return this;

			case 18:
				this.SetInt32((int)((UIntValue)(source)).GetValue());
				return this;
		}
		// Reached only for kinds without a case above, such as 2 or 14.
		throw new ArgumentOutOfRangeException();
	}
}
