// Stand-in for iiko Front's API (Resto.Front.Api): edit sessions and the extensions that submit one edit.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    // Изменения ждут в сессии, пока IOperationService.SubmitChanges их не применит
    public interface IEditSession
    {
        void DeleteOrderItem(IOrderStub order, IOrderItem orderItem);
        void AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size, OrderItemCourse course);
        void AddOrderModifierItem(Guid id, int amount, IProduct product, IProductGroup? productGroup, IOrderStub order, IOrderModifiableItemStub parent, IProductSize? size, OrderItemCourse? course);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem orderItem, IOrderStub order);
        INewOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size, OrderItemCourse course);
        INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid id, IProduct product, IOrderStub order, INewOrderCompoundItemStub compoundItem, IProductSize? size);
        INewOrderCompoundItemComponentStub AddSecondaryComponent(Guid id, IProduct product, IOrderStub order, INewOrderCompoundItemStub compoundItem, IProductSize? size);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub;

    public interface IOrderGuestItemStub;

    // Позиция, к которой можно добавить модификатор: блюдо, составное блюдо или его компонент
    public interface IOrderModifiableItemStub;

    public interface INewOrderCompoundItemStub : IOrderModifiableItemStub;

    public interface INewOrderCompoundItemComponentStub : IOrderModifiableItemStub;
}

namespace Resto.Front.Api.Extensions
{
    // Каждый метод — одна сессия редактирования, сразу применённая
    public static class OperationServiceExtensions
    {
        public static void AddOrderProductItem(this IOperationService operationService, Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size, ICredentials credentials, OrderItemCourse course)
            => Submit(operationService, credentials, session => session.AddOrderProductItem(id, amount, product, order, guest, size, course));

        public static void AddOrderModifierItem(this IOperationService operationService, Guid id, int amount, IProduct product, IProductGroup? productGroup, IOrderStub order, IOrderProductItem productItem, ICredentials credentials)
            => Submit(operationService, credentials, session => session.AddOrderModifierItem(id, amount, product, productGroup, order, productItem, null, null));

        public static void ChangeOrderCookingItemAmount(this IOperationService operationService, decimal amount, IOrderCookingItem orderItem, IOrderStub order, ICredentials credentials)
            => Submit(operationService, credentials, session => session.ChangeOrderCookingItemAmount(amount, orderItem, order));

        private static void Submit(IOperationService operationService, ICredentials credentials, Action<IEditSession> edit)
        {
            var session = operationService.CreateEditSession();
            edit(session);
            operationService.SubmitChanges(session, credentials);
        }
    }
}
