using System;

/// <summary>
/// Event data for structure element events.
/// </summary>
public sealed class ElementEventArgs : EventArgs
{
    /// <summary>
    /// This stays zero, since nothing in this type assigns it.
    /// </summary>
    private int _value;
}
