/*
 * Turns a property identifier, matched case-insensitively against either its code or its id in the
 * generated property table, into that entry's canonical code; null becomes empty, and blank or
 * unknown input is returned unchanged.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;
using DraveVan.PhoneTile.Layouts.Targeting;

public static class LayoutPropertyCode
{
    public static string ResolveGameCode(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return identifier ?? string.Empty;
        }

        foreach (GeneratedLayoutApplyProperty property in GeneratedLayoutApplyProperties.Properties)
        {
            if (string.Equals(property.PropertyCode, identifier, StringComparison.OrdinalIgnoreCase))
            {
                return property.PropertyCode;
            }
        }
        // Codes get a full pass first, so a code equal to another entry's id still resolves to
        // itself.
        foreach (GeneratedLayoutApplyProperty property in GeneratedLayoutApplyProperties.Properties)
        {
            if (string.Equals(property.PropertyId, identifier, StringComparison.OrdinalIgnoreCase))
            {
                return property.PropertyCode;
            }
        }
        return identifier;
    }
}
