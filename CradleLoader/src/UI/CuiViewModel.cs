/*
 * Base class for view models. A property setter hands its backing field to Set, which compares it
 * with the type's default equality, writes only on a change and then raises PropertyChanged named
 * after the calling property.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CradleLoader.UI;

/// <summary>
/// A view model base: values written through <see cref="Set{T}(ref T, T, string)"/> raise
/// <see cref="PropertyChanged"/> when they change.
/// </summary>
public abstract class CuiViewModel : INotifyPropertyChanged
{
    /// <summary>Fires for every <see cref="Set{T}(ref T, T, string)"/>-routed change.</summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> in <paramref name="field"/> and raises <see cref="PropertyChanged"/>,
    /// unless the value is unchanged.
    /// </summary>
    /// <returns>Whether the value changed.</returns>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // With the default comparer, value types compare by value and references through Equals,
        // so two nulls count as equal and raise nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        // The field is written before the event fires, so handlers that read the property see the
        // new value.
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
