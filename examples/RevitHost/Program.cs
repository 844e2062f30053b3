// Does Revit's part for the Garvavel add-in and no more, against the Revit stand-in: creates the
// application, calls GarvavelApp.OnStartup, runs one command by the class name a ribbon button holds
// (given on the command line) through IExternalCommand.Execute, then calls OnShutdown.
// Each step prints its result, or the exception that stopped it, and the next step still runs.
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: RevitHost.exe <command class>, e.g. Garvavel.Revit2024.Commands.AboutCommand");
            return 2;
        }
        var app = new UIControlledApplication(new ControlledApplication());
        IExternalApplication addin = new Garvavel.Revit2024.GarvavelApp();

        bool ok = Step("OnStartup", () => addin.OnStartup(app));
        foreach (var panel in app.GetRibbonPanels("Garvavel"))
            foreach (var item in panel.GetItems())
                foreach (var button in item is PulldownButton p ? p.GetItems() : new[] { item as PushButton })
                    if (button != null) Console.WriteLine("  button " + button.Name + " -> " + button.ClassName);

        ok &= Step("Execute " + args[0], () =>
        {
            // Revit loads the class from the assembly the button names and calls Execute with the
            // running application and an open (here empty) document.
            var command = (IExternalCommand)Activator.CreateInstance(
                typeof(Garvavel.Revit2024.GarvavelApp).Assembly.GetType(args[0], true));
            var ui = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(new Document()) };
            string message = "";
            var result = command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
            if (message.Length > 0) Console.WriteLine("  message: " + message);
            return result;
        });
        ok &= Step("OnShutdown", () => addin.OnShutdown(app));
        return ok ? 0 : 1;
    }

    static bool Step(string name, Func<Result> step)
    {
        try
        {
            var result = step();
            Console.WriteLine(name + ": " + result);
            return result != Result.Failed;
        }
        catch (Exception ex)
        {
            Console.WriteLine(name + " stopped: " + ex);
            return false;
        }
    }
}
