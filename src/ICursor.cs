/// <summary>
/// Declares a cursor that advances, returns its current object as untyped, and resets.
/// </summary>
internal interface ICursor
{
    bool Advance();

    object GetCurrent();

    void Reset();
}
