// Stand-in of Unity's JsonUtility over Newtonsoft.Json, with Unity's rules: public fields and [SerializeField] private
// fields (not readonly, not [NonSerialized]), no properties, no dictionaries, no Object references; unknown or
// mismatched members are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                var chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject)) continue;
                    chain.Insert(0, t);
                }
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(Flags))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) continue;
                        Type ft = f.FieldType;
                        // Unity skips fields whose class or struct type lacks [Serializable] and
                        // writes Object references as instance IDs. This stub keeps fields of any
                        // custom type, and it drops Object, delegate and dictionary fields.
                        if (typeof(Object).IsAssignableFrom(ft) || typeof(Delegate).IsAssignableFrom(ft) || typeof(IDictionary).IsAssignableFrom(ft)) continue;
                        list.Add(f);
                    }
                return list;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                // Unity makes the object with its parameterless constructor when it has one, else uninitialized.
                if (c.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                    c.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                c.OverrideCreator = null;
                c.CreatorParameters.Clear();
                return c;
            }
        }

        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Error = (sender, e) => { if (e.CurrentObject != null && e.ErrorContext.Member != null) e.ErrorContext.Handled = true; }
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // Unity's ToJson supports only objects at the top level, so an array, list or
            // primitive passed in directly gives no usable JSON. This stub has no such check and
            // hands any value to Newtonsoft.Json, which writes it as a JSON array or literal.
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            // Unity rejects a target type that is an array or primitive. This stub lets
            // Newtonsoft.Json parse one.
            try { return JsonConvert.DeserializeObject(json, type, s_Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            try { JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
