/*
 * Loads a JSON request, turns its "records" into Entity objects through ToEntity and ToValue, and
 * resolves the plug-in type by trying each listed assembly in turn. It then builds an Organization
 * seeded with those records and a faked execution context for the "target". The plug-in runs with
 * standard output muted, after which the captured trace is printed and the records are written
 * back as JSON through FromEntity and FromValue. Exit code 2 marks a usage or lookup error; a
 * plug-in that throws still ends with 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;

namespace PluginHost
{
    /// <summary>
    /// Example host: runs one plug-in of the five assemblies on a request file (JSON), as the
    /// platform would run it as a step, and prints the trace, the plug-in's exception message and
    /// then every record of the organization.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Type.GetType is asked for "pluginName, assembly" with each name in this order and yields
        /// null where that assembly lacks the class, so the first assembly holding it wins.
        /// pluginName must be the full namespace-qualified class name, e.g.
        /// "InvoicePrint.Plugin.CheckPrint".
        /// </summary>
        static readonly string[] PluginAssemblies = { "InvoicePrint.Plugin", "TimeAndBillingCustomEntities.PlugIn", "TimeNBillingTimeSheet.PlugIn", "DorbeNia", "RENVINIAWorkTypeCost" };

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PluginHost <request.json>");
                return 2;
            }
            // Parse throws on malformed JSON and AsObject throws when the top level is not an
            // object; neither is caught, so such a file ends the process with an unhandled
            // exception instead of exit code 2.
            JsonObject request = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
            // A request without "records" starts from an empty organization; this same list is
            // what gets printed if the plug-in throws.
            List<Entity> records = (request["records"]?.AsArray() ?? new JsonArray()).Select(ToEntity).ToList();
            string pluginName = (string)request["plugin"];
            // Select is lazy, so FirstOrDefault stops probing at the first assembly that resolves
            // the name.
            Type pluginType = PluginAssemblies.Select(assembly => Type.GetType(pluginName + ", " + assembly)).FirstOrDefault(type => type != null);
            if (pluginType == null)
            {
                Console.Error.WriteLine("No plug-in class " + pluginName + " in " + string.Join(", ", PluginAssemblies));
                return 2;
            }

            // Passes the assembly holding Xrm.XrmContext, which carries the ProxyTypesAssembly
            // mark, together with the seeded records.
            Organization organization = new Organization(typeof(Xrm.XrmContext).Assembly, records);
            Entity target = ToEntity(request["target"]);
            // ToEntity gives Guid.Empty when the target has no "id", so a new Guid is drawn to
            // give the target a distinct id for this run.
            if (target.Id == Guid.Empty)
                target.Id = Guid.NewGuid();
            // Missing fields default to stage 40, state 0 and status 0; stage 40 is the platform's
            // post-operation stage, so a request naming no stage runs the plug-in after the main
            // operation.
            XrmFakedPluginExecutionContext context = organization.NewContext((string)request["message"], target, (int?)request["stage"] ?? 40, (int?)request["state"] ?? 0, (int?)request["status"] ?? 0);
            // Depth 1 is the depth of a step fired directly by a request rather than from inside
            // another plug-in.
            context.Depth = (int?)request["depth"] ?? 1;
            // Both user ids are set together; without "userId" they keep whatever NewContext
            // assigned.
            if (request["userId"] != null)
                context.UserId = context.InitiatingUserId = Guid.Parse((string)request["userId"]);
            // Each key becomes the image name the plug-in looks up, e.g. "preImages": {"PreImage":
            // {...}} fills PreEntityImages["PreImage"].
            foreach (KeyValuePair<string, JsonNode> image in request["preImages"]?.AsObject() ?? new JsonObject())
                context.PreEntityImages[image.Key] = ToEntity(image.Value);

            bool failed = false;
            // FakeXrmEasy echoes each trace line to the console; the trace is printed once below.
            TextWriter console = Console.Out;
            // Muting covers only Run; console keeps the real writer so an exception message still
            // reaches it, and restoring it after the catch makes the later WriteLine calls visible
            // again.
            Console.SetOut(TextWriter.Null);
            try
            {
                organization.Run((IPlugin)Activator.CreateInstance(pluginType), context);
            }
            catch (Exception e)
            {
                failed = true;
                // Only the message is shown; inner exceptions and the stack trace are dropped.
                console.WriteLine("Exception: " + e.Message);
            }
            Console.SetOut(console);
            Console.WriteLine("Trace:");
            // DumpTrace returns the lines the plug-in wrote to its tracing service, printed here
            // in one block.
            Console.WriteLine(organization.Context.GetTracingService().DumpTrace());
            // A step that throws rolls the whole operation back, so the records stay as they came.
            Console.WriteLine(failed ? "Records (rolled back):" : "Records:");
            // On failure the parsed input list is printed as it came in; otherwise Records()
            // supplies the organization's records after Run.
            JsonObject output = new JsonObject { ["records"] = new JsonArray((failed ? records : organization.Records()).Select(FromEntity).ToArray()) };
            Console.WriteLine(output.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        /// <summary>
        /// A node without "id" gets Guid.Empty, one without "attributes" gets none, and a missing
        /// "logicalName" leaves LogicalName null.
        /// </summary>
        static Entity ToEntity(JsonNode node)
        {
            Entity entity = new Entity((string)node["logicalName"], node["id"] == null ? Guid.Empty : Guid.Parse((string)node["id"]));
            foreach (KeyValuePair<string, JsonNode> attribute in node["attributes"]?.AsObject() ?? new JsonObject())
                entity[attribute.Key] = ToValue(attribute.Value);
            return entity;
        }

        /// <summary>
        /// Attributes are sorted by key so repeated runs list columns in the same order, whatever
        /// order the plug-in set them in.
        /// </summary>
        static JsonNode FromEntity(Entity entity)
        {
            JsonObject attributes = new JsonObject();
            foreach (KeyValuePair<string, object> attribute in entity.Attributes.OrderBy(a => a.Key))
                attributes[attribute.Key] = FromValue(attribute.Value);
            return new JsonObject { ["logicalName"] = entity.LogicalName, ["id"] = entity.Id.ToString(), ["attributes"] = attributes };
        }

        /// <summary>
        /// The value notation: a JSON string, true or false, or whole number is a string, bool or
        /// int; other types are one-key objects, and a reference names its entity under "ref".
        /// </summary>
        static object ToValue(JsonNode node)
        {
            // A JSON null attribute yields null, so the attribute is stored with a null value
            // rather than left out.
            if (node == null)
                return null;
            if (node is JsonValue value)
            {
                if (value.GetValueKind() == JsonValueKind.String)
                    return value.GetValue<string>();
                // Numbers are always read as int: 3 gives 3, but 2.5 or a value beyond int's range
                // fails, so fractional or large values need the "decimal" or "double" form.
                if (value.GetValueKind() == JsonValueKind.Number)
                    return value.GetValue<int>();
                // Only true and false remain here, since a JSON null already returned above.
                return value.GetValue<bool>();
            }
            JsonObject typed = node.AsObject();
            // The reference form is checked before Single because it has up to three keys, e.g.
            // {"ref": "account", "id": "...", "name": "..."}; a missing name gives a null Name,
            // and a missing id makes Guid.Parse throw.
            if (typed["ref"] != null)
                return new EntityReference((string)typed["ref"], Guid.Parse((string)typed["id"])) { Name = (string)typed["name"] };
            // Every other typed form must have exactly one key; Single throws on an empty object
            // or one with extra keys.
            KeyValuePair<string, JsonNode> only = typed.Single();
            switch (only.Key)
            {
                case "decimal": return (decimal)only.Value;
                case "double": return (double)only.Value;
                case "money": return new Money((decimal)only.Value);
                case "option": return new OptionSetValue((int)only.Value);
                // A date without an offset is taken as UTC and one with an offset is converted to
                // UTC, so the result always has Kind Utc.
                case "date": return DateTime.Parse((string)only.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "guid": return Guid.Parse((string)only.Value);
                default: throw new FormatException("Unknown value " + node.ToJsonString());
            }
        }

        static JsonNode FromValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case string text: return text;
                case bool flag: return flag;
                // Whole numbers come out bare, matching what ToValue reads back as int.
                case int number: return number;
                case long number: return number;
                case decimal number: return new JsonObject { ["decimal"] = number };
                case double number: return new JsonObject { ["double"] = number };
                case Money money: return new JsonObject { ["money"] = money.Value };
                case OptionSetValue option: return new JsonObject { ["option"] = option.Value };
                // ToUniversalTime treats a value of Kind Unspecified as local time before
                // converting; the "o" format of a UTC value ends in Z, which ToValue reads back as
                // the same instant.
                case DateTime date: return new JsonObject { ["date"] = date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) };
                case Guid id: return new JsonObject { ["guid"] = id.ToString() };
                // Mirrors the reference form ToValue accepts; a null Name is written as JSON null.
                case EntityReference reference: return new JsonObject { ["ref"] = reference.LogicalName, ["id"] = reference.Id.ToString(), ["name"] = reference.Name };
                // Any other type falls back to its ToString text, which ToValue would read back as
                // a plain string, not as the original type.
                default: return value.ToString();
            }
        }
    }
}
