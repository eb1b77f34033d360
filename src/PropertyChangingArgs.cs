/*
 * Carries a proposed property change to PropertyChangingEvent handlers; Cancel starts true,
 * meaning allowed, and a handler sets it false to block it.
 */
using System;

public class PropertyChangingArgs : EventArgs
{
    public string PropertyName { get; private set; }

    public object? Value { get; private set; }

    /// <summary>変更を許可するか？ 初期値は許可</summary>
    public bool Cancel { get; set; }

    public PropertyChangingArgs(string property, object? value)
    {
        PropertyName = property;
        Cancel = true;
        Value = value;
    }
}
