/*
 * Configures System.Text.Json polymorphism for DatasetMetadata and reads numbers out of the
 * loosely typed custom-field dictionary. PolymorphicTypeResolver is a type-info modifier: it
 * returns early for every type except the abstract base, and for the base it registers a "$type"
 * discriminator naming one of four derived records. GetDouble accepts a value held as a double in
 * memory or as a JsonElement after deserialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Cyvelio.Metadata
{
    public static class JsonMetadataExtensions
    {
        public static void PolymorphicTypeResolver(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Type != typeof(DatasetMetadata))
                return;

            // Unrecognized discriminators are ignored instead of failing, and a derived type
            // absent from the list below is written with the base type's contract.
            typeInfo.PolymorphismOptions = new JsonPolymorphismOptions
            {
                TypeDiscriminatorPropertyName = "$type",
                IgnoreUnrecognizedTypeDiscriminators = true,
                UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType
            };
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(typeof(RasterMetadata), "RasterMetadata"));
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(typeof(SeismicMetadata), "SeismicMetadata"));
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(typeof(GenericFeatureClassMetadata), "GenericFeatureClassMetadata"));
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(typeof(GenericMetadata), "GenericMetadata"));
        }
    }

    public static class JsonHelpers
    {
        /// <summary>
        /// Example: a double 2.5, a JSON number 2.5 or the text "2.5" all give 2.5; a null
        /// dictionary, a missing key, a bool or unparsable text give the fallback. Text is parsed
        /// with the current culture.
        /// </summary>
        public static double GetDouble(this Dictionary<string, object> fields, string key, double fallback = 0d)
        {
            if (fields != null && fields.TryGetValue(key, out var value))
            {
                if (value is double direct)
                    return direct;

                if (value is JsonElement number && number.ValueKind == JsonValueKind.Number && number.TryGetDouble(out var fromNumber))
                    return fromNumber;

                if (value is JsonElement text && text.ValueKind == JsonValueKind.String && double.TryParse(text.GetString(), out var fromText))
                    return fromText;

                if (value is string s && double.TryParse(s, out var parsed))
                    return parsed;
            }

            return fallback;
        }
    }
}
