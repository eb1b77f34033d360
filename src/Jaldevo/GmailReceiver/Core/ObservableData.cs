/*
 * Base for objects that announce property changes: a setter calls SetField, which skips equal
 * values, lets PropertyChangingEvent handlers veto, stores the value and only then raises
 * PropertyChanged. Clone returns a shallow copy that starts with no subscribers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Jaldevo.GmailReceiver.Core;

public class ObservableData : INotifyPropertyChanged, ICloneable
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<PropertyChangingArgs>? PropertyChangingEvent;

    /// <summary>値の通知付き</summary>
    /// <param name="field">比較対象と格納位置</param>
    /// <param name="value">新しい値</param>
    /// <param name="setForce">比較せず強制的に更新するか</param>
    /// <param name="propertyName">プロパティ名(未指定では呼出し元の名前)</param>
    /// <returns>値が更新されたなら true</returns>
    protected virtual bool SetField<T>(ref T field, T value, bool setForce=false, [CallerMemberName] string? propertyName=null)
    {
        // Uses default equality, so writing 5 over 5 returns false and raises neither event;
        // setForce skips only this comparison, not the veto.
        if (!setForce && EqualityComparer<T>.Default.Equals(field, value)) return false;
        if (!RaisePropertyChangingEvent(propertyName!, value)) return false;

        field = value!;
        RaisePropertyChanged(propertyName!);
        return true;
    }

    /// <summary>Clone Object</summary>
    public virtual object Clone()
    {
        // MemberwiseClone copies the delegate fields too, so they are cleared; otherwise the
        // original's subscribers would hear the copy's changes.
        var copy = (ObservableData)this.MemberwiseClone();
        copy.PropertyChanged = null;
        copy.PropertyChangingEvent = null;
        return copy;
    }

    /// <summary>プロパティ変更を通知(PropertyChanged)</summary>
    [Obsolete("use RaisePropertyChanged")]
    protected void RaisePropertyChangedEvent(string property) =>
        RaisePropertyChanged(property);

    /// <summary>プロパティ変更を通知(PropertyChanged)</summary>
    protected void RaisePropertyChanged(string property)
    {
        var ev = PropertyChanged;
        // ReSharper disable once ExplicitCallerInfoArgument
        if (ev is not null) ev(this, new(property));
    }

    /// <summary>プロパティ変更を通知(PropertyChanging)</summary>
    protected bool RaisePropertyChangingEvent(string property, object? value)
    {
        var e = new PropertyChangingArgs(property, value);
        var ev = PropertyChangingEvent;
        if (ev is not null) ev(this, e);
        // Stays true, the default, unless a handler sets it false to block the change.
        return e.Cancel;
    }
}
