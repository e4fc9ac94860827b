using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AlraTia.App.Services;

/// <summary>
/// Projects newer Wordprocessing shorthand flags onto their authoritative Word
/// 2016 attributes for Word's legacy schema validator.
/// </summary>
public static class ReportOfficeCompatibility
{
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static void Normalize(MainDocumentPart main)
    {
        // Table setup, whole-report repairs, and final output validation must
        // all consider the same package parts.  A body-only repair can leave a
        // shorthand header/footer feature for a later validator to misreport.
        var parts = new OpenXmlElement[] { main.Document, main.StyleDefinitionsPart?.Styles }
            .Concat(main.HeaderParts.Select(part => part.Header))
            .Concat(main.FooterParts.Select(part => part.Footer))
            .ToList();

        // OfType drops the null entry left when the package has no style definitions part.
        foreach (var part in parts.OfType<OpenXmlElement>())
            NormalizeTableLooks(part);
    }

    public static void NormalizeTableLooks(OpenXmlElement root)
    {
        (string Name, int Value)[] flags =
        {
            ("firstRow", 0x0020), ("lastRow", 0x0040), ("firstColumn", 0x0080),
            ("lastColumn", 0x0100), ("noHBand", 0x0200), ("noVBand", 0x0400)
        };

        // Example: Val "04A0" with firstRow="0" clears bit 0x0020, so Val becomes "0480" and the
        // firstRow attribute is removed.
        foreach (var tableLook in root.Descendants<TableLook>())
        {
            // TableLook may carry shorthand booleans.  Word 2016's
            // checked-in schema keeps the eponymous Val flags as the accepted
            // representation, so expand recognised shorthand into Val before the
            // validator sees the package.  A nonstandard/custom namespace is not
            // recognised Wordprocessing input and is intentionally left untouched.
            var attributes = tableLook.GetAttributes()
                .Where(attribute => attribute.NamespaceUri == WordNamespace)
                .ToDictionary(attribute => attribute.LocalName, attribute => attribute.Value);
            // Looks with no shorthand are skipped, so their Val keeps its original text and case.
            if (!flags.Any(flag => attributes.ContainsKey(flag.Name))) continue;

            // A missing or unparsable Val starts from zero, so only the shorthand flags end up
            // set.
            int.TryParse(tableLook.Val?.Value, NumberStyles.HexNumber,
                         CultureInfo.InvariantCulture, out var value);
            foreach (var (name, bit) in flags)
            {
                if (attributes.TryGetValue(name, out var raw))
                {
                    // Any other text, including an unknown word, counts as off and clears the bit.
                    bool enabled = raw is "1" or "true" or "on";
                    value = enabled ? value | bit : value & ~bit;
                    tableLook.RemoveAttribute(name, WordNamespace);
                }
            }
            // Always written as four uppercase hex digits.
            tableLook.Val = value.ToString("X4", CultureInfo.InvariantCulture);
        }
    }
}
