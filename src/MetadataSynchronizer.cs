/*
 * Copies an asset's metadata from its JSON onto properties of a stored media item, using a
 * name-value configuration that maps metadata keys to property names. For each configured key it
 * reads metadata[key]["value"]. A primitive is assigned as a string, an array is assigned as a
 * list of strings, and any other shape is ignored. A key missing from the JSON, or a property
 * missing on the media item, is logged and skipped, so one bad mapping never stops the rest.
 * Values are only set on the item; nothing in this class saves it.
 */
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Specialized;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using System.Json;
using System.Linq;
using EPiServer.Logging;

namespace Cymevex.Norravan.Plugins.Optimizely
{
   [ServiceConfiguration(typeof(IMetadataSynchronizer))]
   public class MetadataSynchronizer : IMetadataSynchronizer
   {
      private readonly ICymeVexSettings _cymevexSettings;
      private static readonly ILogger Logger = LogManager.GetLogger();

      public MetadataSynchronizer(ICymeVexSettings cymevexSettings)
      {
         _cymevexSettings = cymevexSettings.GetCurrentInstance();
      }

      public void SynchronizeMetadata(MediaData image, CymeVexItemMetadata dataItem)
      {
         // An item with no JSON at all, or with no top-level "metadata" section, leaves the media
         // untouched.
         if (dataItem.MetadataAsJson.Any() == false)
            return;

         dataItem.MetadataAsJson.TryGetValue("metadata", out var metadata);
         if (metadata == null)
            return;

         var metadataConfig = _cymevexSettings.MetadataConfiguration;

         // Enumerating a NameValueCollection yields its keys; metadataConfig[key] gives the target
         // property name.
         foreach (string key in metadataConfig)
         {
            if (metadata.ContainsKey(key) == false)
            {
               Logger.Warning("CymeVex integration: Cannot find metadata section for item data with name " + metadataConfig[key]);
               continue;
            }

            var dataRow = metadata[key]?["value"];
            if (dataRow == null)
               continue;

            if (dataRow is JsonPrimitive)
            {
               SyncPrimitiveValue(image, metadata, key, metadataConfig);
            }
            else if (dataRow is JsonArray jsonArray)
            {
               SyncArrayValue(image, jsonArray, key, metadataConfig);
            }
         }
      }

      private static void SyncArrayValue(MediaData image, JsonArray jsonArray, string key, NameValueCollection metadataConfig)
      {
         // ToString on a JSON string includes its quotes, so they are trimmed; for example,
         // ["red","blue"] becomes the list red, blue.
         var values = jsonArray.Select(x => x.ToString().Trim('"')).ToList();
         var imageProperty = image.Property[metadataConfig[key]];
         if (imageProperty == null)
         {
            Logger.Warning("Fotweb integration: Cannot find metadata list property with name " + metadataConfig[key]);
            return;
         }

         imageProperty.Value = values;
      }

      private static void SyncPrimitiveValue(MediaData image, JsonValue metadata, string key, NameValueCollection metadataConfig)
      {
         // A string is taken without its quotes; a number or boolean as its JSON text.
         var value = metadata[key]?["value"];
         string metadataValue = value?.JsonType == JsonType.String ? (string)value : value?.ToString();
         string propertyName = metadataConfig[key];
         var imageProperty = image.Property[metadataConfig[key]];
         if (imageProperty == null)
         {
            // A missing Name property is skipped without a warning, unlike any other missing
            // property.
            if (string.Equals("Name", propertyName, StringComparison.OrdinalIgnoreCase))
            {
               // Ignore errors when "Name" is set, does not server a purpose
               return;
            }

            Logger.Warning("CymeVex integration: Cannot find metadata property with name " + propertyName);
            return;
         }

         imageProperty.Value = metadataValue;
      }
   }
}
