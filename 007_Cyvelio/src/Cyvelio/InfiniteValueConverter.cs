using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvelio
{
    /// <summary>
    /// Writes a NaN or infinite float or double as JSON null, which System.Text.Json otherwise
    /// refuses to write; a null read back becomes NaN.
    /// </summary>
    public class InfiniteValueConverter<T> : JsonConverter<T> where T : struct, IFloatingPointIeee754<T>
    {
        public override T Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType == JsonTokenType.Null ? T.NaN : T.CreateChecked(reader.GetDouble());
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            if (!T.IsFinite(value))
                writer.WriteNullValue();
            else if (value is float f)
                writer.WriteNumberValue(f);
            else
                writer.WriteNumberValue(double.CreateChecked(value));
        }
    }
}
