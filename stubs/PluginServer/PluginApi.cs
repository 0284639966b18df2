// Stand-in for the plug-in API (.../api/Busbar/...) and its logs (.../api/PluginLogs/...): the catalogue and
// ribbon lists from data/lists, the integration configuration built from data/integration.json, sign-in against
// data/users.json, and the projects, line contents and messages each user sends.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PluginServer;

public sealed partial class Server
{
    private JsonArray _users, _messages, _projects, _contents;

    private void LoadState()
    {
        _users = (JsonArray)ReadDataNode("users.json") ?? new JsonArray();
        _messages = new JsonArray();
        _projects = new JsonArray();
        _contents = new JsonArray();
        LoadSupportDesigns();
    }

    private void MapPluginApi(IEndpointRouteBuilder app)
    {
        const string root = "/api/Busbar/";

        // Every list: POST with the form key, or GET (the add-in uses both).
        app.MapMethods(root + "{name}", new[] { "GET", "POST" }, (string name) =>
        {
            if (FailingLists.Contains(name)) return Error(500, "list '" + name + "' is set to fail");
            string text = ReadData(Path.Combine("lists", name + ".json"));
            return text == null ? Error(404, "no list " + name) : Results.Content(text, "application/json");
        });

        app.MapPost(root + "integration-configuration", () =>
            FailingLists.Contains("integration-configuration") ? Error(500, "set to fail") : Json(BuildIntegrationConfiguration()));

        app.MapPost(root + "login", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            var user = FindUser(S(body, "Email"));
            string status = user == null ? "NotFound"
                : P(user, "Status")?.GetValue<bool>() != true ? "Activate"
                : S(user, "Password") != S(body, "Password") ? "WrongPassword"
                : "Successful";
            var response = new JsonObject { ["Status"] = status };
            if (status == "Successful")
                foreach (var key in new[] { "Name", "Company", "Email", "Country" }) response[key] = S(user, key);
            return Json(response);
        });

        app.MapPost(root + "plugin-user", async (HttpContext ctx) =>
        {
            var user = FindUser(S(await Body(ctx), "Email"));
            if (user == null) return Error(404, "user not found");
            var copy = (JsonObject)user.DeepClone();
            copy.Remove("Password");
            return Json(copy);
        });

        app.MapPost(root + "user-messages", async (HttpContext ctx) =>
        {
            int? userId = I(await Body(ctx), "UserId");
            lock (_gate) return Json(new JsonArray(_messages.Where(m => I(m, "BimUserId") == userId).Select(m => m.DeepClone()).ToArray()));
        });

        app.MapPost(root + "add-user-message", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            if (I(body, "UserId") == null || string.IsNullOrWhiteSpace(S(body, "Message"))) return Error(400, "UserId and Message are required");
            lock (_gate)
            {
                var message = new JsonObject
                {
                    ["Id"] = NextId(_messages), ["BimUserId"] = I(body, "UserId"), ["PluginId"] = I(body, "PluginId"),
                    ["Subject"] = S(body, "Subject"), ["Message"] = S(body, "Message"), ["CreatedAt"] = Now()
                };
                _messages.Add(message);
                return Json(message.DeepClone());
            }
        });

        // ---- projects
        app.MapPost(root + "plugin-projects", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (_gate)
                return Json(new JsonArray(_projects.Where(p => I(p, "BimUserId") == I(body, "UserId") && I(p, "PluginId") == I(body, "PluginId"))
                    .Select(p => p.DeepClone()).ToArray()));
        });
        app.MapPost(root + "add-plugin-project", async (HttpContext ctx) =>
        {
            var project = (JsonObject)await Body(ctx);
            if (string.IsNullOrWhiteSpace(S(project, "ProjectName"))) return Error(400, "ProjectName is required");
            lock (_gate)
            {
                project["Id"] = NextId(_projects);
                project["CreatedAt"] = Now();
                project["UpdatedAt"] = Now();
                _projects.Add(project);
                return Json(project.DeepClone());
            }
        });
        app.MapPost(root + "update-plugin-project", async (HttpContext ctx) =>
        {
            var project = (JsonObject)await Body(ctx);
            lock (_gate)
            {
                var old = _projects.FirstOrDefault(p => I(p, "Id") == I(project, "Id"));
                if (old == null) return Error(404, "project not found");
                project["CreatedAt"] = S(old, "CreatedAt");
                project["UpdatedAt"] = Now();
                _projects[_projects.IndexOf(old)] = project;
                return Json(project.DeepClone());
            }
        });
        app.MapPost(root + "delete-plugin-project", async (HttpContext ctx) =>
        {
            int? id = I(await Body(ctx), "Id");
            lock (_gate)
            {
                var old = _projects.FirstOrDefault(p => I(p, "Id") == id);
                if (old == null) return Error(404, "project not found");
                _projects.Remove(old);
                RemoveAll(_contents, c => I(c, "ProjectId") == id);
                return Json(new JsonObject { ["Success"] = true });
            }
        });
        app.MapPost(root + "project-cities", () => Results.Content(ReadData("lists/project-cities.json") ?? "[]", "application/json"));

        // ---- saved lines
        app.MapPost(root + "project-contents", async (HttpContext ctx) =>
        {
            int? projectId = I(await Body(ctx), "ProjectId");
            lock (_gate) return Json(new JsonArray(_contents.Where(c => I(c, "ProjectId") == projectId).Select(c => c.DeepClone()).ToArray()));
        });
        app.MapPost(root + "add-project-contents", async (HttpContext ctx) =>
        {
            var items = (await Body(ctx)) as JsonArray;
            if (items == null) return Error(400, "a list of contents is required");
            lock (_gate)
            {
                var added = new JsonArray();
                foreach (var item in items)
                {
                    var content = AddContent(item);
                    if (content == null) return Error(404, "project not found");
                    added.Add(content.DeepClone());
                }
                return Json(added);
            }
        });
        app.MapPost(root + "add-project-content", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (_gate)
            {
                var content = AddContent(body);
                return content == null ? Error(404, "project not found") : Json(content.DeepClone());
            }
        });
        app.MapPost(root + "update-project-content", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (_gate)
            {
                var content = _contents.FirstOrDefault(c => I(c, "Id") == I(body, "Id"));
                if (content == null) return Error(404, "content not found");
                content["LineName"] = S(body, "LineName");
                content["LineContent"] = S(body, "LineContent");
                content["UpdatedAt"] = Now();
                return Json(content.DeepClone());
            }
        });
        app.MapPost(root + "delete-project-content", async (HttpContext ctx) =>
        {
            int? id = I(await Body(ctx), "Id");
            lock (_gate)
                return RemoveAll(_contents, c => I(c, "Id") == id) == 0 ? Error(404, "content not found") : Json(new JsonObject { ["Success"] = true });
        });
        app.MapPost(root + "delete-project-contents", async (HttpContext ctx) =>
        {
            int? projectId = I(await Body(ctx), "ProjectId");
            lock (_gate) return Json(new JsonObject { ["Deleted"] = RemoveAll(_contents, c => I(c, "ProjectId") == projectId) });
        });

        app.MapPost(root + "sync-element-parameters", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            int? productId = I(body, "ProductId");
            if (productId == null || P(body, "Parameters") is not JsonArray) return Error(400, "ProductId and Parameters are required");
            lock (_gate) _synced[productId.Value] = body;
            return Json(new JsonObject { ["Success"] = true, ["Count"] = ((JsonArray)P(body, "Parameters")).Count });
        });

        // ---- logs: click, draw-time, insert, project, report-error
        app.MapPost("/api/PluginLogs/{kind}", async (string kind, HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (_gate)
            {
                _logs.Add((kind, body));
                return Json(new JsonObject { ["Success"] = true, ["Id"] = _logs.Count });
            }
        });
    }

    public JsonNode FindUser(string email) =>
        string.IsNullOrWhiteSpace(email) ? null : _users.FirstOrDefault(u => string.Equals(S(u, "Email"), email.Trim(), StringComparison.OrdinalIgnoreCase));

    private JsonObject AddContent(JsonNode item)
    {
        int? projectId = I(item, "ProjectId");
        if (!_projects.Any(p => I(p, "Id") == projectId)) return null;
        var content = new JsonObject
        {
            ["Id"] = NextId(_contents), ["ProjectId"] = projectId, ["LineName"] = S(item, "LineName"),
            ["LineContent"] = S(item, "LineContent"), ["CreatedAt"] = Now(), ["UpdatedAt"] = Now()
        };
        _contents.Add(content);
        return content;
    }

    private static int RemoveAll(JsonArray rows, Func<JsonNode, bool> match)
    {
        var gone = rows.Where(match).ToList();
        foreach (var row in gone) rows.Remove(row);
        return gone.Count;
    }

    /// <summary>
    /// Schema-v2 configuration from data/integration.json: every binding key listed there gets a catalogue
    /// parameter ("EasyBusbar.Field.*" in domain 2, the rest in domain 1) named by "Names" or by the key's last
    /// part; each mapping row [type, kind, rule, revit name, external name, fixed value] links a domain-1
    /// parameter to one in domain type+1. Parameters with the same domain and name share one id.
    /// </summary>
    private JsonObject BuildIntegrationConfiguration()
    {
        var source = ReadDataNode("integration.json");
        var ids = new Dictionary<(int, string), int>();
        var parameters = new JsonArray();
        int Id(int domain, string name)
        {
            if (!ids.TryGetValue((domain, name), out int id))
            {
                ids[(domain, name)] = id = ids.Count + 1;
                parameters.Add(new JsonObject { ["Id"] = id, ["ParameterDomain"] = domain, ["ParameterName"] = name });
            }
            return id;
        }

        var names = P(source, "Names") as JsonObject;
        var bindings = new JsonArray();
        foreach (var group in (JsonObject)P(source, "Keys"))
            foreach (string part in group.Value.GetValue<string>().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string key = group.Key + "." + part;
                int domain = group.Key == "EasyBusbar.Field" ? 2 : 1;
                bindings.Add(new JsonObject { ["BindingKey"] = key, ["ParameterId"] = Id(domain, S(names, key) ?? part) });
            }

        var mappings = new JsonArray();
        foreach (JsonArray row in (JsonArray)P(source, "Mappings"))
        {
            int type = row[0].GetValue<int>();
            string revit = row[3].GetValue<string>(), external = row[4].GetValue<string>();
            mappings.Add(new JsonObject
            {
                ["Id"] = mappings.Count + 1, ["RevitParameterId"] = Id(1, revit), ["ExternalParameterId"] = Id(type + 1, external),
                ["IntegrationType"] = type, ["MappingKind"] = row[1].GetValue<int>(), ["RuleKey"] = row[2].GetValue<string>(),
                ["ExternalParameterName"] = external, ["RevitParameterName"] = revit,
                ["FixedValue"] = row.Count > 5 ? row[5]?.GetValue<string>() : null, ["IsActive"] = 1, ["SortOrder"] = mappings.Count + 1
            });
        }

        var families = new JsonArray();
        foreach (var f in (JsonArray)P(source, "FamilyMappings") ?? new JsonArray())
        {
            var copy = (JsonObject)f.DeepClone();
            copy["Id"] = families.Count + 1;
            copy["SortOrder"] = families.Count + 1;
            families.Add(copy);
        }

        return new JsonObject
        {
            ["SchemaVersion"] = P(source, "SchemaVersion")?.DeepClone(), ["ConfigurationVersion"] = S(source, "ConfigurationVersion"),
            ["Parameters"] = parameters, ["Bindings"] = bindings, ["Mappings"] = mappings, ["FamilyMappings"] = families
        };
    }
}
