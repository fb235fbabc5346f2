// Stand-in for the iiko Front host behind its API: orders, edit sessions, buttons and the assortment, kept in memory.
using System.Text;
using System.Text.Json.Nodes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory;

public class OperationService(string assortmentFile) : IOperationService
{
    private readonly List<Product> _products = Product.Load(assortmentFile);
    private readonly ICredentials _credentials = new Credentials();

    public List<Order> Orders { get; } = [];
    public List<Button> Buttons { get; } = [];

    public Order CreateOrder()
    {
        var order = new Order(Orders.Count + 1);
        Orders.Add(order);
        return order;
    }

    /// <summary>
    /// Prints to the console, where the real host shows the warning on the cash register screen.
    /// </summary>
    public void AddWarningMessage(string message) => Console.WriteLine(message);
    public IEditSession CreateEditSession() => new EditSession();
    public IOrder GetOrderById(Guid orderId) => Orders.Single(order => order.Id == orderId);
    /// <summary>
    /// Credentials are ignored and the queued changes run with no check that the order is
    /// unchanged, so this stub never throws the EntityModifiedException the real host raises for an
    /// order changed since it was read.
    /// </summary>
    public void SubmitChanges(IEditSession editSession, ICredentials credentials) => ((EditSession)editSession).Apply();
    public void ExecuteContinuousOperation(Action<IOperationService> operation) => operation(this);
    public IReadOnlyList<IProduct> GetActiveProducts() => _products;
    public ICredentials GetCredentials() => _credentials;

    public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
    {
        var button = new Button(caption, callback, Buttons);
        Buttons.Add(button);
        return button;
    }

    private class Credentials : ICredentials;
}

public class Button(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, List<Button> buttons) : IDisposable
{
    public string Caption => caption;
    public void Press(IOrder order, IOperationService os) => callback((order, os, new ConsoleViewManager()));
    public void Dispose() => buttons.Remove(this);
}

public class ConsoleViewManager : IViewManager
{
    public string? ShowKeyboard(string caption)
    {
        Console.WriteLine(caption);
        return Console.ReadLine();
    }
}

public class EditSession : IEditSession
{
    private readonly List<Action> _changes = [];

    public void Apply() => _changes.ForEach(change => change());

    public void DeleteOrderItem(IOrderStub order, IOrderItem orderItem)
        => _changes.Add(() => ((Order)order).Items.Remove(orderItem));

    /// <summary>
    /// Guest, size and course are dropped here; on the real host an order item keeps its guest,
    /// size and course.
    /// </summary>
    public void AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size, OrderItemCourse course)
        => _changes.Add(() => ((Order)order).Items.Add(new OrderProductItem(id, product, amount)));

    public void AddOrderModifierItem(Guid id, int amount, IProduct product, IProductGroup? productGroup, IOrderStub order, IOrderModifiableItemStub parent, IProductSize? size, OrderItemCourse? course)
        => _changes.Add(() => ((ModifiableItem)parent).Modifiers.Add(new OrderModifierItem(product, amount, productGroup)));

    public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem orderItem, IOrderStub order)
        => _changes.Add(() => ((CookingItem)orderItem).Amount = amount);

    public INewOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size, OrderItemCourse course)
    {
        var compoundItem = new OrderCompoundItem();
        _changes.Add(() => ((Order)order).Items.Add(compoundItem));
        return compoundItem;
    }

    public INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid id, IProduct product, IOrderStub order, INewOrderCompoundItemStub compoundItem, IProductSize? size)
        => AddComponent(product, component => ((OrderCompoundItem)compoundItem).Primary = component);

    public INewOrderCompoundItemComponentStub AddSecondaryComponent(Guid id, IProduct product, IOrderStub order, INewOrderCompoundItemStub compoundItem, IProductSize? size)
        => AddComponent(product, component => ((OrderCompoundItem)compoundItem).Secondary = component);

    private OrderCompoundItemComponent AddComponent(IProduct product, Action<OrderCompoundItemComponent> attach)
    {
        var component = new OrderCompoundItemComponent(product);
        _changes.Add(() => attach(component));
        return component;
    }
}

public class Order(int number) : IOrder
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Number => number;
    public IReadOnlyList<IOrderGuestItem> Guests { get; } = [new Guest()];
    public List<IOrderItem> Items { get; } = [];
    IReadOnlyList<IOrderItem> IOrder.Items => Items;

    // Дерево заказа: позиции с количеством, под ними модификаторы с группой, у составных блюд — компоненты
    public override string ToString()
    {
        var tree = new StringBuilder($"Заказ №{Number}\n");
        foreach (var item in Items)
        {
            if (item is OrderProductItem productItem)
                AppendItem(tree, 1, $"{productItem.Product} x{productItem.Amount}", productItem);
            if (item is OrderCompoundItem compoundItem)
            {
                AppendItem(tree, 1, $"Составное блюдо x{compoundItem.Amount}", compoundItem);
                foreach (var component in new[] { compoundItem.Primary, compoundItem.Secondary }.OfType<OrderCompoundItemComponent>())
                    AppendItem(tree, 2, $"{component.Product}", component);
            }
        }
        return tree.ToString();
    }

    private static void AppendItem(StringBuilder tree, int depth, string line, ModifiableItem item)
    {
        tree.Append(' ', depth * 2).AppendLine(line);
        foreach (var modifier in item.Modifiers)
            tree.Append(' ', depth * 2 + 2).AppendLine($"{modifier.Product} x{modifier.Amount} ({modifier.ProductGroup?.Name})");
    }

    private class Guest : IOrderGuestItem;
}

public class ModifiableItem : IOrderModifiableItemStub
{
    public List<OrderModifierItem> Modifiers { get; } = [];
}

public class CookingItem(decimal amount) : ModifiableItem, IOrderCookingItem
{
    public decimal Amount { get; set; } = amount;
}

public class OrderProductItem(Guid id, IProduct product, decimal amount) : CookingItem(amount), IOrderProductItem
{
    public Guid Id => id;
    public IProduct Product => product;
    public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
}

public class OrderCompoundItem() : CookingItem(1), IOrderCompoundItem, INewOrderCompoundItemStub
{
    public OrderCompoundItemComponent Primary { get; set; } = null!;
    public OrderCompoundItemComponent? Secondary { get; set; }
    public IOrderCompoundItemComponent PrimaryComponent => Primary;
}

public class OrderCompoundItemComponent(IProduct product) : ModifiableItem, IOrderCompoundItemComponent, INewOrderCompoundItemComponentStub
{
    public IProduct Product => product;
}

public record OrderModifierItem(IProduct Product, decimal Amount, IProductGroup? ProductGroup) : IOrderModifierItem;

public class Product(string number, string name) : IProduct
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Number => number;
    public string Name => name;
    /// <summary>
    /// Always null here, while products in a real assortment may carry a size scale.
    /// </summary>
    public IProductScale? Scale => null;
    public IProduct? Template => null;
    public List<IProductGroupModifier> GroupModifiers { get; } = [];
    public IReadOnlyList<IProductGroupModifier> GetGroupModifiers() => GroupModifiers;
    public override string ToString() => $"[{Number}] {Name}";

    // Файл ассортимента: [{ "number", "name", "groupModifiers": [{ "name", "products": [номера] }] }]
    public static List<Product> Load(string file)
    {
        var entries = JsonNode.Parse(File.ReadAllText(file))!.AsArray();
        var products = entries.Select(entry => new Product((string)entry!["number"]!, (string)entry["name"]!)).ToList();
        foreach (var (entry, product) in entries.Zip(products))
            foreach (var group in entry!["groupModifiers"]?.AsArray() ?? [])
                product.GroupModifiers.Add(new ProductGroupModifier(
                    new ProductGroup((string)group!["name"]!),
                    group["products"]!.AsArray().Select(number => new ProductChildModifier(products.Single(p => p.Number == (string)number!))).ToList()));
        return products;
    }
}

public record ProductGroup(string Name) : IProductGroup;

public record ProductGroupModifier(IProductGroup ProductGroup, IReadOnlyList<IProductChildModifier> Items) : IProductGroupModifier;

public record ProductChildModifier(IProduct Product) : IProductChildModifier;
