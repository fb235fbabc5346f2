// Stand-in for iiko Front's part in starting the plug-in: loads the assortment, creates the plug-in,
// makes one order and presses the plug-in's button until input ends, printing the order after each press.
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.InMemory;

var host = new OperationService(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "assortment.json"));
PluginContext.Operations = host;
using var plugin = new SailPlayPlugin();
var order = host.CreateOrder();

var button = host.Buttons.Single();
do
{
    Console.WriteLine($"[{button.Caption}]");
    button.Press(order, host);
    Console.WriteLine(order);
}
while (Console.In.Peek() >= 0);
