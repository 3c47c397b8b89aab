using System;

/// <summary>
/// sbyte.
/// </summary>
internal sealed class SByteValue : DataValue
{

    #region Fields

    sbyte number;

    #endregion

    #region Constructors

    public SByteValue()
    {

    }

    #endregion

    #region Methods

    public sbyte GetValue()
    {
        return number;
    }

    public void SetValue(sbyte value)
    {
        number = value;
    }

    #endregion

    #region Overrides

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetBoxedValue ()
    {
        return GetValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void AssignObject (object value)
    {
        if (value is byte) {
            SetValue((sbyte)(byte)value);
            return;
        }

        if (value is short) {
            SetValue((sbyte)(short)value);
            return;
        }

        if (value is int) {
            SetValue((sbyte)(int)value);
            return;
        }

        if (value is long) {
            SetValue((sbyte)(long)value);
            return;
        }

        if (value is ushort) {
            SetValue((sbyte)(ushort)value);
            return;
        }

        if (value is uint) {
            SetValue((sbyte)(uint)value);
            return;
        }

        if (value is ulong) {
            SetValue((sbyte)(ulong)value);
            return;
        }

        if (value is float) {
            SetValue((sbyte)(float)value);
            return;
        }

        if (value is double) {
            SetValue((sbyte)(double)value);
            return;
        }

        SetValue(Convert.ToSByte(value));
    }

    public override DataValue Duplicate()
    {
        SByteValue result = new SByteValue();
        result.SetValue(GetValue());
        result.SetDeclaredType(GetDeclaredType());
        return result;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override int Kind ()
    {
        return 20;
    }

    public override DataValue AssignFrom (DataValue parent) {
        SetDeclaredType(parent.GetDeclaredType());
        switch(parent.Kind ()) {
        case 1:
            SetValue(Convert.ToSByte(((BooleanValue)parent).GetBool()));
            break;
        
        case 20:
            SetValue(((SByteValue)parent).GetValue());
            break;
        
        case 13:
            SetValue(Convert.ToSByte((object)((EnumValue)parent).GetEnum ()));
            break;
        
        case 8:
            SetValue((sbyte)((ByteValue)parent).GetByte());
            break;
        
        case 5:
            SetValue((sbyte)((Int16Value)parent).GetInt16());
            break;
        
        case 10:
            SetValue((sbyte)((Int32Value)parent).GetInt32());
            break;
        
        case 22:
            SetValue((sbyte)((UInt16Value)parent).GetValue());
            break;
        
        case 18:
            SetValue((sbyte)((UIntValue)parent).GetValue());
            break;
        
        case 12:
            SetValue((sbyte)((Int64Value)parent).GetInt64());
            break;
        
        case 3:
            SetValue((sbyte)((UInt64Value)parent).GetUInt64());
            break;
        
        case 23:
            SetValue(Convert.ToSByte(((ObjectValue)parent).GetValue()));
            break;
        
        case 17:
            SetValue((sbyte)(int)((IntPtrValue)parent).GetIntPtr());
            break;
        
        case 19:
            SetValue((sbyte)((FloatValue)parent).GetValue());
            break;
        
        case 16:
            SetValue((sbyte)((DoubleValue)parent).GetValue());
            break;
        
        default:
            throw new ArgumentOutOfRangeException();
        }
        
        return this;
    }

    #endregion
}
