/*
 * Marker attribute with no members, allowed only on classes.
 */
namespace BellaRia.Base;

[AttributeUsage(AttributeTargets.Class)]
public class SensitiveEntityAttribute : Attribute
{
}
