/*
 * Kind-11 FixedValue wrapping another DataValue; AssignFrom accepts only kind 11 and, like
 * Duplicate, copies the inner reference, so both wrappers share one inner value instead of cloning
 * it.
 */
using System;

internal sealed class VariantProperty : FixedValue
{
	private DataValue variant;

	public VariantProperty()
	{
	}

	public DataValue GetVariant()
	{
		return this.variant;
	}

	public void SetVariant(DataValue value)
	{
		this.variant = value;
	}

	public override int Kind()
	{
		return 11;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		int kind = source.Kind();
		if (kind == 11)
		{
			this.SetVariant(((VariantProperty)(source)).GetVariant());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	public override DataValue Duplicate()
	{
		VariantProperty copy = new VariantProperty();
		copy.SetVariant(this.GetVariant());
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}
}
