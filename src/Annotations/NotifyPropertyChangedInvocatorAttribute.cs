using System;

namespace lorverel.Annotations
{
    /// <summary>
    /// Marks the method that raises PropertyChanged, so code tools treat calls to it as
    /// property-change notifications. The optional parameter names the argument that carries the
    /// property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute()
        {
        }

        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; private set; }
    }
}
