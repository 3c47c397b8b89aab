/*
 * Holds a boxed value type, or null, as a kind-4 DataValue; the constructor and SetBoxed throw
 * ArgumentException for any reference-type object.
 */
using System;

internal sealed class StructValue : DataValue
{
	private object boxed;

	public StructValue(object value)
	{
		if (value != null && !(value is ValueType))
		{
			throw new ArgumentException();
		}
		this.boxed = value;
	}

	public object GetBoxed()
	{
		return this.boxed;
	}

	public void SetBoxed(object value)
	{
		if (value != null && !(value is ValueType))
		{
			throw new ArgumentException();
		}
		this.boxed = value;
	}

	public override object GetBoxedValue()
	{
		return this.GetBoxed();
	}

	public override void AssignObject(object value)
	{
		this.SetBoxed(value);
	}

	public override int Kind()
	{
		return 4;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		switch (source.Kind())
		{
			case 4:
				// With an existing box of a non-primitive, non-enum type and a compatible source,
				// every instance field is copied into the current box in place, so other holders
				// of that same box, such as a Duplicate, see the change; otherwise the box is
				// replaced.
				if (this.GetBoxed() != null)
				{
					object otherValue = ((StructValue)(source)).GetBoxed();
					Type type = this.GetBoxed().GetType();
					if (otherValue != null && !type.IsPrimitive && !type.IsEnum && type.IsAssignableFrom(otherValue.GetType()))
					{
						System.Reflection.FieldInfo[] fields = type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.SetField);
						foreach (System.Reflection.FieldInfo fieldInfo in fields)
						{
							fieldInfo.SetValue(this.GetBoxed(), fieldInfo.GetValue(otherValue));
						}
					}
					else
					{
						this.SetBoxed(otherValue);
					}
				}
				else
				{
					this.SetBoxed(((StructValue)(source)).GetBoxed());
				}
				return this;

			case 23:
				this.SetBoxed(((ObjectValue)(source)).GetValue());
				return this;
		}
		// Any other kind contributes its boxed value, e.g. an Int32Value gives a boxed int, while
		// an ArrayValue gives an array that SetBoxed rejects.
		this.SetBoxed(source.GetBoxedValue());
		return this;
	}

	public override DataValue Duplicate()
	{
		StructValue copy = new StructValue(this.boxed);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}
}
