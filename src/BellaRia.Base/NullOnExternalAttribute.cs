/*
 * Marker attribute with no members and no AttributeUsage limit, so any target may carry it.
 */
namespace BellaRia.Base;

public class NullOnExternalAttribute : Attribute;
