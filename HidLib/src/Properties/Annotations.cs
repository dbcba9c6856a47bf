using System;

namespace HidLib.Properties
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the property named by its argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
