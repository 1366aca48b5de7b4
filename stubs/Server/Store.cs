// Stand-in for the product's web server (the Admissions+ school API), not the real service: it keeps
// its data in memory, seeded from seed.json beside it, so that the app can run against this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server
{
    /// <summary>
    /// The stand-in's state: one JSON object read from the seed file, and the bytes of the files
    /// uploaded to it, keyed by their path under the server's root.
    /// </summary>
    public class Store
    {
        #region Fields

        private static readonly Regex UkDate = new(@"^(\d{2})/(\d{2})/(\d{4})$");

        private int _lastId;

        #endregion

        #region Properties

        public JsonObject State { get; }

        public Dictionary<string, byte[]> Files { get; } = new();

        #endregion

        /// <summary>
        /// Reads the seed. Seeded uploads carry their text inline as "content", and files kept at a
        /// fixed path ("files") their bytes as base64 "content"; it moves to Files so that the state
        /// only holds the path it is served from.
        /// </summary>
        public Store(string seedPath)
        {
            State = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
            _lastId = Walk(State).Select(o => int.TryParse(IdOf(o), out var id) ? id : 0).DefaultIfEmpty(0).Max();

            foreach (var upload in Array("uploads").OfType<JsonObject>())
            {
                var files = new JsonArray();
                foreach (var file in upload["files"].AsArray().OfType<JsonObject>())
                {
                    files.Add(SaveFile(Str(file["name"]), System.Text.Encoding.UTF8.GetBytes(Str(file["content"]) ?? "")));
                }

                upload["files"] = files;
            }

            foreach (var file in Objects("files"))
            {
                Files[Str(file["path"])] = Convert.FromBase64String(Str(file["content"]) ?? "");
                file.Remove("content");
            }
        }

        #region State

        /// <summary>
        /// The top-level list of that name, made empty when the seed has none.
        /// </summary>
        public JsonArray Array(string name)
        {
            if (State[name] is not JsonArray array)
            {
                State[name] = array = new JsonArray();
            }

            return array;
        }

        public IEnumerable<JsonObject> Objects(string name) => Array(name).OfType<JsonObject>();

        public string NextId() => (++_lastId).ToString();

        public IEnumerable<JsonObject> StudentsOf(string formId) =>
            Objects("students").Where(s => formId == null || Str(s["application_form_id"]) == formId);

        public JsonObject Student(string id) => Objects("students").FirstOrDefault(s => IdOf(s) == id);

        public IEnumerable<(JsonObject Parent, JsonObject Student)> Parents() =>
            Objects("students").SelectMany(s => (s["parents"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(p => (p, s)));

        public JsonObject User(string email) => Objects("users").FirstOrDefault(u =>
            string.Equals(Str(u["user_email"]), email ?? Str(State["session"]?["user_email"]), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Keeps an uploaded file and gives its record: name, the path it is served from and size.
        /// </summary>
        public JsonObject SaveFile(string name, byte[] bytes)
        {
            var path = $"uploads/{NextId()}/{Uri.EscapeDataString(name ?? "file")}";
            Files[path] = bytes;

            return new JsonObject { ["name"] = name, ["path"] = path, ["size"] = bytes.Length };
        }

        #endregion

        #region JSON helpers

        /// <summary>
        /// Every object in the tree, the root included.
        /// </summary>
        public static IEnumerable<JsonObject> Walk(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                yield return obj;
            }

            var children = node switch
            {
                JsonObject o => o.Select(p => p.Value),
                JsonArray a => a.AsEnumerable(),
                _ => Enumerable.Empty<JsonNode>()
            };

            foreach (var child in children.ToList())
            {
                foreach (var inner in Walk(child))
                {
                    yield return inner;
                }
            }
        }

        /// <summary>
        /// The JSON name of the id of the app's models (GalroLinId); the stand-in's own records
        /// (uploads, tickets) and report files use "id".
        /// </summary>
        public const string IdKey = "pelvania_id";

        public static string IdOf(JsonObject obj) => Str(obj[IdKey]) ?? Str(obj["id"]);

        /// <summary>
        /// A scalar as text (a number or a string alike), else null; blank reads as null.
        /// </summary>
        public static string Str(JsonNode node)
        {
            var text = node is JsonValue value ? value.ToString() : null;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        public static bool? Bool(JsonNode node) => node is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;

        public static Version Ver(JsonNode node) => Version.TryParse(Str(node), out var version) ? version : null;

        /// <summary>
        /// The app sends dates as dd/MM/yyyy and reads them back as yyyy-MM-dd: stored dates are
        /// turned into the second form.
        /// </summary>
        public static JsonNode Normalise(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                foreach (var (key, value) in obj.ToList())
                {
                    if (Normalise(value) is var changed && !ReferenceEquals(changed, value))
                    {
                        obj[key] = changed;
                    }
                }
            }
            else if (node is JsonArray array)
            {
                for (var i = 0; i < array.Count; i++)
                {
                    if (Normalise(array[i]) is var changed && !ReferenceEquals(changed, array[i]))
                    {
                        array[i] = changed;
                    }
                }
            }
            else if (node is JsonValue && UkDate.Match(node.ToString()) is { Success: true } m)
            {
                return $"{m.Groups[3]}-{m.Groups[2]}-{m.Groups[1]}";
            }

            return node;
        }

        /// <summary>
        /// A whole number sent as text becomes a number, as the app's models read ids as ints;
        /// blank text is no id.
        /// </summary>
        public static JsonNode Number(JsonNode node) => node switch
        {
            JsonArray a => new JsonArray(a.Select(Number).ToArray()),
            JsonValue when Str(node) == null => null,
            JsonValue when long.TryParse(Str(node), out var n) => n,
            _ => node?.DeepClone()
        };

        #endregion
    }
}
