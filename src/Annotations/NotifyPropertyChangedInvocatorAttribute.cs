using System;

namespace MarkdownMonster.Annotations;

/// <summary>
/// Marks a method that raises PropertyChanged for the property whose name its string parameter
/// takes; code analysis tools read it.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
{
    public NotifyPropertyChangedInvocatorAttribute(string parameterName = null)
    {
        ParameterName = parameterName;
    }

    /// <summary>
    /// Name of the parameter that holds the property name; null for the only string parameter.
    /// </summary>
    public string ParameterName { get; }
}
