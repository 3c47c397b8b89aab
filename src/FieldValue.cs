/*
 * Pairs a target object with a FieldInfo as a kind-9 FixedValue; AssignFrom, which accepts only
 * kind 9, and Duplicate copy both references, and neither of them reads or writes the field
 * itself.
 */
using System.Reflection;

internal sealed class FieldValue : FixedValue
{
	private object target;

	private FieldInfo field;

	public FieldValue()
	{
	}

	public object GetObject()
	{
		return this.target;
	}

	public void SetObject(object value)
	{
		this.target = value;
	}

	public FieldInfo GetFieldInfo()
	{
		return this.field;
	}

	public void SetFieldInfo(FieldInfo value)
	{
		this.field = value;
	}

	public override int Kind()
	{
		return 9;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		this.SetDeclaredType(source.GetDeclaredType());
		int kind = source.Kind();
		if (kind == 9)
		{
			this.SetObject(((FieldValue)(source)).GetObject());
			this.SetFieldInfo(((FieldValue)(source)).GetFieldInfo());
		}
		else
		{
			// Rejected only after the declared type has already been taken from the source.
			throw new System.ArgumentOutOfRangeException();
		}
		return this;
	}

	public override DataValue Duplicate()
	{
		FieldValue copy = new FieldValue();
		copy.SetObject(this.target);
		copy.SetFieldInfo(this.field);
		copy.SetDeclaredType(this.GetDeclaredType());
		return copy;
	}
}
