/*
 * Converts JSON to and from a tree of IFlexObject nodes with Newtonsoft.Json. Reading dispatches
 * on the current token: objects go to ReadObject and arrays to ReadList, and both recurse back
 * into ReadValue for nested values, while scalars become FlexValue. Object members are stored with
 * scalars unwrapped and nested containers kept as nodes, and null or empty members are dropped.
 * The static ServerMode and InternKeys settings are shared by every converter instance. In server
 * mode whole-number members are narrowed to the smallest fitting integer type, and interning makes
 * repeated keys and short strings share one string instance.
 */
using Newtonsoft.Json;
using System.Collections.Immutable;
using System.Collections.Generic;
using System;
using System.Linq.Expressions;

namespace V.DB
{
    public class FlexConverter : JsonConverter
    {
        static bool serverMode;
        /// <summary>
        /// Turning ServerMode on also turns InternKeys on; turning it off leaves InternKeys as it
        /// was.
        /// </summary>
        public static bool ServerMode
        {
            get => serverMode;
            set
            {
                serverMode = value;
                if (serverMode)
                {
                    InternKeys = true;
                }
            }
        }
        /// <summary>
        /// When true, ReadObject interns every property name and ReadValue interns string values
        /// shorter than six characters.
        /// </summary>
        public static bool InternKeys { get; set; }
        /// <summary>
        /// These cached types are compared with objectType in ReadValue to decide whether a JSON
        /// null becomes null or a FlexValue.
        /// </summary>
        static Type ObjectType = typeof(FlexObject);
        static Type ArrayType = typeof(FlexArray);
        static Type ValueType = typeof(FlexValue);

        /// <summary>
        /// Shared across threads; GetDefaultValue locks on this dictionary for each read and each
        /// write.
        /// </summary>
        public static Dictionary<Type, object> DefaultValues { get; } = new Dictionary<Type, object>();

        /// <summary>
        /// Returns default(type) boxed as object, for example 0 for int, false for bool and null
        /// for any reference type, and caches the result per type.
        /// </summary>
        public static object GetDefaultValue(Type type)
        {
            object v;
            bool found;
            lock (DefaultValues)
            {
                found = DefaultValues.TryGetValue(type, out v);
            }

            if (!found)
            {
                if (type == null)
                {
                    throw new ArgumentNullException(nameof(type));
                }
                
                // Compiles a lambda returning default(type) converted to object, so value types
                // come back boxed. The lock is not held while compiling, so two threads may both
                // compute an entry and the later write replaces the earlier one.
                v = Expression.Lambda<Func<object>>(
                        Expression.Convert(
                             Expression.Default(type),
                             typeof(object)
                        )
                   ).Compile().Invoke();

                lock (DefaultValues)
                {
                    DefaultValues[type] = v;
                }
            }


            return v;
        }

        /// <summary>
        /// A null value is written as JSON null, and any value that is not an IFlexObject throws.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else if (value is FlexObject fo)
            {
                // FlexObject is checked before IFlexObject because its GetValue returns the object
                // itself, and serializing that would route straight back into this converter.
                serializer.Serialize(writer, fo.Members);
            }
            else if (value is IFlexObject iFo)
            {
                serializer.Serialize(writer, iFo.GetValue());
                
            }
            else
            {
                throw new Exception("Types was not Flex (" + value.GetType().Name + ")");
            }
        }

        /// <summary>
        /// existingValue is ignored; a new tree is built on every call.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return ReadValue(reader, objectType);
        }

        /// <summary>
        /// Expects the reader to be on the value's first token; for containers it returns with the
        /// reader on the matching end token.
        /// </summary>
        IFlexObject ReadValue(JsonReader reader, Type objectType)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    return ReadObject(reader, objectType);
                case JsonToken.StartArray:
                    return ReadList(reader, objectType);
                // A null becomes a real null only when the requested type is FlexObject or
                // FlexArray, and otherwise a FlexValue wrapping null. objectType is passed down
                // unchanged, so nested nulls follow the same rule as the root.
                case JsonToken.Null:
                    if (objectType == ObjectType)
                    {
                        return null;
                    }
                    else if (objectType == ArrayType)
                    {
                        return null;
                    }
                    return new FlexValue(reader.Value);
                default:
                    // Only short strings are interned: "abc" (3 characters) is, "abcdef" (6) is
                    // not.
                    if (InternKeys && reader.TokenType == JsonToken.String 
                        && reader.Value != null
                        && reader.Value.ToString().Length < 6)
                    {
                        return new FlexValue(string.Intern(reader.Value.ToString()));
                    }
                    // Any other token that IsPrimitiveToken accepts is wrapped with its raw reader
                    // value; any token it rejects throws.
                    if (reader.TokenType.IsPrimitiveToken())
                    {
                        return new FlexValue(reader.Value);
                    }

                    throw new Exception(string.Format("Unexpected token when converting FlexObject: {0}", reader.TokenType));
            }
        }

        /// <summary>
        /// Collects elements until EndArray, skipping comments. Elements are not filtered, so nulls
        /// produced by ReadValue stay in the array. Running out of input throws.
        /// </summary>
        private IFlexObject ReadList(JsonReader reader, Type objectType)
        {
            var list = new List<IFlexObject>();
            while (reader.Read())
            {

                switch (reader.TokenType)
                {
                    case JsonToken.EndArray:
                        return new FlexArray(list.ToArray());
                    case JsonToken.Comment:
                        break;
                    default:
                        list.Add(ReadValue(reader, objectType));
                        break;
                }
            }

            throw new Exception("Unexpected end when reading FlexObject[].");
        }

        /// <summary>
        /// Builds the members in an immutable dictionary builder. Tokens other than PropertyName,
        /// EndObject and Comment are skipped.
        /// </summary>
        private IFlexObject ReadObject(JsonReader reader, Type objectType)
        {
            var result = ImmutableDictionary.CreateBuilder<string, object>();
            
            while (reader.Read())
            {

                switch (reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        var key = reader.Value.ToString();
                        // Advances from the property name to its value; running out of input here
                        // means the JSON was cut short.
                        if (!reader.Read())
                        {
                            throw new Exception("Unexpected end when reading FlexObject.");
                        }
                        if (InternKeys)
                        {
                            key = string.Intern(key);
                        }
                        var value = ReadValue(reader, objectType);
                        // Server-mode narrowing applies only to non-null, non-empty values whose
                        // payload is a long, int, short, decimal, double or float; it may replace
                        // value with a smaller FlexValue.
                        if (value != null && ServerMode && !value.IsEmpty)
                        {
                            var v = value.GetValue();
                            switch (v)
                            {
                                case long value2:
                                    TryShrink(ref value, value2);
                                    break;
                                case int value2:
                                    TryShrink(ref value, value2);
                                    break;
                                case short value2:
                                    TryShrink(ref value, value2);
                                    break;
                                case decimal value2:
                                    TryShrink(ref value, value2);
                                    break;
                                case double value2:
                                    TryShrink(ref value, value2);
                                    break;
                                case float value2:
                                    TryShrink(ref value, value2);
                                    break;
                            }
                        }
                        // Null results and values reporting IsEmpty are not stored, so their keys
                        // are absent from the resulting object.
                        if (value != null && !value.IsEmpty)
                        {
                            // FlexValue is stored as its raw payload and containers as nodes,
                            // matching how FlexObject.SetValue stores members.
                            if (value is FlexValue flexValue)
                            {
                                result.Add(key, value.GetValue());
                            }
                            else
                            {
                                result.Add(key, value);
                            }
                        }
                        
                        break;
                    case JsonToken.EndObject:
                        return new FlexObject(result.ToImmutable());
                    case JsonToken.Comment:
                        break;
                }
            }

            throw new Exception("Unexpected end when reading FlexObject.");
        }

        /// <summary>
        /// A decimal with a fractional part is kept as is. A whole one is cast to long and
        /// narrowed, so 42.0m becomes a byte of 42.
        /// </summary>
        void TryShrink(ref IFlexObject value, decimal decimalObj)
        {
            if (decimalObj % decimal.One != decimal.Zero)
            {
                return;
            }

            TryShrink(ref value, (long)decimalObj);
        }

        /// <summary>
        /// 3.5 % 1 is 0.5, so 3.5 is kept as a double, while 3.0 becomes the long 3 and then a
        /// byte.
        /// </summary>
        void TryShrink(ref IFlexObject value, double doubleObj)
        {
            if (doubleObj % 1 != 0)
            {
                return;
            }

            TryShrink(ref value, (long)doubleObj);
        }

        void TryShrink(ref IFlexObject value, float floatObj)
        {
            if (floatObj % 1 != 0)
            {
                return;
            }

            TryShrink(ref value, (long)floatObj);
        }

        /// <summary>
        /// Negative values at or above -32768 become short, and other negatives at or above
        /// int.MinValue become int. Non-negative values become byte up to 255, ushort up to 65535
        /// and uint up to uint.MaxValue. For example, -5 becomes short, 300 becomes ushort and
        /// 70000 becomes uint. Anything outside these ranges leaves value unchanged in its original
        /// type, and negatives never become sbyte.
        /// </summary>
        void TryShrink(ref IFlexObject value, long longObj)
        {
            if (longObj < 0)
            {
                if (longObj >= short.MinValue)
                {
                    value = new FlexValue((short)longObj);
                    return;
                }
                if (longObj >= int.MinValue)
                {
                    value = new FlexValue((int)longObj);
                    return;
                }
            }
            else
            {
                if (longObj <= byte.MaxValue)
                {
                    value = new FlexValue((byte)longObj);
                    return;
                }
                if (longObj <= ushort.MaxValue)
                {
                    value = new FlexValue((ushort)longObj);
                    return;
                }
                if (longObj <= uint.MaxValue)
                {
                    value = new FlexValue((uint)longObj);
                    return;
                }
            }
        }

        /// <summary>
        /// Matches IFlexObject itself and every type that implements it.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(IFlexObject).IsAssignableFrom(objectType);
        }
    }
}
