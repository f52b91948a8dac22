/*
 * Signature for a parser that turns a string into a success flag and a boxed value.
 */
namespace BellaRia.Base;

public delegate (bool success, object value) CloudVariableParser(string value);
