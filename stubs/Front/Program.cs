// Stand-in of the POS front that hosts the plug-in; the real front can't be had here. It fills
// PluginContext, loads ZenraLor.Loyalty.dll from the plug-in folder by reflection, constructs every
// IFrontPlugin in it (as the front does once its own licence gate has passed), then plays the
// cashier: it reads typed commands from standard input, one a line, until the input ends, and then
// disposes the plug-ins. Its state (orders, catalogue, registrations) lives in memory.
//   dotnet run --project stubs/Front -- <plugin folder> <configs folder> < commands.txt
//
// FrontHost is split by area: this file holds the frame, loading and the command loop; Context.cs
// the log, integration and view manager; Catalog.cs the terminal, users, products, payment and
// discount types; Orders.cs orders and edit sessions; Buttons.cs what plug-ins register;
// Notifications.cs the notifications; Payments.cs paying; PaymentScreen.cs the payment screen's
// tenders and buttons; Cheques.cs the bill and fiscal cheques;
// Storno.cs storno and past orders; Scanner.cs the scanner; Office.cs office set-up changes;
// Screens.cs the closed-orders screen and the register's state; Returns.cs the past-orders screen,
// partial returns and deletions; Pending.cs the SDK members not
// supported yet. An area adds its commands with [Command] on a method taking the rest of the
// line; `help` lists them all.
//
// Commands:
//   order                          a new order, shown on its edit screen; it becomes the current order
//   item <product> <price> [qty]   add a catalogue product (coffee, soup) to the current order
//   button <caption>               press an order-edit-screen button on the current order
//   barcode <code>                 scan a barcode on the current order's edit screen (Scanner.cs)
//   bill, bill-cancel              print the bill / cancel it (Cheques.cs)
//   payscreen, back                go to the payment screen / back to the order (Payments.cs)
//   payment <type> [sum]           add a payment (cash, card, bonus) on the payment screen
//   payment-data <type> <sum> <data>  a payment added by another system with custom data
//   payment-delete <n>             delete (or cancel a processed) payment row n
//   pay                            pay and close the order: payments processed, fiscal cheque
//   paybutton <caption>            press a plug-in's payment-screen button (PaymentScreen.cs)
//   storno                         storno the current closed order (Storno.cs)
//   past-storno <n> [type]         return past order n in full
//   closed <caption>               press a closed-order-screen button on the current closed order (Screens.cs)
//   past <n> <caption>             press a past-order-screen button on past order n (Returns.cs)
//   partial-return <i>:<qty> ...   return quantities of the current closed order's items: refund cheque
//   send, delete-item <i>, delete-order  send items to the kitchen; delete an item or the order
//   office disable|enable <name>   turn a payment or discount type off or on in the office set-up (Office.cs)
//   menu <caption>                 press a plug-ins-menu button
//   buttons                        list what the plug-ins registered: buttons, payment systems,
//                                  cheque task processors, notification subscriptions
//   wait <seconds>                 let time pass; the plug-ins' timers run meanwhile
//   restart                        dispose the plug-ins and construct them again, as a front restart
//   help                           list the commands
//   # ...                          a comment; empty lines are skipped too
// A dialog takes its answer from the next line (see Context.cs): an empty line or `cancel` cancels it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace Front
{
    public sealed partial class FrontHost : IOperationService
    {
        private const string PluginFile = "ZenraLor.Loyalty.dll";
        private readonly string pluginFolder, configsFolder;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly SortedDictionary<string, CommandAttribute> usage = new SortedDictionary<string, CommandAttribute>(StringComparer.Ordinal);
        private readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>(StringComparer.Ordinal);
        private readonly List<IFrontPlugin> plugins = new List<IFrontPlugin>();
        private Type[] pluginTypes = new Type[0];

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Front <plugin folder> <configs folder> < commands.txt");
                return 2;
            }
            return Run(args[0], args[1], Console.In, Console.Out);
        }

        /// <summary>The whole front run: start, commands until the input ends, stop. Also the tests' entry.</summary>
        public static int Run(string pluginFolder, string configsFolder, TextReader commands, TextWriter output)
        {
            return new FrontHost(pluginFolder, configsFolder, commands, TextWriter.Synchronized(output)).Play();
        }

        private FrontHost(string pluginFolder, string configsFolder, TextReader input, TextWriter output)
        {
            this.pluginFolder = Path.GetFullPath(pluginFolder);
            this.configsFolder = Path.GetFullPath(configsFolder);
            this.input = input;
            this.output = output;
            foreach (var method in typeof(FrontHost).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                var command = method.GetCustomAttribute<CommandAttribute>();
                if (command == null) continue;
                usage.Add(command.Name, command);
                commands.Add(command.Name, (Action<string>)method.CreateDelegate(typeof(Action<string>), this));
            }
        }

        private int Play()
        {
            string path = Path.Combine(pluginFolder, PluginFile);
            if (!File.Exists(path)) { Print("[front] no " + PluginFile + " in " + pluginFolder); return 1; }
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
            pluginTypes = Assembly.LoadFrom(path).GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t)).ToArray();
            StartPlugins();
            try
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    Print("> " + line);
                    Execute(line);
                }
            }
            finally { StopPlugins(); }
            return 0;
        }

        private void Execute(string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (!commands.TryGetValue(name, out var command)) { Print("! unknown command " + name + " (help lists them)"); return; }
            try { command(rest); }
            catch (Exception e) { Print("! " + Describe(e)); }
        }

        private void StartPlugins()
        {
            foreach (var type in pluginTypes)
            {
                var module = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>();
                Print("[front] starting " + type.FullName + (module == null ? "" : " (licence module " + module.ModuleId + ")"));
                // The front logs a plug-in that fails to start and goes on without it.
                try { plugins.Add((IFrontPlugin)Activator.CreateInstance(type)); }
                catch (TargetInvocationException e) { Error("[front] " + type.FullName + " failed to start", e.InnerException); }
            }
        }

        private void StopPlugins()
        {
            for (int i = plugins.Count - 1; i >= 0; i--)
            {
                try { plugins[i].Dispose(); }
                catch (Exception e) { Error("[front] " + plugins[i].GetType().FullName + " failed to stop", e); }
            }
            plugins.Clear();
            Print("[front] plug-ins stopped");
        }

        [Command("restart", "dispose the plug-ins and construct them again, as a front restart")]
        private void Restart(string rest)
        {
            StopPlugins();
            StartPlugins();
        }

        [Command("wait", "<seconds>  let time pass; the plug-ins' timers run meanwhile")]
        private void Wait(string rest)
        {
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
        }

        [Command("help", "list the commands")]
        private void Help(string rest)
        {
            foreach (var command in usage.Values) Print("  " + command.Name + " " + command.Usage);
        }

        private void Print(string line) { output.WriteLine(line); }

        private static string Describe(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return e.GetType().Name + ": " + e.Message;
        }

        private static decimal Number(string text) { return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture); }
    }

    /// <summary>Marks a FrontHost method (taking the rest of the line) as a typed cashier command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, string usage) { Name = name; Usage = usage; }
        public string Name { get; }
        public string Usage { get; }
    }

    /// <summary>What a registration returns: disposing it undoes the registration once.</summary>
    internal sealed class Unregister : IDisposable
    {
        private Action undo;
        public Unregister(Action undo) { this.undo = undo; }
        public void Dispose() { Interlocked.Exchange(ref undo, null)?.Invoke(); }
    }
}
