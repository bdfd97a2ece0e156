/*
 * Turns the asset library's JSON responses into objects. The list wrapper keeps the raw page and
 * yields item metadata from its data array plus the link to the next page. The item type reads one
 * asset's filename, dates, absolute URL, preview link and pixel width. Parsing first assumes every
 * key exists. On a missing key it logs the JSON and retries leniently with defaults, rethrowing
 * the first exception only if that pass also fails.
 */
using EPiServer.Logging;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    public class CymeVexItemListMetadata
    {
        public JsonObject MetadataAsJson { get; private set; }
        public static CymeVexItemListMetadata ParseFromJson(JsonObject metadataAsJson)
        {
            return new CymeVexItemListMetadata
            {
                MetadataAsJson = metadataAsJson,
            };
        }

        /// <summary>
        /// Parsing is deferred, so each item is built, and may throw, only when enumerated. A
        /// missing data key throws from the indexer.
        /// </summary>
        public IEnumerable<CymeVexItemMetadata> GetItems(ICymeVexSettings settings)
        {
            return (MetadataAsJson["data"] as JsonArray).Select(i => CymeVexItemMetadata.ParseFromJson(i as JsonObject, settings.PreferredDownloadWidth, settings.CymeVexTenantUrl));
        }

        public string GetNextPageUrl()
        {
            // The link is returned as stored and may be relative. The HTTP client's GetItems
            // resolves relative links against the tenant URL.
            return MetadataAsJson["paging"]?["next"];
        }
    }

    public class CymeVexItemMetadata
    {
        public JsonObject MetadataAsJson { get; set; }

        /// <summary>
        /// The asset's id in the library, or null when the JSON has none.
        /// </summary>
        public string ItemId { get; set; }

        public string Filename { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public string Url { get; set; }

        public string PreviewUrl { get; set; }

        /// <summary>
        /// Pixel width kept as text. GetExport parses it back to an int.
        /// </summary>
        public string Width { get; set; }
        public bool IsCustomExport { get; set; }
        public bool IsDownloadAPI { get; set; }
        /// <summary>
        /// Url is the domain argument followed directly by href. The first attempt throws
        /// KeyNotFoundException on any missing key, including the nested pixelwidth path.
        /// </summary>
        public static CymeVexItemMetadata ParseFromJson(JsonObject metadataAsJson, int preferredDownloadWidth, string cymevexdomain)
        {
            try
            {
                return new CymeVexItemMetadata
                {
                    MetadataAsJson = metadataAsJson,
                    ItemId = metadataAsJson.ContainsKey("id") ? (string)metadataAsJson["id"] : null,
                    Filename = metadataAsJson["filename"],
                    Created = DateTime.Parse(metadataAsJson["created"]),
                    Modified = DateTime.Parse(metadataAsJson["modified"]),
                    Url = cymevexdomain + metadataAsJson["href"],
                    PreviewUrl = GetPreviewUrl(metadataAsJson, preferredDownloadWidth),
                    Width = metadataAsJson["attributes"]["imageattributes"]["pixelwidth"].ToString()
                };
            }
            catch (KeyNotFoundException ex)
            {
            
                // Logs the whole asset JSON before the lenient pass so the missing key can be
                // found.
                var logger = LogManager.GetLogger();
                logger.Log(Level.Error, "CymeVex - JSon missing keys ? - " + metadataAsJson.ToString(), ex);

                try
                {
                    // A missing filename or href gets placeholder text and a missing date defaults
                    // to now. A filename whose JSON value is null becomes an empty string.
                    var fallbackMetadata = new CymeVexItemMetadata
                    {
                        MetadataAsJson = metadataAsJson,
                        ItemId = metadataAsJson.ContainsKey("id") ? (string)metadataAsJson["id"] : null,
                        Filename = metadataAsJson.ContainsKey("filename") ? (string)metadataAsJson["filename"] ?? "" : "Filename missing in Cymevex export",
                        Created = metadataAsJson.ContainsKey("created") ? DateTime.Parse(metadataAsJson["created"]) : DateTime.Now,
                        Modified = metadataAsJson.ContainsKey("modified") ? DateTime.Parse(metadataAsJson["modified"]) : DateTime.Now,
                        Url = metadataAsJson.ContainsKey("href") ? cymevexdomain + (string)metadataAsJson["href"] : "Url missing in Cymevex export",
                        PreviewUrl = GetPreviewUrl(metadataAsJson, preferredDownloadWidth)
                    };

                    // Width falls back to the preferred download width at whichever level the path
                    // breaks. For example, no attributes with preferred width 1920 gives the Width
                    // "1920".
                    if (metadataAsJson.ContainsKey("attributes"))
                    {
                        if (metadataAsJson["attributes"].ContainsKey("imageattributes"))
                        {
                            if (metadataAsJson["attributes"]["imageattributes"].ContainsKey("pixelwidth"))
                            {
                                fallbackMetadata.Width = metadataAsJson["attributes"]["imageattributes"]["pixelwidth"].ToString();
                            }
                            else
                            {
                                logger.Log(Level.Warning, "CymeVex - attributes/imageattributes/pixelwidth key");
                                fallbackMetadata.Width = preferredDownloadWidth.ToString();
                            }
                        }
                        else
                        {
                            logger.Log(Level.Warning, "CymeVex - attributes/imageattributes key ");
                            fallbackMetadata.Width = preferredDownloadWidth.ToString();
                        }
                    }
                    else
                    {
                        logger.Log(Level.Warning, "CymeVex - attributes key missing");
                        fallbackMetadata.Width = preferredDownloadWidth.ToString();
                    }

                    return fallbackMetadata;
                }
                catch (KeyNotFoundException ex2)
                {
                    logger.Log(Level.Error, "CymeVex - tried without - attributes/imageattributes/pixelwidth, still error: ", ex2);
                }
                // Rethrows the first KeyNotFoundException rather than ex2, so callers see the
                // original missing key.
                throw;
            }
        }

        /// <summary>
        /// Without a previews array, returns a fixed message string instead of a URL.
        /// </summary>
        private static string GetPreviewUrl(JsonObject metadataAsJson, int preferredDownloadWidth)
        {
            var previews = metadataAsJson.ContainsKey("previews") ? metadataAsJson["previews"] as JsonArray : null;
            if (previews == null)
            {
                var logger = LogManager.GetLogger();
                logger.Log(Level.Error, "Cymevex: previews are missing in json");
                return "Cymevex: previews are missing in json";
            }

            // An exact size match wins; otherwise the first preview larger than the preferred
            // width in array order is used, not the smallest larger one. For example, sizes 800,
            // 2400 and 2000 with a preferred width of 1920 pick 2400. If nothing matches or is
            // larger, the result is null.
            var previewItem = previews?
                .FirstOrDefault(i => (int)i["size"] == preferredDownloadWidth);
            
            previewItem ??= previews?.FirstOrDefault(i => (int)i["size"] > preferredDownloadWidth);

            return previewItem?["href"];

        }
    }
}
