using System;

/// <summary>
/// Event data for structure element events.
/// </summary>
public sealed class ElementEventArgs : EventArgs
{
    /// <summary>
    /// The node's total count when the event was raised.
    /// </summary>
    private int _value;

    public ElementEventArgs(int value)
    {
        this._value = value;
    }

    public int GetPassedCount()
    {
        return this._value;
    }
}
