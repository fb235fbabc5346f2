/*
 * Copies the cart of a purchase fetched from SailPlay into an open iiko front order.
 * DuplicateSailPlayOrder fetches the purchase and, after a yes/no dialog, may clear the order's
 * current items. It maps each cart position to a SailPlayItem whose iiko product is found by SKU,
 * then passes that list to AddProductPositions. AddProductPositions runs three continuous
 * operations in a fixed order: root products, then standalone modifiers, then modifiers of roots
 * and compound groups. The last pass finds each root by the Guid recorded in the shared
 * rootProductIdsByNum dictionary during the first pass. Every write re-reads the order by id
 * inside RetryIfEntityModified, and failed items are gathered into one notification.
 */
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Services.SailPlay;

public class SailPlayOrderDuplicateService : ISailPlayOrderDuplicateService
{
    private readonly IDialogService _dialogService;
    private readonly IOperationService _operationService;
    private readonly IPurchaseClient _purchaseClient;
    private readonly IAssortmentService _assortmentService;
    /// <summary>
    /// Passed to every SubmitChanges and add call that changes the order on the terminal.
    /// </summary>
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;

    /// <summary>
    /// Stores the injected services; the operation service kept here is the default whenever a
    /// caller of DuplicateSailPlayOrder passes none.
    /// </summary>
    public SailPlayOrderDuplicateService(
        IOperationService operationService,
        IDialogService dialogService,
        IPurchaseClient purchaseClient,
        IAssortmentService assortmentService,
        ICredentials credentials,
        ILogger logger)
    {
        _operationService = operationService;
        _dialogService = dialogService;
        _purchaseClient = purchaseClient;
        _assortmentService = assortmentService;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// Returns without adding anything when the purchase is not found, its cart has no positions,
    /// or no position resolves to an iiko product. Errors from adding positions are logged, not
    /// rethrown.
    /// </summary>
    public void DuplicateSailPlayOrder(IOrder order, string spOrderNum, IOperationService? operationService = null, IViewManager? viewManager = null)
    {
        _logger.Information("Начал работу метод дублирования заказа из СП с номером {Num}", spOrderNum);
        // A caller-supplied operation service, for example one bound to a continuous operation,
        // takes priority over the injected one.
        operationService = operationService is not null ? operationService : _operationService;

        var purchase = GetPurchase(spOrderNum);
        if (purchase is null)
        {
            operationService.AddWarningMessage("Не удалось найти заказ в системе SailPlay");
            _logger.WithoutSentry().Warning("Не удалось найти заказ {Num} в системе SailPlay. Дублирование отменено", spOrderNum);
            return;
        }

        // Any null level in Cart.Cart.Positions counts as zero positions, so the direct
        // dereference of the same chain further down only runs on a non-empty list.
        if ((purchase.Cart?.Cart?.Positions?.Count ?? 0) <= 0)
        {
            operationService.AddWarningMessage("Заказ не содержал блюд в системе SailPlay");
            _logger.WithoutSentry().Warning("Заказ {Num} не содержал блюд в системе SailPlay. Дублирование отменено", spOrderNum);
            return;
        }

        // The operator is asked only when the order already has items; answering no keeps them and
        // the SailPlay positions are appended.
        if (order.Items?.Count > 0)
        {
            var removeItems = _dialogService.ShowYesNo("Повторение заказа из SailPlay", "Заказ уже имеет позиции, удалить их?", "ДА", "НЕТ");
            if (removeItems)
            {
                _logger.Information("Позиции заказа {Num}:{Id} будут удалены.", order.Number, order.Id);

                // All deletions go into one edit session submitted at once. On
                // EntityModifiedException the whole lambda reruns, creating a new session and
                // re-reading the order so the deletes target the current item set.
                RetryIfEntityModified(() =>
                {
                    var session = operationService.CreateEditSession();
                    // Обновляем состояние заказа, чтобы дублировать с самыми свежими данными
                    order = operationService.GetOrderById(order.Id);
                    foreach (var orderItem in order.Items)
                    {
                        session.DeleteOrderItem(order, orderItem);
                    }

                    operationService.SubmitChanges(session, _credentials);
                });
            }
            else
            {
                _logger.Information("Заказ будет дублирован к текущим позициям.", order.Number, order.Id);
            }
        }

        // A position whose SKU has no iiko product converts to null and is dropped here. If
        // nothing remains, the method returns after logging, and the operator gets no on-screen
        // message.
        var sailPlayItems = purchase.Cart.Cart.Positions.Select(SailPlayItemConvert).Where(item => item is not null).ToList();
        if (sailPlayItems == null || sailPlayItems.Count == 0)
        {
            _logger.WithoutSentry().Warning("Все продукты дублируемого из СП заказа {Num} не удалось найти в коменлатуре Iiko", spOrderNum);
            return;
        }

        // Any exception from the three passes, including an order without guests, ends up in this
        // catch; the note below is still shown afterwards.
        try
        {
            AddProductPositions(operationService, sailPlayItems, order);
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex, "Не удалось корректно продублировать заказ сайлплея {Num}. Ошибка: {ErMsg}", spOrderNum, ex.Message);
        }
        operationService.AddWarningMessage("Позиции заказа обновятся при возврате в окно редактирования заказа");
    }

    /// <summary>
    /// Adds the converted items in three passes, each inside its own continuous operation. Per-item
    /// failures are caught, collected as display names, and shown together once all passes finish.
    /// The order variable is reassigned after every re-read, so later steps always use the latest
    /// fetched snapshot.
    /// </summary>
    public void AddProductPositions(IOperationService operationService, List<SailPlayItem> sailPlayItems, IOrder order)
    {
        _logger.Information(
            "Начал работу метод добавления позиций в заказе {Num}:{Id}. Сформированная для дублирования модель: {Items}",
            order.Number, 
            order.Id,
            sailPlayItems.Select(x => $"SailPlay ID: {x.Num}, Iiko Product: [{x.IikoProduct?.Number}] {x.IikoProduct.Name}"));

        // Во избежания потери контекста разные позиции обрабатывать через continious операции
        var failedItems = new List<string>();
        var rootProductIdsByNum = new Dictionary<string, Guid>();
        // Every added position goes to the order's first guest; First throws when the order has no
        // guests.
        var currentGuest = order.Guests.First();


        // Pass one adds top-level dishes, meaning non-modifier positions without a parent, each
        // with up to three retries.
        operationService.ExecuteContinuousOperation(operationService =>
        {
            foreach (var spItem in sailPlayItems.Where(item => item.IsRootProduct))
            {
                try
                {
                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);
                        // The Guid is created inside the retried lambda and stored only after the
                        // add call returns. A retried attempt therefore uses a fresh id, and the
                        // dictionary only ever holds the id of the add that succeeded.
                        var rootProductId = Guid.NewGuid();
                        operationService.AddOrderProductItem(
                            rootProductId,
                            spItem.Amount,
                            spItem.IikoProduct,
                            order,
                            currentGuest,
                            spItem.IikoProduct.Scale?.DefaultSize,
                            _credentials,
                            OrderItemCourse.Unknown
                        );
                        // сохраняем идентификатор позиции, созданной в заказе, чтобы затем корректно привязывать
                        // модификаторы, которые в интерфейсе отображаются «деревом» у родителя
                        rootProductIdsByNum[spItem.Num] = rootProductId;
                    }, 3);
                }
                catch (Exception ex)
                {
                    // A root that fails here has no dictionary entry, so pass three later skips
                    // its modifiers with a warning.
                    LogFailedItem(ex, "IOrderProductItem", spItem, failedItems);
                }
            }
        });

        // Pass two adds modifier positions that have no parent as ordinary product items at the
        // top level of the order.
        operationService.ExecuteContinuousOperation(operationService =>
        {
            foreach (var spItem in sailPlayItems.Where(item => item.IsStandaloneModifier))
            {
                try
                {
                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);
                        operationService.AddOrderProductItem(
                            Guid.NewGuid(),
                            spItem.Amount,
                            spItem.IikoProduct,
                            order,
                            currentGuest,
                            spItem.IikoProduct.Scale?.DefaultSize,
                            _credentials,
                            OrderItemCourse.Unknown
                        );
                    }, 3);
                }
                catch (Exception ex)
                {
                    LogFailedItem(ex, "Модификатор IOrderModifierItem для IOrderProductItem", spItem, failedItems);
                }
            }
        });

        // Pass three attaches modifiers to the roots from pass one, then builds compound items
        // from components that have a parent.
        operationService.ExecuteContinuousOperation(operationService =>
        {
            // Set of the SailPlay numbers of root positions, used to select only modifiers whose
            // parent is a top-level dish.
            var rootProductNums = sailPlayItems
                .Where(item => item.IsRootProduct)
                .Select(item => item.Num)
                .ToHashSet();

            // Re-read once before the loop. Inside each retried add the order is re-read again, so
            // later iterations search the refreshed item list.
            order = operationService.GetOrderById(order.Id);

            // При редактировании любой позиции резко увеличивается вероятность возникновения
            // Retry Exception EntityModifiedException. Retry политика решает проблему

            foreach (var spItem in sailPlayItems.Where(item =>
                item.IsModifierPosition &&
                !string.IsNullOrEmpty(item.ParentNum) &&
                rootProductNums.Contains(item.ParentNum!)))
            {

                // поиск родительской позиции выполняется ровно по номеру блюда в SailPlay 
                if (!rootProductIdsByNum.TryGetValue(spItem.ParentNum!, out var rootProductId))
                {
                    // The parent was a root but its add failed in pass one. This modifier is only
                    // logged and is not placed in failedItems.
                    _logger.Warning(
                        "Не удалось добавить модификатор, блюдо-родитель из обычных позиций не было добавлено. ProductNumber: {ProductNumber}, ProductName: {ProductName}, ParentNum: {ParentNum}",
                        spItem.IikoProduct?.Number,
                        spItem.IikoProduct?.Name,
                        spItem.ParentNum);
                    continue;
                }


                try
                {
                    // Сопоставляем модификатор с его родительской позицией-по тому идентификатору, который мы
                    // получили выше. Это позволяет размещать корректно модификатор внутри позиции,
                    // а не создавать его на том же уровне, что и основное блюдо, как после повторного открытия окна
                    var productItem = order.Items
                        .OfType<IOrderProductItem>()
                        .FirstOrDefault(item => item.Id == rootProductId);

                    if (productItem == null)
                    {
                        // Throwing sends this modifier to the catch below, which records it as
                        // failed.
                        throw new InvalidOperationException("В заказе найдено блюдо-родитель для модификатора. ParentNum: " + spItem.ParentNum);
                    }
                    // Rounded up to a whole number, for example 1.5 becomes 2. It is used only for
                    // the duplicate check below.
                    var requiredAmount = (int)Math.Ceiling(spItem.Amount);

                    var existingModifiers = productItem.AssignedModifiers;
                    // A modifier is skipped when the parent already carries the same product in at
                    // least the required amount, such as one already present on the item when this
                    // pass reaches it.
                    var alreadyExists = existingModifiers?.Any(modifier =>
                        modifier.Product?.Id == spItem.IikoProduct.Id &&
                        modifier.Amount >= requiredAmount
                    ) == true;

                    if (alreadyExists)
                    {
                        _logger.Information(
                            "Модификатор уже добавлен к блюду (возможно fixed simple), повторное добавление пропущено. ProductNumber: {ProductNumber}, ProductName: {ProductName}, ParentProduct: {ParentProductName}",
                            spItem.IikoProduct.Number,
                            spItem.IikoProduct.Name,
                            productItem.Product?.Name);
                        continue;
                    }

                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);

                        operationService.AddOrderModifierItem(
                            Guid.NewGuid(),
                            (int)Math.Ceiling(spItem.Amount / productItem.Amount),//iiko считает что я хочу добавить 2 модификатора, а не один с Amount = 2
                            spItem.IikoProduct,
                            TryGetProductGroup(sailPlayItems, spItem),
                            order,
                            productItem,
                            _credentials
                        );
                    }, 3);
                }
                catch (Exception ex)
                {
                    LogFailedItem(ex, "IOrderModifierItem", spItem, failedItems);
                }

            }

            // Корректируем не сложные позиции, т.е. позиции у которых ProductGroup имеет значение.
            // Другими словами модификаторы, количество которых имеет сложный расчет.
            // Пример: - товар не модификатор
            //         - - товар не модификатор
            //         - - - модификатор простой, возможно фиксированный с указанием количества и граммажа
            //         - - - товар модификатор с простым количеством
            //         
            foreach (var compoundGroup in sailPlayItems
                .Where(item => item.IsCompoundComponent)
                .GroupBy(item => item.ParentNum)
            )
            {
                var compoundRootNum = compoundGroup.Key;
                var components = compoundGroup.ToList();
                var groupNums = components
                    .Select(component => component.Num)
                    .Append(compoundRootNum)
                    .ToHashSet();
                var modifiers = sailPlayItems
                    .Where(item => item.IsModifierPosition && !string.IsNullOrEmpty(item.ParentNum) && groupNums.Contains(item.ParentNum))
                    .ToList();

                try
                {
                    // Метод AddCompoundGroup пересоздаёт составные позиции, когда IikoProduct - КОМЛЕКТ, поэтому отдельно корректируем количество скорректированных блюд. 
                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);

                        var editSession = operationService.CreateEditSession();
                        AddCompoundGroup(editSession, order, currentGuest, compoundRootNum, components, sailPlayItems);
                        operationService.SubmitChanges(editSession, _credentials);
                    });

                    // 3 - max get orderItems count

                    for (var i = 0; i < 3; i++)
                    {
                        order = operationService.GetOrderById(order.Id);

                        // Takes the last compound item in the order whose primary product number
                        // matches any component of this group, which is taken to be the one just
                        // submitted.
                        var compoundRootItem = order.Items.LastOrDefault(item =>
                            item is IOrderCompoundItem rootCompound &&
                            compoundGroup.Any(x => x.IikoProduct.Number == rootCompound.PrimaryComponent.Product.Number));

                        foreach (var orderItem in order.Items)
                        {
                            if (orderItem is IOrderCompoundItem compoundItem)
                            {
                                var component = components.FirstOrDefault(x => x.IikoProduct.Number == compoundItem.PrimaryComponent.Product.Number);

                                // сопоставляем количество IOrderCompoundItem с SailPlayItem
                                if (component != null && compoundItem.PrimaryComponent.Product.Id == component.IikoProduct.Id)
                                {
                                    i = 3;//выйдет из внешнего цикла
                                    if (component != null)
                                    {
                                        // The compound item's amount is set to the matched
                                        // component's SailPlay quantity, for example 2 when the
                                        // component had quantity 2.
                                        if (compoundRootItem is IOrderCompoundItem orderCookingItem)
                                            operationService.ChangeOrderCookingItemAmount(
                                                        component.Amount,
                                                        orderCookingItem,
                                                        order,
                                                        _credentials);// здесь могло быть 3 возможных суммы во всей транзакции
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed group is reported under its first component only.
                    var component = components.FirstOrDefault();
                    LogFailedItem(ex, "IOrderCompoundItem", component, failedItems);
                }
            }
        });

        // The notification dialog appears only when at least one item failed; otherwise the method
        // ends silently.
        if (failedItems.Count > 0)
        {
            ShowFailedProducts(failedItems);
        }
    }

    private void ShowFailedProducts(List<string> failedProducts)
    {
        // Each failed item is shown as "[number] name" on its own line.
        _dialogService.ShowNotification("Не удалось добавить следующие позиции", string.Join("\n", failedProducts), "ПРОДОЛЖИТЬ");
    }
    /// <summary>
    /// Finds the group modifier of the parent's product whose items include spItem's product, and
    /// returns that group modifier's product group, or null when none matches.
    /// </summary>
    private IProductGroup? TryGetModifierProductGroup(SailPlayItem parentItem, SailPlayItem spItem)
    {
        var groupModifier = parentItem.IikoProduct
            .GetGroupModifiers()
            .FirstOrDefault(x => x.Items.Any(item => item.Product.Id == spItem.IikoProduct.Id));

        return groupModifier?.ProductGroup;
    }
    private IProductGroup? TryGetProductGroup(List<SailPlayItem> sailPlayItems, SailPlayItem spItem)
    {
        // The parent is the first converted position whose Num equals this item's ParentNum.
        var parentItem = sailPlayItems.FirstOrDefault(x => x.Num == spItem.ParentNum);
        return TryGetModifierProductGroup(parentItem, spItem);
    }
    private IProductGroup? TryGetCompoundProductGroup(List<SailPlayItem> sailPlayItems, SailPlayItem spItem)
    {
        // For a modifier placed on the compound itself, the group source is the first non-modifier
        // position sharing its ParentNum, which is a component of the same compound.
        var compoundItem = sailPlayItems.FirstOrDefault(x => !x.IsModifierPosition && x.ParentNum == spItem.ParentNum);
        return TryGetModifierProductGroup(compoundItem, spItem);
    }

    private void LogFailedItem(Exception ex, string itemType, SailPlayItem spItem, List<string> failedItems)
    {
        // Records the "[number] name" line shown later in the failure dialog, then logs with
        // product details when a product is present.
        failedItems.Add($"[{spItem.IikoProduct.Number}] {spItem.IikoProduct.Name}");
        if (spItem?.IikoProduct is null)
        {
            _logger.Error(ex, "Не удалось добавить {ItemType} в заказ из-за ошибки. Num: {Num}",
            itemType, spItem?.Num);
        }
        else
        {
            _logger.Error(ex, "Не удалось добавить {ItemType} в заказ из-за ошибки. ProductNumber: {ProductNumber}, ProductName: {ProductName}",
                itemType, spItem.IikoProduct.Number, spItem.IikoProduct.Name);
        }
    }

    /// <summary>
    /// Builds one compound item in the given session without submitting it. The first component
    /// with a product becomes the primary component, and the first other component becomes the
    /// secondary. Positions whose ParentNum equals a component's Num become that component's
    /// modifiers. Modifiers sharing the primary's ParentNum are attached to the compound root
    /// itself.
    /// </summary>
    private void AddCompoundGroup(IEditSession editSession, IOrderStub order, IOrderGuestItemStub guest, string compoundRootNum, List<SailPlayItem> components, List<SailPlayItem> sailPlayItems)
    {

        // Корректируем не сложные позиции, т.е. позиции у которых ProductGroup имеет значение.
        // Другими словами модификаторы, количество которых имеет сложный расчет.
        // Пример: - товар не модификатор
        //         - - товар не модификатор
        //         - - - модификатор простой, возможно фиксированный с указанием количества и граммажа
        //         - - - товар модификатор с простым количеством
        //         - - - товар модификатор который может иметь фиксированное количество
        var rootItem = new Dictionary<string, INewOrderCompoundItemStub>();
        var childItem = new Dictionary<string, INewOrderCompoundItemComponentStub>();

        // Основной/первичный компонент
        var primaryItem = components.FirstOrDefault(x => x.IikoProduct is not null);
        // With no resolvable component nothing is added to the session, and the caller still
        // submits the empty session.
        if (primaryItem is null)
        {
            _logger.Error("Ошибка добавление составной позиции. IProduct был null");
            return;
        }
        // The size comes from the product's own scale, falling back to its template's scale, and
        // is null when neither exists.
        var compoundRoot = editSession.AddOrderCompoundItem(
            primaryItem.IikoProduct,
            order,
            guest,
            primaryItem.IikoProduct.Scale?.DefaultSize ?? primaryItem.IikoProduct.Template?.Scale?.DefaultSize,
            OrderItemCourse.Unknown
        );

        // Компонентам присваиваем идентификаторы позиций(айтема) в SailPlay. А для корректировки/дополнения родительских позиций используем идентификаторы родителей. Таким образом можем определить и установить количество в IOrderCompoundItem, без проблем с повторением блюд в заказе и правильным сопоставлением в окне редактирования заказа
        rootItem[compoundRootNum] = compoundRoot;

        var compoundPrimaryComponent = editSession.AddPrimaryComponent(Guid.NewGuid(), primaryItem.IikoProduct, order, compoundRoot, null);
        childItem[primaryItem.Num] = compoundPrimaryComponent;

        // Reference comparison. Only one secondary is taken, so with three or more components, the
        // ones after the second are not placed.
        var secondaryItem = components.FirstOrDefault(x => x != primaryItem);

        if (secondaryItem != null)
        {
            var compoundSecondaryComponent = editSession.AddSecondaryComponent(Guid.NewGuid(), secondaryItem.IikoProduct, order, compoundRoot, null);
            childItem[secondaryItem.Num] = compoundSecondaryComponent;

            // Создаем список модификаторов вторичной составной позиции
            var secondaryChildModifiers = sailPlayItems
                .Where(x => x.ParentNum == secondaryItem.Num)
                .ToList();

            // Добавим модификаторы, относящиеся ко вторичному компоненту
            if (secondaryChildModifiers != null && secondaryChildModifiers.Any())
            {
                foreach (var modifierForSecondaryComponent in secondaryChildModifiers)
                {
                    editSession.AddOrderModifierItem(
                        Guid.NewGuid(),
                        (int)Math.Ceiling(modifierForSecondaryComponent.Amount / secondaryItem.Amount),
                        modifierForSecondaryComponent.IikoProduct,
                        TryGetProductGroup(sailPlayItems, modifierForSecondaryComponent),
                        order,
                        compoundSecondaryComponent,
                        null,
                        null
                    );
                }
            }
        }

        // Positions whose parent is the primary component become its modifiers, with the same
        // per-unit division by the primary's amount.
        var primaryChildModifiers = sailPlayItems
            .Where(x => x.ParentNum == primaryItem.Num)
            .ToList();

        if (primaryChildModifiers != null && primaryChildModifiers.Any())
        {
            foreach (var modifierForPrimaryComponent in primaryChildModifiers)
            {
                editSession.AddOrderModifierItem(
                    Guid.NewGuid(),
                    (int)Math.Ceiling(modifierForPrimaryComponent.Amount / primaryItem.Amount),
                    modifierForPrimaryComponent.IikoProduct,
                    TryGetProductGroup(sailPlayItems, modifierForPrimaryComponent),
                    order,
                    compoundPrimaryComponent,
                    null,
                    null
                );
            }
        }

        // The primary's ParentNum is the compound group key, so these are modifiers placed
        // directly on the compound; their amount is divided by the primary's amount.
        var compoundChildModifiers = sailPlayItems
            .Where(x => x.IsModifierPosition && x.ParentNum == primaryItem.ParentNum)
            .ToList();

        if (compoundChildModifiers != null && compoundChildModifiers.Any())
        {
            foreach (var compoundChildModifier in compoundChildModifiers)
            {
                editSession.AddOrderModifierItem(
                    Guid.NewGuid(),
                    (int)Math.Ceiling(compoundChildModifier.Amount / primaryItem.Amount),
                    compoundChildModifier.IikoProduct,
                    TryGetCompoundProductGroup(sailPlayItems, compoundChildModifier),
                    order,
                    compoundRoot,
                    null,
                    null
                );
            }
        }
    }

    /// <summary>
    /// Resolves a SailPlay SKU through the assortment identifier lookup and logs an error when
    /// nothing matches.
    /// </summary>
    private IProduct? GetIikoProductBySku(string sku)
    {

        var product = _assortmentService.GetProductByIdentifier(sku);
        if (product is null)
        {
            _logger.Error("Не удалось найти продукт любимого заказа, sku: {Sku}", sku);
        }

        return product;
    }

    /// <summary>
    /// Returns null when the SKU has no iiko product, and DuplicateSailPlayOrder filters those
    /// nulls out before adding anything.
    /// </summary>
    private SailPlayItem? SailPlayItemConvert(PurchaseCartPosition position)
    {
        // Num and ParentNum are kept as strings, and every parent lookup and grouping compares
        // these string values.
        var spItem = new SailPlayItem()
        {
            Num = position.Num.ToString(),
            ParentNum = NormalizeParentNum(position.ParentPositionNum),
            IikoProduct = GetIikoProductBySku(position.Product.Sku),
            Amount = position.Quantity,
            IsModifier = position.IsModifier,
        };

        if (spItem.IikoProduct is null)
        {
            _logger.WithoutSentry().Warning("В номеклатуре iiko не удалось найти позицию из карта СП. sku: {Sku}", position.Product?.Sku);
            return null;
        }

        return spItem;
    }

    private static string? NormalizeParentNum(string? parentNum)
    {
        // SailPlay uses 0/empty to indicate a top-level item. Normalize to null so downstream
        // logic can rely on a consistent "no parent" convention.
        if (string.IsNullOrEmpty(parentNum) || parentNum == "0")
        {
            return null;
        }

        return parentNum;
    }

    /// <summary>
    /// Returns the purchase data only when the response status is Ok. A duplicate-transaction error
    /// is logged as fatal and any other response yields null, which DuplicateSailPlayOrder reports
    /// as not found.
    /// </summary>
    public PurchaseResponceContent? GetPurchase(string spOrderNum)
    {
        var responce = _purchaseClient.GetPurchase(spOrderNum);
        if (responce?.Data?.Status == ResponceStatus.Ok)
        {
            return responce.Data;
        }
        else if (responce?.Data?.Status == ResponceStatus.Error && responce.Data.StatusCode == ResponceStatusCode.TransactionDuplicateSailPlay)
        {
            _logger.Fatal("У заказа SP {Num} есть дубликат в системе, получить заказ невозможно без id сайлплея", spOrderNum);
            return null;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Polly runs the action once and retries only on EntityModifiedException, up to retryCount
    /// more times; with the default of 3 that is four attempts in all. Other exceptions, and the
    /// last EntityModifiedException, propagate to the caller.
    /// </summary>
    private void RetryIfEntityModified(Action actionToExecute, int retryCount = 3)
    {
        var retryPolicy = Policy
            .Handle<EntityModifiedException>()
            .Retry(retryCount, (ex, retryAttempt) =>
            {
                _logger.Information("Попытка {RetryAttempt} выполнить метод {Method} не удалась, ошибка: {ErrorMessage}",
                    retryAttempt,
                    nameof(actionToExecute),
                    ex.Message);
            });

        retryPolicy.Execute(actionToExecute);
    }

    /// <summary>
    /// One converted cart position. Its modifier flag and whether it has a parent place it in
    /// exactly one of four groups: root product, compound component, standalone modifier, or
    /// modifier with a parent.
    /// </summary>
    public class SailPlayItem
    {
        public string Num { get; set; }
        public string? ParentNum { get; set; }
        public IProduct? IikoProduct { get; set; }
        public decimal Amount { get; set; }
        public string IsModifier { get; set; }

        /// <summary>
        /// Only the exact string "1" marks a modifier; any other value, including null, counts as a
        /// non-modifier.
        /// </summary>
        public bool IsModifierPosition => IsModifier == "1";
        public bool IsRootProduct => !IsModifierPosition && string.IsNullOrEmpty(ParentNum);
        public bool IsCompoundComponent => !IsModifierPosition && !string.IsNullOrEmpty(ParentNum);
        public bool IsStandaloneModifier => IsModifierPosition && string.IsNullOrEmpty(ParentNum);
    }
}
