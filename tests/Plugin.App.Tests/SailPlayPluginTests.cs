using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.UI;
using Xunit;

namespace Plugin.App.Tests;

// Плагин создаётся так же, как его создаёт хост; кнопка нажимается с вводом кассира из консоли
public class SailPlayPluginTests : IDisposable
{
    /// <summary>
    /// Expected tree for purchase 1001: items indented two spaces, their modifiers and compound
    /// components four, a component's modifiers six, as Order.ToString writes them; the raw literal
    /// ends with one newline, like the last AppendLine.
    /// </summary>
    private const string Dishes = """
          [101] Бургер x2
            [301] Сырный соус x1 (Соусы)
          [102] Картофель фри x1
          [302] Кетчуп x1
          Составное блюдо x2
            [201] Половина Маргарита
            [202] Половина Пепперони
              [303] Халапеньо x1 (Добавки к пицце)

        """;
    /// <summary>
    /// Each test builds a new host, so its first order is number 1.
    /// </summary>
    private const string EmptyOrder = "Заказ №1\n";

    private readonly OperationService _host = new(Path.Combine(AppContext.BaseDirectory, "assortment.json"));
    private readonly SailPlayPlugin _plugin;
    private readonly Order _order;

    /// <summary>
    /// Runs once before the first test; the plug-in sends its requests to the BaseAddress read from
    /// sailplay.json, which these tests need to reach this server.
    /// </summary>
    static SailPlayPluginTests() => SailPlayServer.Create([]).StartAsync().Wait();

    public SailPlayPluginTests()
    {
        PluginContext.Operations = _host;
        _plugin = new SailPlayPlugin();
        _order = _host.CreateOrder();
    }

    public void Dispose() => _plugin.Dispose();

    /// <summary>
    /// Passing operationService makes it the button's os, which lets FailingSubmits sit between the
    /// duplicate service and the host.
    /// </summary>
    private string Press(string input, IOperationService? operationService = null)
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        _host.Buttons.Single(button => button.Caption == "Повторить заказ SailPlay").Press(_order, operationService ?? _host);
        return output.ToString();
    }

    [Theory]
    [InlineData("1001", Dishes)]
    [InlineData("1006", "  [101] Бургер x2\n    [301] Сырный соус x1 (Соусы)\n")]
    public void RepeatsPurchaseInOrder(string spOrderNum, string dishes)
    {
        Press(spOrderNum + "\n");

        Assert.Equal(EmptyOrder + dishes, _order.ToString());
    }

    [Fact]
    public void OrderWithPositionsIsClearedOnYesAndKeptOnNo()
    {
        // The second press finds positions already there: answer 1 clears them first, leaving one
        // copy; answer 2 keeps them, so the third press leaves two.
        Press("1001\n");

        Press("1001\n1\n");
        Assert.Equal(EmptyOrder + Dishes, _order.ToString());

        Press("1001\n2\n");
        Assert.Equal(EmptyOrder + Dishes + Dishes, _order.ToString());
    }

    [Theory]
    [InlineData("9999", "Не удалось найти заказ в системе SailPlay")]
    [InlineData("1003", "Не удалось найти заказ в системе SailPlay")]
    [InlineData("1002", "Заказ не содержал блюд в системе SailPlay")]
    [InlineData("1005", "Заказ не содержал блюд в системе SailPlay")]
    public void PurchaseThatCannotBeRepeatedWarnsAndChangesNothing(string spOrderNum, string warning)
    {
        Assert.Contains(warning, Press(spOrderNum + "\n"));
        Assert.Equal(EmptyOrder, _order.ToString());
    }

    [Fact]
    public void PurchaseWithUnknownSkusAddsNothing()
    {
        var output = Press("1004\n");

        Assert.Equal(EmptyOrder, _order.ToString());
        Assert.DoesNotContain("Позиции заказа обновятся", output);
    }

    [Fact]
    public void SubmitRejectedAsModifiedIsRetriedThreeTimes()
    {
        // Submits one to three throw and the fourth succeeds, so retries bring the whole purchase
        // in with no failure notice.
        var output = Press("1001\n", new FailingSubmits(_host, 3));

        Assert.Equal(EmptyOrder + Dishes, _order.ToString());
        Assert.DoesNotContain("Не удалось добавить", output);
    }

    [Fact]
    public void PositionThatFailsToAddIsListedInNotification()
    {
        // With four rejections the first position, [101], fails on every attempt and is reported
        // in the notification.
        var output = Press("1001\n", new FailingSubmits(_host, 4));

        Assert.Contains("Не удалось добавить следующие позиции\n[101] Бургер\n[ПРОДОЛЖИТЬ]", output);
        Assert.DoesNotContain("[101]", _order.ToString());
    }

    // Хост, у которого первые отправки изменений отклоняются, будто заказ изменили на другой кассе
    private class FailingSubmits(IOperationService host, int failedSubmits) : IOperationService
    {
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            // One count serves every submit through this wrapper, whichever position it belongs
            // to.
            if (failedSubmits-- > 0)
                throw new EntityModifiedException("Заказ изменён");
            host.SubmitChanges(editSession, credentials);
        }

        /// <summary>
        /// Runs the operation on this wrapper rather than the host, so submits made inside it also
        /// pass the failure count.
        /// </summary>
        public void ExecuteContinuousOperation(Action<IOperationService> operation) => operation(this);
        public void AddWarningMessage(string message) => host.AddWarningMessage(message);
        public IEditSession CreateEditSession() => host.CreateEditSession();
        public IOrder GetOrderById(Guid orderId) => host.GetOrderById(orderId);
        public IReadOnlyList<IProduct> GetActiveProducts() => host.GetActiveProducts();
        public ICredentials GetCredentials() => host.GetCredentials();
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
            => host.AddButtonToOrderEditScreen(caption, callback);
    }
}
