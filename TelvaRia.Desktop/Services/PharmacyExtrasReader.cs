using System.Text.Json;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Enums;

namespace TelvaRia.Desktop.Services
{
    /// <summary>
    /// Reads the pharmacy-only fields out of a product's <c>ExtendedPropertiesJson</c> blob
    /// into a <see cref="PharmacyProductExtras"/>. Outside a pharmacy, for an empty blob,
    /// or for a blob that doesn't parse, the result is null.
    /// </summary>
    public static class PharmacyExtrasReader
    {
        public static PharmacyProductExtras? TryParse(LocalProduct product, BusinessType businessType)
        {
            // The literal "{}" is the only blob skipped before parsing; other content is passed to
            // the deserializer.
            if (businessType != BusinessType.Pharmacy ||
                product.ExtendedPropertiesJson == "{}")
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<PharmacyProductExtras>(product.ExtendedPropertiesJson);
            }
            catch
            {
                return null;
            }
        }
    }
}
