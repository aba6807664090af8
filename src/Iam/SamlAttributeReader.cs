using System.Text;
using System.Xml.Linq;

namespace dRBACs.Client.Iam;

public static class SamlAttributeReader
{
    public static Dictionary<string, string> ExtractAttributes(string? rawResponse)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(rawResponse)) return values;

        try
        {
            var value = rawResponse;
            var commaIndex = value.IndexOf(',');
            if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
                value = value[(commaIndex + 1)..];

            var xml = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            foreach (var attribute in XDocument.Parse(xml).Descendants()
                .Where(element => element.Name.LocalName == "Attribute"))
            {
                var name = attribute.Attribute("Name")?.Value;
                if (string.IsNullOrWhiteSpace(name)) continue;

                var nested = attribute.Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "AttributeValue");
                var content = nested?.Value.Trim();
                if (!string.IsNullOrWhiteSpace(content))
                    values[name] = content;
            }
        }
        catch
        {
            // risposta SAML non leggibile: si restituiscono gli attributi letti fin qui.
        }

        return values;
    }
}
