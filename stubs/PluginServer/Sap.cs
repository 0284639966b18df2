// Stand-in for the SAP DMZ (material validation, quotation pre-validation, creation and status), the SAP product
// data search (characteristics with their limits) and the products service (module currents and busbar sizes).
// Materials, products and modules come from data/sap; created quotations are kept in memory.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PluginServer;

public sealed partial class Server
{
    private readonly Dictionary<string, JsonObject> _quotations = new();
    private int _lastQuotation = 20000000;

    /// <summary>Quotations created so far, by number.</summary>
    public IReadOnlyDictionary<string, JsonObject> Quotations { get { lock (_gate) return new Dictionary<string, JsonObject>(_quotations); } }

    private JsonNode Material(string number)
    {
        string key = (number ?? "").TrimStart('0');
        return ((JsonArray)ReadDataNode("sap/materials.json")).FirstOrDefault(m => S(m, "Matnr").TrimStart('0') == key && key != "");
    }

    private void MapSap(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/malzemeler/validate", async (HttpContext ctx) =>
        {
            var codes = (P(await Body(ctx), "MaterialCodes") as JsonArray)?.Select(c => c?.GetValue<string>()).ToHashSet() ?? new HashSet<string>();
            var materials = (JsonArray)ReadDataNode("sap/materials.json");
            return Json(new JsonArray(materials.Where(m => codes.Contains(S(m, "Matnr"))).Select(m => m.DeepClone()).ToArray()));
        });

        // Keeps the items whose material SAP knows, with the material's text where the item has none.
        app.MapPost("/api/product/pre-validate", async (HttpContext ctx) =>
        {
            var request = (JsonObject)await Body(ctx);
            var items = new JsonArray();
            foreach (var item in (P(request, "Items") as JsonArray) ?? new JsonArray())
            {
                var material = Material(S(item, "MaterialNumber"));
                if (material == null) continue;
                var copy = (JsonObject)item.DeepClone();
                if (string.IsNullOrWhiteSpace(S(copy, "Description"))) copy["Description"] = S(material, "Tr");
                items.Add(copy);
            }
            if (items.Count == 0) return Error(422, "no item has a material known to SAP");
            request["Items"] = items;
            return Json(request);
        });

        app.MapPost("/api/quotation/create", async (HttpContext ctx) =>
        {
            if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Basic ")) return Error(401, "DMZ authorization required");
            var request = await Body(ctx);
            var messages = new JsonArray();
            var credentials = P(request, "SapCredentials");
            if (string.IsNullOrWhiteSpace(S(credentials, "Username")) || string.IsNullOrWhiteSpace(S(credentials, "Password")))
                messages.Add(Message("E", "SAP user name and password are required."));
            var items = (P(request, "Items") as JsonArray) ?? new JsonArray();
            if (items.Count == 0) messages.Add(Message("E", "The quotation has no items."));
            foreach (var item in items)
            {
                if (Material(S(item, "MaterialNumber")) == null) messages.Add(Message("E", "Material " + S(item, "MaterialNumber") + " does not exist."));
                if (!decimal.TryParse(S(item, "Quantity"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal q) || q <= 0)
                    messages.Add(Message("E", "Item " + S(item, "MaterialNumber") + " has no quantity."));
            }
            if (messages.Count > 0)
                return Json(new JsonObject { ["Success"] = false, ["QuotationNumber"] = S(request, "QuotationNumber"), ["ReturnValue"] = "4", ["Messages"] = messages });

            lock (_gate)
            {
                string number = S(request, "QuotationNumber");
                if (string.IsNullOrWhiteSpace(number)) number = (++_lastQuotation).ToString();
                number = number.TrimStart('0');
                var processed = new JsonArray();
                int position = 0;
                foreach (var item in items)
                    processed.Add(new JsonObject
                    {
                        ["MaterialNumber"] = S(item, "MaterialNumber"), ["Description"] = S(item, "Description"), ["Quantity"] = P(item, "Quantity")?.DeepClone(),
                        ["PartNumber"] = S(item, "PartNumber"), ["EasyPosition"] = (position += 10).ToString()
                    });
                var quotation = _quotations.TryGetValue(number, out var existing) ? existing : new JsonObject { ["QuotationNumber"] = number, ["Items"] = new JsonArray() };
                foreach (var item in items) ((JsonArray)quotation["Items"]).Add(item.DeepClone());
                _quotations[number] = quotation;
                return Json(new JsonObject
                {
                    ["Success"] = true, ["QuotationNumber"] = number, ["ReturnValue"] = "0",
                    ["Messages"] = new JsonArray(Message("S", items.Count + " items created successfully.")), ["ProcessedItems"] = processed
                });
            }
        });

        app.MapPost("/api/quotation/status/{number}", (string number) =>
        {
            var status = Status(number);
            return status == null ? Error(404, "Quotation not found") : Json(status);
        });

        app.MapPost("/api/quotation/status", async (HttpContext ctx) =>
        {
            var numbers = (P(await Body(ctx), "QuotationNumbers") as JsonArray)?.Select(n => n?.GetValue<string>()) ?? Enumerable.Empty<string>();
            return Json(new JsonObject { ["Results"] = new JsonArray(numbers.Select(Status).Where(s => s != null).ToArray()) });
        });

        // Product data: the product whose module code, main group, conductor material, current code and
        // conductor count match the request; its characteristics carry the MIN_D/MAX_D limits.
        app.MapPost("/api/Data/search", async (HttpContext ctx) =>
        {
            var request = await Body(ctx);
            var product = ((JsonArray)ReadDataNode("sap/products.json")).FirstOrDefault(p =>
                new[] { ("ModulKodu", "MODUL_KODU"), ("AnaUrunGrubu", "ANA_URUN_GRUBU"), ("IletkenCinsi", "ILETKEN_CINSI"), ("AnmaAkimi", "ANMA_AKIMI"), ("IletkenSayisi", "ILETKEN_SAYISI") }
                    .All(f => string.Equals(S(request, f.Item1), S(p, f.Item2), StringComparison.OrdinalIgnoreCase)));
            return product == null ? Error(404, "no product for this module and combination") : Json(product.DeepClone());
        });

        // Products: a material's rated-current code and current, and the busbar width/height of a combination.
        app.MapPost("/api/product/RModule", async (HttpContext ctx) =>
        {
            string code = S(await Body(ctx), "sapCode");
            var module = ((JsonArray)ReadDataNode("sap/modules.json")).FirstOrDefault(m => S(m, "SapCode") == code);
            return module == null ? Error(404, "unknown SAP code " + code)
                : Json(new JsonObject { ["ANMA_AKIMI"] = I(module, "ANMA_AKIMI"), ["AKIM_TANIMI"] = I(module, "AKIM_TANIMI") });
        });
        app.MapPost("/api/product/width-height", async (HttpContext ctx) =>
        {
            var request = await Body(ctx);
            var module = ((JsonArray)ReadDataNode("sap/modules.json")).FirstOrDefault(m =>
                new[] { "ANMA_AKIMI", "AKIM_TANIMI", "ANA_URUN_GRUBU", "ILETKEN_CINSI", "ILETKEN_SAYISI" }
                    .All(f => string.Equals(S(request, f)?.TrimStart('0'), S(m, f)?.TrimStart('0'), StringComparison.OrdinalIgnoreCase)));
            return module == null ? Error(404, "no busbar for this combination")
                : Json(new JsonObject { ["BUSBAR_GENISLIK"] = S(module, "BUSBAR_GENISLIK"), ["BUSBAR_YUKSEKLIK"] = S(module, "BUSBAR_YUKSEKLIK") });
        });
    }

    private static JsonObject Message(string type, string text) => new() { ["Type"] = type, ["Message"] = text };

    /// <summary>Status of a created quotation (SAP pads the number to 10 digits), or null.</summary>
    private JsonObject Status(string number)
    {
        lock (_gate)
        {
            if (number == null || !_quotations.TryGetValue(number.TrimStart('0'), out var quotation)) return null;
            return new JsonObject
            {
                ["QuotationNumber"] = S(quotation, "QuotationNumber").PadLeft(10, '0'), ["Status"] = "A", ["StatusDescription"] = "Completed",
                ["Messages"] = new JsonArray(Message("S", ((JsonArray)quotation["Items"]).Count + " items created successfully.")), ["HasError"] = false
            };
        }
    }
}
