/*
 * Holds a SailPlay purchase cart as PurchaseClient deserializes it from snake_case JSON; positions
 * name their product by SKU and may point at a parent position through ParentPositionNum.
 */
namespace Clients.SailPlay.Models;

public class PurchaseCart
{
    public PurchaseCartContent? Cart { get; set; }
}

public class PurchaseCartContent
{
    public List<PurchaseCartPosition>? Positions { get; set; }
}

public class PurchaseCartPosition
{
    public int Num { get; set; }
    public string? ParentPositionNum { get; set; }
    public PurchaseProduct Product { get; set; } = new();
    public decimal Quantity { get; set; }
    /// <summary>
    /// Kept as text, "0" when the field is absent from the JSON.
    /// </summary>
    public string IsModifier { get; set; } = "0";
}

public class PurchaseProduct
{
    public string Sku { get; set; } = "";
}
