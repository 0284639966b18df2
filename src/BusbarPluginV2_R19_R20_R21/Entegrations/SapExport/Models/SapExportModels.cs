/*
 * Plain data classes for the SAP quotation exchange. Request classes carry a quotation number or
 * list of numbers, a language code, credentials and item lines. Response classes carry a success
 * flag, SAP-style return messages, and status for each item or quotation. None of them hold logic:
 * the property initializers decide what is sent when a caller leaves a field unset, and the
 * Newtonsoft attributes decide which item fields reach the serialized body.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models
{
    public class CreateQuotationRequest
    {
        public string QuotationNumber { get; set; }
        /// <summary>
        /// Defaults to "T" when the caller leaves Language unset; the status request and the check
        /// request use the same default.
        /// </summary>
        public string Language { get; set; } = "T";
        public List<QuotationItem> Items { get; set; }
        public SapCredentials SapCredentials { get; set; }
    }

    public class GetQuotationStatusRequest
    {
        public string Language { get; set; } = "T";
        public SapCredentials SapCredentials { get; set; }
    }

    public class SapCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class QuotationItem
    {
        public string MaterialNumber { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public string PartNumber { get; set; }
        public string ItemNote { get; set; } = "";
        public string ProductionNote { get; set; } = "";
        public byte[] PdfBinaryData { get; set; }
        public List<CharacteristicValue> Characteristics { get; set; } = new List<CharacteristicValue>();
        /// <summary>
        /// Starts with one empty string, so an item built without part ids still carries a
        /// one-element list rather than an empty one.
        /// </summary>
        public List<string> PartIds { get; set; } = new List<string> { "" };
        public string EasyPosition { get; set; } = "";
        /// <summary>
        /// With Newtonsoft.Json, JsonIgnore keeps these two row flags out of the serialized item,
        /// so they exist only on the in-memory object and never reach the request body.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsLineSeparator { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsLineHeader { get; set; }
    }

    public class CharacteristicValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CreateQuotationResponse
    {
        public bool Success { get; set; }
        public string QuotationNumber { get; set; }
        public string ReturnValue { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so a response built without messages or
        /// processed items can still be enumerated without a null check.
        /// </summary>
        public List<ResponseMessage> Messages { get; set; } = new List<ResponseMessage>();
        public List<ProcessedItem> ProcessedItems { get; set; } = new List<ProcessedItem>();
    }

    public class ResponseMessage
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public string Number { get; set; }
        public string Message { get; set; }
        public string Parameter { get; set; }
        public string Field { get; set; }
        public string System { get; set; }
    }

    public class ProcessedItem
    {
        public string MaterialNumber { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public string PartNumber { get; set; }
        public string EasyPosition { get; set; }
    }

    public class CheckStatusRequest
    {
        public List<string> QuotationNumbers { get; set; }
        public string Language { get; set; } = "T";
        /// <summary>
        /// Defaults to an empty string, not null, when no system is named.
        /// </summary>
        public string SapSystem { get; set; } = "";
    }

    public class QuotationStatusResult
    {
        public List<QuotationStatusDetail> Results { get; set; } = new List<QuotationStatusDetail>();
    }

    public class QuotationStatusDetail
    {
        public string QuotationNumber { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public List<StatusMessage> Messages { get; set; } = new List<StatusMessage>();
        public bool HasError { get; set; }
    }

    public class StatusMessage
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public string Number { get; set; }
        public string Message { get; set; }
        public string Parameter { get; set; }
        public string Field { get; set; }
        public string System { get; set; }
    }

    public class SapClientConfiguration
    {
        public string BaseUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Request timeout in seconds, 120 unless the caller sets it.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 120;
    }
}
