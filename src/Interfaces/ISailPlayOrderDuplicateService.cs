/*
 * Repeats a SailPlay purchase, given its order number, in an iiko Front order.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

public interface ISailPlayOrderDuplicateService
{
    void DuplicateSailPlayOrder(IOrder order, string spOrderNum, IOperationService? operationService = null, IViewManager? viewManager = null);
}
