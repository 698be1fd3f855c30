/*
 * Declares an attribute that marks a panel class for automatic registration, optionally with an
 * explicit binding file name; it applies once per class and is not inherited by subclasses.
 */
using System;

namespace CradleLoader.UI;

/// <summary>Marks a CUI panel class for automatic registration.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class CUIAutoRegistrationAttribute : Attribute {
    /// <summary>Leaves <see cref="FileName"/> unset.</summary>
    public CUIAutoRegistrationAttribute() {
    }

    /// <summary>Registers the panel under an explicit file name.</summary>
    /// <param name="fileName">Binding file name.</param>
    public CUIAutoRegistrationAttribute(string fileName) {
        // Stored exactly as passed.
        FileName = fileName;
    }

    /// <summary>Gets an explicit binding file name.</summary>
    public string FileName { get; }
}
