// The host's part, as Crestron's driver runtime would play it: loads the Sun driver, prints its
// setup items, applies the KEY=VALUE pairs of the command line as one configuration, and then
// reads standard input: a line of KEY=VALUE pairs applies them, a line naming an action runs it,
// `quit` or the end of input disposes the driver. It prints the errors that come back, every
// property the driver publishes (id = value) and each event it raises with the time; at each
// definition change it prints the events the driver defines (id: label).
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Sun;
using System;
using System.Collections.Generic;
using System.Linq;

class Program
{
    static readonly object printing = new object();
    static bool busy = true;

    static void Main(string[] args)
    {
        Extension driver = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
        driver.PropertyChangeTracker.PropertyChanged += (id, value) =>
        {
            lock (printing)
                if (!busy) print(id, value);
        };
        driver.EventRaised += id => Console.WriteLine($"{DateTime.Now:HH:mm:ss} event {id}");
        driver.DefinitionChanged += () =>
        {
            Console.WriteLine("Definition changed, events:");
            foreach (var e in driver.Events.Values) Console.WriteLine($"  {e.Id}: {e.Label}");
        };

        Console.WriteLine("Setup items:");
        foreach (var item in driver.ConfigurationController.Args.Definition.Items)
            Console.WriteLine($"  {item.Id} ({item.Kind}{(item.Choices == null ? "" : ": " + string.Join("|", item.Choices))}) = {item.Default}");

        apply(driver, args);
        for (string line; (line = Console.ReadLine()?.Trim()) != null && line != "quit";)
        {
            if (line.Length == 0) continue;
            if (line.Contains('=')) apply(driver, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            else run(driver, () => Console.WriteLine(driver.InvokeAction(line) ? $"Ran {line}" : $"No action {line}"));
        }
        driver.Dispose();
    }

    static void apply(Extension driver, string[] pairs)
    {
        var values = new Dictionary<string, DriverEntityValue?>();
        foreach (string pair in pairs)
        {
            int i = pair.IndexOf('=');
            if (i > 0) values[pair.Substring(0, i)] = new DriverEntityValue(pair.Substring(i + 1));
        }
        run(driver, () =>
        {
            var errors = driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Setup", values);
            Console.WriteLine(errors == null ? "Applied, no errors" : "Errors:");
            foreach (var error in errors ?? new Crestron.DeviceDrivers.EntityModel.ConfigurationItemErrors(new Dictionary<string, string>()))
                Console.WriteLine($"  {error.Key}: {error.Value}");
        });
    }

    /// <summary>
    /// Runs a command, then prints every property; between commands each change prints as it comes.
    /// </summary>
    static void run(Extension driver, Action command)
    {
        lock (printing) busy = true;
        command();
        lock (printing)
        {
            Console.WriteLine("Properties:");
            foreach (var p in driver.PropertyChangeTracker.Values) print(p.Key, p.Value);
            busy = false;
        }
    }

    static void print(string id, object value)
    {
        Console.WriteLine($"  {id} = {value?.ToString().Replace("\n", " | ")}");
    }
}
