/*
 * Looks up one SailPlay purchase by its order number.
 */
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Interfaces;

public interface IPurchaseClient
{
    RestResponse<PurchaseResponceContent> GetPurchase(string orderNum);
}
