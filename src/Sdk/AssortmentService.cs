/*
 * Finds the iiko product for a SailPlay SKU by scanning the host's active products.
 */
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;

namespace Plugin.Sdk.Services;

public class AssortmentService : IAssortmentService
{
    private readonly IOperationService _operationService;

    public AssortmentService(IOperationService operationService)
    {
        _operationService = operationService;
    }

    // SKU в SailPlay — это артикул (Number) активного продукта iiko
    public IProduct? GetProductByIdentifier(string sku)
    {
        // Scans the list on each call; when numbers repeat the first match wins, and null comes
        // back when none match.
        return _operationService.GetActiveProducts().FirstOrDefault(product => product.Number == sku);
    }
}
