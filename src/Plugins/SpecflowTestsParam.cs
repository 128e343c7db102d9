/*
 * Pairs a name with a value of any type, or null, in a record whose properties are init-only and
 * whose equality compares both members.
 */
namespace Kernel.Plugins
{
    public record SpecflowTestsParam(string Name, object Value);
}
