using System;

/// <summary>
/// ushort
/// </summary>
internal sealed class UInt16Value : DataValue
{

    #region Fields

    ushort number;

    #endregion

    #region Constructors

    public UInt16Value()
    {

    }

    #endregion

    #region Methods

    public ushort GetValue()
    {
        return number;
    }

    public void SetValue (ushort value)
    {
        number = value;
    }

    #endregion

    #region Projekt

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetBoxedValue ()
    {
        return GetValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void AssignObject (object value)
    {
        if (value is short)
        {
            SetValue((ushort)(short)value);
            return;
        }
        if (value is int)
        {
            SetValue((ushort)(int)value);
            return;
        }
        if (value is long)
        {
            SetValue((ushort)(long)value);
            return;
        }
        if (value is uint)
        {
            SetValue((ushort)(uint)value);
            return;
        }
        if (value is ulong)
        {
            SetValue((ushort)(ulong)value);
            return;
        }
        if (value is float)
        {
            SetValue((ushort)(float)value);
            return;
        }
        if (value is double)
        {
            SetValue((ushort)(double)value);
            return;
        }
        SetValue(Convert.ToUInt16(value));
    }

    public override DataValue Duplicate ()
    {
        UInt16Value result = new UInt16Value();
        result.SetValue(GetValue());
        result.SetDeclaredType(GetDeclaredType());
        return result;
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override int Kind ()
    {
        return 22;
    }

    public override DataValue AssignFrom (DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        switch (parent.Kind ())
        {
        case 1:
            SetValue((ushort)Convert.ToByte(((BooleanValue)parent).GetBool()));
            break;
        
        case 8:
            SetValue((ushort)((ByteValue)parent).GetByte());
            break;
        
        case 5:
            SetValue((ushort)((Int16Value)parent).GetInt16());
            break;
        
        case 10:
            SetValue((ushort)((Int32Value)parent).GetInt32());
            break;
        
        case 20:
            SetValue((ushort)((SByteValue)parent).GetValue());
            break;
        
        case 22:
            SetValue(((UInt16Value)parent).GetValue());
            break;
        
        case 18:
            SetValue((ushort)((UIntValue)parent).GetValue());
            break;
        
        case 12:
            SetValue((ushort)((Int64Value)parent).GetInt64());
            break;
        
        case 3:
            SetValue((ushort)((UInt64Value)parent).GetUInt64());
            break;
        
        case 13:
            SetValue(Convert.ToUInt16((object)((EnumValue)parent).GetEnum ()));
            break;
        
        case 23:
            SetValue(Convert.ToUInt16(((ObjectValue)parent).GetValue()));
            break;
        
        case 17:
            SetValue((ushort)(int)((IntPtrValue)parent).GetIntPtr());
            break;
        
        case 21:
            SetValue((ushort)(uint)((UIntPtrValue)parent).GetUIntPtr());
            break;
        
        case 19:
            SetValue((ushort)((FloatValue)parent).GetValue());
            break;
        
        case 16:
            SetValue((ushort)((DoubleValue)parent).GetValue());
            break;
        
        default:
            throw new ArgumentOutOfRangeException();
        }
        
        return this;
    }

    #endregion
}
