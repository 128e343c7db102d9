/*
 * Gives models a dictionary that System.Text.Json fills with JSON members matching no declared
 * property and writes back on serialization, kept out of database mapping. CopyModel overwrites
 * declared properties from a source, leaving the dictionary aside, then merges the source's extra
 * entries.
 */
using Kernel.Helpers.Extensions;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Kernel.Plugins
{
    public class ExtendableJsonModel : IExtendableJsonModel
    {
        [NotMapped]
        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; } = new Dictionary<string, object>();

        public virtual void CopyModel(IExtendableJsonModel source)
        {
            // Copio todo, sobreescribiendo. Excepto ExtentionData porque la vamos a destruir.
            this.CopyObjectProperties(source, "ExtensionData");

            // Copio los elementos del ExtensionData
            CopyExtensionData(source);
        }

        public virtual void CopyExtensionData(IExtendableJsonModel source)
        {
            foreach (var d in source.ExtensionData)
            {
                // Existing keys win, so the merge only adds entries and never overwrites a current
                // value.
                if (!ExtensionData.ContainsKey(d.Key))
                {
                    ExtensionData.Add(d.Key, d.Value);
                }
            }
        }
    }
}
