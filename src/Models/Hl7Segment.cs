namespace JalriRel.Models;

/// <summary>
/// Represents a single parsed HL7 segment with indexed field access.
/// </summary>
public sealed class Hl7Segment
{
    private readonly string[] _fields;

    public string Name => _fields[0];

    public Hl7Segment(string raw)
    {
        // Index 0 becomes the segment name; no escape handling, so an escaped separator would
        // still split.
        _fields = raw.Split('|');
    }

    /// <summary>Returns the raw value of field at the given index (0 is the segment name).</summary>
    public string this[int index]
        => index < 0 || index >= _fields.Length ? string.Empty : _fields[index];

    /// <summary>Returns a component (^) within a field. Component index is 1-based.</summary>
    public string Component(int fieldIndex, int componentIndex)
    {
        var parts = this[fieldIndex].Split('^');
        // Component 1 of a field with no '^' is the whole field; outside 1..count gives an empty
        // string.
        return componentIndex < 1 || componentIndex > parts.Length ? string.Empty : parts[componentIndex - 1];
    }

    /// <summary>Returns a sub-component (&amp;) within a component. Component and sub-component indices are 1-based.</summary>
    public string SubComponent(int fieldIndex, int componentIndex, int subIndex)
    {
        var comp = Component(fieldIndex, componentIndex);
        var parts = comp.Split('&');
        return subIndex < 1 || subIndex > parts.Length ? string.Empty : parts[subIndex - 1];
    }

    /// <summary>
    /// Rejoins the split fields, so it rebuilds the input text exactly.
    /// </summary>
    public string Raw => string.Join("|", _fields);
    public int FieldCount => _fields.Length;
}
