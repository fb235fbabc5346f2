/*
 * Looks up an iiko product by a SailPlay SKU, or null.
 */
using Resto.Front.Api.Data.Assortment;

namespace Plugin.Sdk.Interfaces;

public interface IAssortmentService
{
    IProduct? GetProductByIdentifier(string sku);
}
