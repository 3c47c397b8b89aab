/*
 * Holds a short as a kind-5 DataValue and narrows other values into it. AssignObject and
 * AssignFrom mostly use explicit casts, which in an unchecked context keep the low 16 bits of
 * integers and drop the fraction of floating values, while the Convert paths check the range and
 * throw OverflowException instead.
 */
using System;

internal sealed class Int16Value : DataValue
{
	private short number;

	public Int16Value()
	{
	}

	public short GetInt16()
	{
		return this.number;
	}

	public void SetInt16(short value)
	{
		this.number = value;
	}

	public override object GetBoxedValue()
	{
		return this.GetInt16();
	}

	public override void AssignObject(object value)
	{
		if (value is int)
		{
			// A boxed int is tested first; e.g. 70000 keeps its low 16 bits and becomes 4464.
			this.SetInt16((short)((int)value));
			return;
		}
		else
		{
			if (value is long)
			{
				this.SetInt16((short)((long)value));
				return;
			}
			else
			{
				if (value is ushort)
				{
					this.SetInt16((short)((ushort)value));
					return;
				}
				else
				{
					if (value is uint)
					{
						this.SetInt16((short)((uint)value));
						return;
					}
					else
					{
						if (value is ulong)
						{
							this.SetInt16((short)((ulong)value));
							return;
						}
						else
						{
							if (value is float)
							{
								this.SetInt16((short)((float)value));
								return;
							}
							else
							{
								if (value is double)
								{
									this.SetInt16((short)((double)value));
									return;
								}
								else
								{
									// Reached for short, byte, sbyte, bool, decimal, string and
									// other inputs; Convert returns 0 for null, rounds decimals
									// and throws OverflowException when the value does not fit.
									this.SetInt16(Convert.ToInt16(value));
									return;
								}
							}
						}
					}
				}
			}
		}
	}

	public override DataValue Duplicate()
	{
		Int16Value copy = new Int16Value();
		copy.SetInt16(this.number);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}

	public override int Kind()
	{
		return 5;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		switch (source.Kind())
		{
			case 1:
				// Convert.ToByte maps true to 1 and false to 0 before widening.
				this.SetInt16((short)Convert.ToByte(((BooleanValue)(source)).GetBool()));
				return this;

			case 8:
				this.SetInt16((short)((ByteValue)(source)).GetByte());
				return this;

			case 20:
				this.SetInt16((short)((SByteValue)(source)).GetValue());
				return this;

			case 5:
				this.SetInt16(((Int16Value)(source)).GetInt16());
				return this;

			case 10:
				this.SetInt16((short)((Int32Value)(source)).GetInt32());
				return this;

			case 12:
				this.SetInt16((short)((Int64Value)(source)).GetInt64());
				return this;

			case 13:
				// Enum values go through Convert, so an out-of-range value throws rather than
				// wrapping.
				this.SetInt16(Convert.ToInt16(((EnumValue)(source)).GetEnum()));
				return this;

			case 22:
				this.SetInt16((short)((UInt16Value)(source)).GetValue());
				return this;

			case 18:
				this.SetInt16((short)((UIntValue)(source)).GetValue());
				return this;

			case 3:
				this.SetInt16((short)((UInt64Value)(source)).GetUInt64());
				return this;

			case 16:
				this.SetInt16((short)((DoubleValue)(source)).GetValue());
				return this;

			case 19:
				this.SetInt16((short)((FloatValue)(source)).GetValue());
				return this;

			case 17:
				// The pointer is first converted to int, which throws OverflowException in a
				// 64-bit process for values outside the int range, and the int is then truncated
				// to short.
				this.SetInt16((short)(int)((IntPtrValue)(source)).GetIntPtr());
				return this;

			case 23:
				this.SetInt16(Convert.ToInt16(((ObjectValue)(source)).GetValue()));
				return this;

			default:
				throw new ArgumentOutOfRangeException();
		}

	}
}
