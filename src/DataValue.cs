using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Значение виртуальной машины с объявленным типом.
/// </summary>
internal abstract class DataValue
{
    Type declaredType;

    public Type GetDeclaredType()
    {
        return declaredType;
    }

    public void SetDeclaredType(Type value)
    {
        declaredType = value;
    }

    public abstract object GetBoxedValue();

    public abstract void AssignObject(object value);

    public abstract DataValue Duplicate();

    public abstract int Kind();

    public abstract DataValue AssignFrom(DataValue parent);
}

/// <summary>
/// Значение-ссылка (поле, элемент массива, свойство): само значение не хранит.
/// </summary>
internal abstract class FixedValue : DataValue
{
    public override object GetBoxedValue()
    {
        throw new InvalidOperationException();
    }

    public override void AssignObject(object value)
    {
        throw new InvalidOperationException();
    }
}

internal sealed class ByteValue : DataValue
{
    byte number;

    public byte GetByte() { return number; }

    public override object GetBoxedValue() { return number; }

    public override void AssignObject(object value) { number = Convert.ToByte(value); }

    public override DataValue Duplicate()
    {
        ByteValue result = new ByteValue();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 8; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class CharValue : DataValue
{
    char symbol;

    public override object GetBoxedValue() { return symbol; }

    public override void AssignObject(object value) { symbol = Convert.ToChar(value); }

    public override DataValue Duplicate()
    {
        CharValue result = new CharValue();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 6; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class StringValue : DataValue
{
    string text;

    public override object GetBoxedValue() { return text; }

    public override void AssignObject(object value) { text = (string)value; }

    public override DataValue Duplicate()
    {
        StringValue result = new StringValue();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 15; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class Int64Value : DataValue
{
    long number;

    public long GetInt64() { return number; }

    public override object GetBoxedValue() { return number; }

    public override void AssignObject(object value) { number = Convert.ToInt64(value); }

    public override DataValue Duplicate()
    {
        Int64Value result = new Int64Value();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 12; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class UInt64Value : DataValue
{
    ulong number;

    public ulong GetUInt64() { return number; }

    public override object GetBoxedValue() { return number; }

    public override void AssignObject(object value) { number = Convert.ToUInt64(value); }

    public override DataValue Duplicate()
    {
        UInt64Value result = new UInt64Value();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 3; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class UIntValue : DataValue
{
    uint number;

    public uint GetValue() { return number; }

    public override object GetBoxedValue() { return number; }

    public override void AssignObject(object value) { number = Convert.ToUInt32(value); }

    public override DataValue Duplicate()
    {
        UIntValue result = new UIntValue();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 18; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class UIntPtrValue : DataValue
{
    UIntPtr pointer;

    public UIntPtr GetUIntPtr() { return pointer; }

    public override object GetBoxedValue() { return pointer; }

    public override void AssignObject(object value) { pointer = (UIntPtr)value; }

    public override DataValue Duplicate()
    {
        UIntPtrValue result = new UIntPtrValue();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 21; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

internal sealed class FloatValue : DataValue
{
    float number;

    public float GetValue() { return number; }

    public override object GetBoxedValue() { return number; }

    public override void AssignObject(object value) { number = Convert.ToSingle(value); }

    public override DataValue Duplicate()
    {
        FloatValue result = new FloatValue();
        result.AssignFrom(this);
        return result;
    }

    public override int Kind() { return 19; }

    public override DataValue AssignFrom(DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        AssignObject(parent.GetBoxedValue());
        return this;
    }
}

/// <summary>
/// Ключ записи: идентификатор и вид.
/// </summary>
internal sealed class CompositeKey
{
    public readonly int Id;
    public readonly int Kind;

    public CompositeKey(int id, int kind)
    {
        Id = id;
        Kind = kind;
    }
}

/// <summary>
/// Узел записи (ссылка на запись набора).
/// </summary>
internal sealed class RecordNode
{
}

internal static class TypeMapper
{
    /// <summary>
    /// Тип значения для типа по ссылке.
    /// </summary>
    public static Type Resolve(Type type)
    {
        return type.IsByRef ? type.GetElementType() : type;
    }
}

internal static class ArrayComparer
{
    public static bool ArraysEqual(int[] left, int[] right)
    {
        if (left == right)
        {
            return true;
        }
        if (left == null || right == null || left.Length != right.Length)
        {
            return false;
        }
        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }
        return true;
    }
}

internal sealed partial class RecordSet
{
    private sealed class RecordEnumerator : IEnumerable<CompositeKey>
    {
        public RecordSet owner;

        public RecordEnumerator(int state)
        {
        }

        public IEnumerator<CompositeKey> GetEnumerator()
        {
            return owner.EnumerateKeys().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    private sealed partial class SortComparer
    {
        public int Compare(CompositeKey left, CompositeKey right)
        {
            return left.Id.CompareTo(right.Id);
        }
    }
}

internal sealed partial class ByteBuffer
{
    private static byte Pack(byte value, int index)
    {
        return (byte)(value + 1);
    }

    private static byte Unpack(byte value, int index)
    {
        return (byte)(value - 1);
    }
}
