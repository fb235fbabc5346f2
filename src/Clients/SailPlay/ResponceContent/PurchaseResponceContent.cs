/*
 * SailPlay purchase answer: status, optional error code and the cart.
 */
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;

namespace Clients.SailPlay.ResponceContent;

public class PurchaseResponceContent
{
    public ResponceStatus Status { get; set; }
    public ResponceStatusCode StatusCode { get; set; }
    public PurchaseCart? Cart { get; set; }
}
