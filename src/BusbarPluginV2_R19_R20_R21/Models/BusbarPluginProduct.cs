/*
 * Product record read through Newtonsoft.Json, carrying names, category and group ids, asset URLs,
 * number, version and status. Most descriptive and URL fields are nullable because the source may
 * omit them. WithSymbolName gives a variant of a product with a different symbol name without
 * altering the instance it was called on.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginProduct
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductName")]
        public string ProductName { get; set; } = default!;

        [JsonProperty("ProductSymbolName")]
        public string? ProductSymbolName { get; set; }

        [JsonProperty("ProductCategorizationId")]
        public int? ProductCategorizationId { get; set; }

        [JsonProperty("ProductsGroupId")]
        public int ProductsGroupId { get; set; }

        [JsonProperty("ProductNickname")]
        public string ProductNickname { get; set; } = default!;

        [JsonProperty("ProductPictureUrl")]
        public string? ProductPictureUrl { get; set; }

        /// <summary>
        /// The JSON key "modul_Images" differs from the property name, so renaming the property is
        /// safe but changing the attribute breaks the mapping.
        /// </summary>
        [JsonProperty("modul_Images")]
        public string? ModuleImagesUrl { get; set; }

        [JsonProperty("FileUrl")]
        public string? FileUrl { get; set; }

        [JsonProperty("CatalogUrl")]
        public string? CatalogUrl { get; set; }

        [JsonProperty("GlbModelUrl")]
        public string? GlbModelUrl { get; set; }

        [JsonProperty("ProductNumber")]
        public string ProductNumber { get; set; } = default!;

        [JsonProperty("Version")]
        public string? Version { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }

        [JsonProperty("ProductDescription")]
        public string? ProductDescription { get; set; }
        [JsonProperty("AuthorisedFamily")]
        public sbyte? AuthorisedFamily { get; set; }
        [JsonProperty("UsuableAuthorisedSplitMethod")]
        public sbyte? UsuableAuthorisedSplitMethod { get; set; }
        /// <summary>
        /// The blank line does not detach this attribute; it still applies to the property below.
        /// </summary>
        [JsonProperty("CustomSplitKxIiiReferenceProductId")]

        public int? CustomSplitKxIiiReferenceProductId { get; set; }


        /// <summary>
        /// Copies with MemberwiseClone and replaces only ProductSymbolName. Every property is a
        /// value type or string, so this shallow copy shares no mutable state with the original and
        /// later edits to either stay separate.
        /// </summary>
        public BusbarPluginProduct WithSymbolName(string symbolName)
        {
            var copy = (BusbarPluginProduct)this.MemberwiseClone();
            copy.ProductSymbolName = symbolName;
            return copy;
        }

    }
}
