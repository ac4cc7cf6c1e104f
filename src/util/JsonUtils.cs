/*
 * Wraps Newtonsoft.Json for converting objects to and from text. It lazily creates a settings
 * object whose contract resolver exposes private and public instance members alike. FromJson turns
 * any parse failure into the type's default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace lorverel.util
{
    public static class JsonUtils
    {
        private static JsonSerializerSettings _jsonSerializerSettings=null;

        public static string ToJson(object obj)
        {
            if(_jsonSerializerSettings==null)
                _jsonSerializerSettings = new JsonSerializerSettings
                    {ContractResolver = new ForceJsonSerializePrivatesResolver()};

            return JsonConvert.SerializeObject(obj);
        }
        /// <summary>
        /// Malformed text or a type mismatch returns default(T) instead of throwing: null for
        /// classes and zero for numbers. Callers must check the result.
        /// </summary>
        public static T FromJson<T>(string json,bool ignoreError=false)
        {
            try
            {
                if (_jsonSerializerSettings == null)
                    _jsonSerializerSettings = new JsonSerializerSettings
                        { ContractResolver = new ForceJsonSerializePrivatesResolver() };
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
            }
            return default(T);
        }
    }

    public class ForceJsonSerializePrivatesResolver : DefaultContractResolver
    {
        /// <summary>
        /// Lists every instance property, then every instance field, public or not, and forces each
        /// to be both readable and writable.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var allProps = type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            var properties = allProps.Select(prop => CreateProperty(prop, memberSerialization)).ToList();
            properties.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(field => CreateProperty(field, memberSerialization)).ToList());
            properties.ForEach(p =>
            {
                p.Writable = true;
                p.Readable = true;
            });
            return properties;
        }
    }
}
