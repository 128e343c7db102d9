/*
 * Holds a name paired with an untyped value, both fixed at construction and read-only afterwards.
 */
namespace Kernel.Plugins
{
    public class Attribute
    {
        public string Name { get; }
        public object Value { get; }
        public Attribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

    }
}
