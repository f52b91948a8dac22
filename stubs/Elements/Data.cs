// Stands in for the maker's library Elements.Data: data-model markers.
namespace Elements.Data;

/// <summary>Marks a type as part of the data model.</summary>
[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
public sealed class DataModelTypeAttribute : Attribute;

/// <summary>Records the assembly a data-model type used to live in, so old data still maps to it.</summary>
[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
public sealed class OldAssemblyAttribute(string assemblyName) : Attribute
{
	public string AssemblyName { get; } = assemblyName;
}

/// <summary>Marks an object that has an id of its own.</summary>
public interface IIdentifiable;
