// Stand-in for iiko Front's API (Resto.Front.Api): orders and the assortment, only what this plug-in reads.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IOrderGuestItem : IOrderGuestItemStub;

    public interface IOrderItem;

    public interface IOrderCookingItem : IOrderItem, IOrderModifiableItemStub
    {
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
    }

    public enum OrderItemCourse
    {
        Unknown,
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        IProductScale? Scale { get; }
        IProduct? Template { get; }
        IReadOnlyList<IProductGroupModifier> GetGroupModifiers();
    }

    public interface IProductScale
    {
        IProductSize? DefaultSize { get; }
    }

    public interface IProductSize;

    public interface IProductGroup
    {
        string Name { get; }
    }

    public interface IProductGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IReadOnlyList<IProductChildModifier> Items { get; }
    }

    public interface IProductChildModifier
    {
        IProduct Product { get; }
    }
}
