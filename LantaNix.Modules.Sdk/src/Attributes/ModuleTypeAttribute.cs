/*
 * Marks a class with the string type key it stands for; subclasses do not inherit it.
 */
namespace LantaNix.Modules.Sdk.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ModuleTypeAttribute : Attribute
{
    public ModuleTypeAttribute(string typeKey)
    {
        TypeKey = typeKey;
    }

    public string TypeKey { get; }
}
