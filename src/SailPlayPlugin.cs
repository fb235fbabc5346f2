/*
 * Sets the plug-in up when the host creates it: sailplay.json and the log folder are found beside
 * the assembly, and the SailPlay client, assortment lookup, dialogs and host operations are wired
 * into one duplicate service. The service is driven by a button on the order edit screen that asks
 * the cashier for a SailPlay order number. PluginContext.Operations must be set before
 * construction. Dispose removes the button and then closes the log.
 */
using Clients.SailPlay;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;
using Serilog.Core;
using System.Text.Json.Nodes;

namespace Plugin.App;

public class SailPlayPlugin : IFrontPlugin
{
    private readonly Logger _logger;
    private readonly IDisposable _button;

    public SailPlayPlugin()
    {
        var folder = Path.GetDirectoryName(typeof(SailPlayPlugin).Assembly.Location)!;
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "sailplay.json")))!;
        _logger = new LoggerConfiguration().WriteTo.File(Path.Combine(folder, "logs", "plugin.log")).CreateLogger();

        var operationService = PluginContext.Operations;
        var duplicateService = new SailPlayOrderDuplicateService(
            operationService,
            new DialogService(),
            new PurchaseClient((string)settings["BaseAddress"]!, (string)settings["Token"]!, (string)settings["StoreDepartmentId"]!),
            new AssortmentService(operationService),
            operationService.GetCredentials(),
            _logger);

        _button = operationService.AddButtonToOrderEditScreen("Повторить заказ SailPlay", x =>
        {
            var spOrderNum = x.vm.ShowKeyboard("Номер заказа SailPlay");
            // Blank input, or null from a cancelled keyboard, does nothing.
            if (!string.IsNullOrWhiteSpace(spOrderNum))
            {
                // The button's own order, operation service and view manager are passed, not the
                // ones the service was built with.
                duplicateService.DuplicateSailPlayOrder(x.order, spOrderNum.Trim(), x.os, x.vm);
            }
        });
    }

    public void Dispose()
    {
        _button.Dispose();
        _logger.Dispose();
    }
}
