/*
 * Marks a field or property with an attribute that carries no data.
 */
namespace System.Web.Script.Serialization
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class ScriptIgnoreAttribute : Attribute
	{
	}
}
