// Stand-in for the choice-type JSON converter of the Pine library; no registry serves Pine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pine.Json;

/// <summary>
/// Writes one case of a choice type as {"CaseName":[field, ...]}, the fields in constructor order.
/// The cases are the nested records that derive from the abstract choice type, generic ones included.
/// </summary>
public class JsonConverterForChoiceType : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsAbstract && CaseTypes(typeToConvert).Any();

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(ConverterForChoiceType<>).MakeGenericType(typeToConvert));

    static IEnumerable<Type> CaseTypes(Type choiceType) =>
        choiceType.GetNestedTypes()
        .Select(nested => nested.IsGenericTypeDefinition ? nested.MakeGenericType(choiceType.GetGenericArguments()) : nested)
        .Where(choiceType.IsAssignableFrom);

    static ParameterInfo[] CaseFields(Type caseType) =>
        caseType.GetConstructors().MaxBy(constructor => constructor.GetParameters().Length).GetParameters();

    class ConverterForChoiceType<ChoiceT> : JsonConverter<ChoiceT>
    {
        readonly IReadOnlyDictionary<string, Type> caseTypes = CaseTypes(typeof(ChoiceT)).ToDictionary(caseType => caseType.Name);

        public override ChoiceT Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject || !reader.Read() || reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Expected an object with one property naming the case of " + typeToConvert.Name);

            var caseName = reader.GetString();

            if (!caseTypes.TryGetValue(caseName, out var caseType))
                throw new JsonException("Unknown case '" + caseName + "' of " + typeToConvert.Name);

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException("Expected an array of the fields of " + caseName);

            var fields = CaseFields(caseType);
            var arguments = new object[fields.Length];

            for (var i = 0; i < fields.Length; ++i)
            {
                reader.Read();
                arguments[i] = JsonSerializer.Deserialize(ref reader, fields[i].ParameterType, options);
            }

            if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray)
                throw new JsonException(caseName + " takes " + fields.Length + " fields");

            reader.Read();

            return (ChoiceT)Activator.CreateInstance(caseType, arguments);
        }

        public override void Write(Utf8JsonWriter writer, ChoiceT value, JsonSerializerOptions options)
        {
            var caseType = value.GetType();

            writer.WriteStartObject();
            writer.WriteStartArray(caseType.Name);

            foreach (var field in CaseFields(caseType))
                JsonSerializer.Serialize(writer, caseType.GetProperty(field.Name).GetValue(value), field.ParameterType, options);

            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }
}
