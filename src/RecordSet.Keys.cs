/*
 * Uses reflection to yield each public instance field declared on RecordSet as a CompositeKey.
 */
using System.Collections.Generic;
using System.Reflection;

internal sealed partial class RecordSet
{
    private IEnumerable<CompositeKey> EnumerateKeys()
    {
        FieldInfo[] fields = typeof(RecordSet).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
        foreach (FieldInfo field in fields)
        {
            // The cast throws if a field's value is not a CompositeKey.
            yield return (CompositeKey)field.GetValue(this);
        }
    }
}
