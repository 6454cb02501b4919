/*
 * A stand-in for the game, not the game: item JSON attributes over Newtonsoft.Json, and the string
 * attributes that an item stack carries.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    /// <summary>A value of item JSON; a missing key gives an empty object, whose As… give the default.</summary>
    public class JsonObject
    {
        readonly JToken token;

        public JsonObject(JToken token) { this.token = token; }

        public JsonObject this[string key] => new JsonObject((token as JObject)?[key]);

        public bool Exists => token != null && token.Type != JTokenType.Null;

        public string AsString(string defaultValue = null) => Exists ? token.ToObject<string>() : defaultValue;

        public bool AsBool(bool defaultValue = false) => Exists ? token.ToObject<bool>() : defaultValue;

        public int AsInt(int defaultValue = 0) => Exists ? token.ToObject<int>() : defaultValue;
    }

    public class StringAttribute
    {
        public string value;

        public StringAttribute(string value) { this.value = value; }
    }

    public class TreeAttribute
    {
        readonly Dictionary<string, StringAttribute> values = new Dictionary<string, StringAttribute>();

        public StringAttribute this[string key]
        {
            get => values.GetValueOrDefault(key);
            set => values[key] = value;
        }

        public bool HasAttribute(string key) => values.ContainsKey(key);

        public string GetString(string key, string defaultValue = null) => values.TryGetValue(key, out var attribute) ? attribute.value : defaultValue;

        public void SetString(string key, string value) => values[key] = new StringAttribute(value);
    }
}
