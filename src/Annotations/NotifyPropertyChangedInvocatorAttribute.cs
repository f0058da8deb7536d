using System;

namespace MarkdownMonster.Annotations;

/// <summary>
/// Marks a method that raises PropertyChanged for the property named by its parameter; code
/// analysis tools read it.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
{
}
