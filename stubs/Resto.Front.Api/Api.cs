// Stand-in for iiko Front's API (Resto.Front.Api): only the types and members this plug-in calls.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable;

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; } = null!;
    }

    public interface IOperationService
    {
        void AddWarningMessage(string message);
        IEditSession CreateEditSession();
        IOrder GetOrderById(Guid orderId);
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void ExecuteContinuousOperation(Action<IOperationService> operation);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IReadOnlyList<IProduct> GetActiveProducts();
        ICredentials GetCredentials();
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials;
}

namespace Resto.Front.Api.Exceptions
{
    // Заказ изменился с тех пор, как его прочитали
    public class EntityModifiedException(string message) : Exception(message);
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        string? ShowKeyboard(string caption);
    }
}
