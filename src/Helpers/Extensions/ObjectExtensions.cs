using System.Linq;
using System.Reflection;

namespace Kernel.Helpers.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copia las propiedades públicas de source en las del mismo nombre y tipo de target, salvo las excluidas.
        /// Una propiedad de solo lectura se copia en su campo de respaldo; una calculada no se copia.
        /// </summary>
        public static void CopyObjectProperties(this object target, object source, params string[] excludedProperties)
        {
            foreach (PropertyInfo sourceProperty in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!sourceProperty.CanRead || sourceProperty.GetIndexParameters().Length > 0 || excludedProperties.Contains(sourceProperty.Name))
                    continue;

                PropertyInfo targetProperty = target.GetType().GetProperty(sourceProperty.Name, BindingFlags.Public | BindingFlags.Instance);
                if (targetProperty == null || !targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                    continue;

                object value = sourceProperty.GetValue(source);
                if (targetProperty.CanWrite)
                    targetProperty.SetValue(target, value);
                else
                    targetProperty.DeclaringType.GetField($"<{targetProperty.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(target, value);
            }
        }
    }
}
