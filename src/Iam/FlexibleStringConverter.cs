using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dRBACs.Client.Iam;

/// <summary>
/// Legge come stringa i valori che l'IAM talvolta serializza come numeri o booleani; i numeri
/// sono resi in cultura invariante, i booleani nella loro forma JSON canonica. Gli altri token
/// (oggetti, array) sono saltati e letti come <c>null</c>.
/// </summary>
public class FlexibleStringConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                return reader.TryGetInt64(out var n)
                    ? n.ToString(CultureInfo.InvariantCulture)
                    : reader.GetDouble().ToString(CultureInfo.InvariantCulture);
            case JsonTokenType.True:
                return "true";
            case JsonTokenType.False:
                return "false";
            case JsonTokenType.Null:
                return null;
            default:
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
