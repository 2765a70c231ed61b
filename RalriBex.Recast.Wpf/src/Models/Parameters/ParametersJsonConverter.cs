/*
 * Converts effect parameters to and from a two-property JSON object. Write stores the runtime
 * class's short name under "Type" and the parameter itself under "Data". Read looks that name up
 * to choose the class that "Data" is deserialized into. Only the four classes in the switch can be
 * read back; any other name throws JsonException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalriBex.Recast.Wpf.Models.Parameters
{
    /// <summary>
    /// Writes each effect parameter with its concrete type, so settings.json restores the same
    /// parameter classes with their names, ranges and values.
    /// </summary>
    public class ParametersJsonConverter : JsonConverter<IEffectParameter>
    {
        private const string TypeProperty = "Type";
        private const string DataProperty = "Data";

        public override IEffectParameter Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue buffers the whole object, so "Type" can be looked up before "Data"
            // whatever their order in the text, and the using statement returns the document's
            // pooled memory.
            using (var document = JsonDocument.ParseValue(ref reader))
            {
                var root = document.RootElement;
                var type = ParameterType(root.GetProperty(TypeProperty).GetString());
                return (IEffectParameter)root.GetProperty(DataProperty).Deserialize(type, options);
            }
        }

        public override void Write(Utf8JsonWriter writer, IEffectParameter value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString(TypeProperty, value.GetType().Name);
            writer.WritePropertyName(DataProperty);
            // Serializing with the concrete runtime type writes the subclass's own properties,
            // such as MinValue and Step. It does not reenter this converter, which by default
            // handles only IEffectParameter itself.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
            writer.WriteEndObject();
        }

        private static Type ParameterType(string name)
        {
            switch (name)
            {
                // The cases compare against nameof values. Renaming a parameter class changes the
                // name Write stores, and settings written under the old name then fail in the
                // default branch.
                case nameof(IntEffectParameter):
                    return typeof(IntEffectParameter);
                case nameof(DoubleEffectParameter):
                    return typeof(DoubleEffectParameter);
                case nameof(BoolEffectParameter):
                    return typeof(BoolEffectParameter);
                case nameof(FileEffectParameter):
                    return typeof(FileEffectParameter);
                default:
                    throw new JsonException($"Unknown effect parameter type '{name}'.");
            }
        }
    }
}
