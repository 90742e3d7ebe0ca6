/*
 * Custom JavaScriptSerializer mapping that lets JSON keys differ from member names.
 * JsonPropertyAttribute names the JSON key for a field or property. On reading, Deserialize looks
 * up each public member by that name, then by exact member name, then case-insensitively, and
 * SetMemberValue converts the value to the member's type. On writing, Serialize uses the same
 * names through GetMemberValue. The serializer applies this converter only to the types in
 * SupportedTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class CustomJsonConverter : JavaScriptConverter
    {
        /// <summary>
        /// Creates the target through its public parameterless constructor. It then visits each
        /// public field and each public read/write, non-indexed property. Members with no matching
        /// key keep their default values.
        /// </summary>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            var allMembers = new List<MemberInfo>();
            allMembers.AddRange(type.GetFields());
            allMembers.AddRange(type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0));

            var o = Activator.CreateInstance(type);

            foreach (var member in allMembers)
            {
                var customJsonPropertyAttribute = (JsonPropertyAttribute)Attribute.GetCustomAttribute(member, typeof(JsonPropertyAttribute));
                // When a JsonProperty name is set but absent from the JSON, lookup falls through
                // to the member's own name.
                if (customJsonPropertyAttribute != null && dictionary.ContainsKey(customJsonPropertyAttribute.Name))
                {
                    SetMemberValue(serializer, member, o, dictionary[customJsonPropertyAttribute.Name]);
                    continue;
                }
                if (dictionary.ContainsKey(member.Name))
                {
                    SetMemberValue(serializer, member, o, dictionary[member.Name]);
                    continue;
                }

                // FirstOrDefault yields a default pair with a null key when nothing matches, and
                // the check below treats that pair as absent. If several keys differ only in case,
                // the first one enumerated wins.
                var pair = dictionary.FirstOrDefault(x => String.Equals(x.Key, member.Name, StringComparison.InvariantCultureIgnoreCase));
                if (!pair.Equals(default(KeyValuePair<string, object>)))
                {
                    SetMemberValue(serializer, member, o, pair.Value);
                }
            }

            return o;
        }
        /// <summary>
        /// ConvertToType lets the serializer turn nested lists and dictionaries into the member's
        /// type, for example the Review-Sources array into List&lt;Source&gt;. Members that are
        /// neither a property nor a field are skipped.
        /// </summary>
        private void SetMemberValue(JavaScriptSerializer serializer, MemberInfo member, object obj, object value)
        {
            if (member is PropertyInfo)
            {
                var propInfo = (PropertyInfo)member;
                propInfo.SetValue(obj, serializer.ConvertToType(value, propInfo.PropertyType), null);
            }
            else if (member is FieldInfo)
            {
                var fieldInfo = (FieldInfo)member;
                fieldInfo.SetValue(obj, serializer.ConvertToType(value, fieldInfo.FieldType));
            }
        }

        /// <summary>
        /// Writes each member under its JsonProperty name when it has one, otherwise under its own
        /// name, so a SourceCollection writes back the hyphenated key. Values go to the serializer
        /// unconverted.
        /// </summary>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            Type type = obj.GetType();

            var allMembers = new List<MemberInfo>();
            allMembers.AddRange(type.GetFields());
            allMembers.AddRange(type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0));

            var dictionary = new Dictionary<string, object>();

            foreach (var member in allMembers)
            {
                var customJsonPropertyAttribute = (JsonPropertyAttribute)Attribute.GetCustomAttribute(member, typeof(JsonPropertyAttribute));
                if (customJsonPropertyAttribute != null)
                {
                    dictionary[customJsonPropertyAttribute.Name] = GetMemberValue(member, obj);
                }
                else
                {
                    dictionary[member.Name] = GetMemberValue(member, obj);
                }
            }

            return dictionary;
        }
        private object GetMemberValue(MemberInfo member, object obj)
        {
            if (member is PropertyInfo)
            {
                var propInfo = (PropertyInfo)member;
                return propInfo.GetValue(obj, null);
            }
            else if (member is FieldInfo)
            {
                var fieldInfo = (FieldInfo)member;
                return fieldInfo.GetValue(obj);
            }
            return null;
        }
        /// <summary>
        /// Only SourceCollection is routed through this converter. The Source items inside it, and
        /// every other type, use the serializer's built-in mapping.
        /// </summary>
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new Type[] { typeof(SourceCollection) }; }
        }
    }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonPropertyAttribute : Attribute
    {
        public JsonPropertyAttribute(string name)
        {
            Name = name;
        }
        public string Name { get; set; }
    }
}
