// The start: does the host application's part for the WheelspeedOut plug-in, on the host
// stand-in in stubs/. The commands are in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.SignalChainGenerator;

// The host finds the plug-in as the class of the plug-in's assembly that carries [FuncLibPlugin].
Type pluginType = Assembly.Load("torneTec.Hcs.IOFcnLib.Plugin.TypeA.WheelspeedOut").GetTypes()
    .First(type => type.GetCustomAttribute<FuncLibPluginAttribute>() != null);
// The plug-in class needs a public parameterless constructor, because Activator creates it without
// arguments; First throws if no type in the assembly carries the attribute.
var plugin = (IFunctionBlockTypePlugin)Activator.CreateInstance(pluginType);

// The migrate mode takes a project file and a version number. It never builds a block: it hands
// every function block node of the file to the plug-in's migrator.
if (args.Length == 3 && args[0] == "migrate")
{
    XmlSerializeNode project = XmlSerializeNode.Load(args[1]);
    foreach (ICoreSerializeNode blockNode in project.GetNode("FunctionBlocks").Nodes)
    {
        ((IFunctionBlockMigrator)plugin).MigrateFunctionBlock(int.Parse(args[2]), blockNode);
    }

    // The migrated project is printed through its ToString.
    Console.WriteLine(project);
    return;
}

var blockType = new FunctionBlockType(plugin);
// The block name is the first argument with neither '=' nor "->" in it. Every argument equal to
// that name is skipped below, so a repeated name is never applied as an edit.
string blockName = args.FirstOrDefault(arg => !arg.Contains('=') && !arg.Contains("->")) ?? "WheelspeedOut#1";
var block = new FunctionBlock(blockType, blockName);
plugin.AddBlockStructure(block);
plugin.ConnectBlockToExtensions(block);
foreach (string arg in args.Where(arg => arg != blockName))
{
    // Arguments are applied in command-line order, so a parameter edit can change the channel
    // count before a later ChannelN mapping is checked. A rejected argument is reported, and the
    // rest are still applied.
    string why = Apply(block, arg);
    if (why != null)
    {
        Console.WriteLine("rejected " + arg + ": " + why);
    }
}

// The generator hangs off the block type's library root, so it is built only after all edits and
// mappings are in place.
SignalChainBuilder generator = blockType.FuncLibRoot.ApplicationID;
generator.Build();
Print("imports", generator.Imports);
Print("global variables", generator.GlobalVariables);
Print("declarations", generator.Declarations);
Print("resource entries", generator.ResourceEntries);
foreach (KeyValuePair<string, string> category in generator.Code)
{
    // Trailing whitespace is trimmed so each code category prints as one block under its title.
    Print(category.Key, new[] { category.Value.TrimEnd() });
}

Print("exported variables", generator.Agent.Descriptions);
// Only the first connected transfer function of each model port is shown.
Print("model port variables", generator.VariableDescriptions.Select(port => port.PortId + " <- " + port.ConnectedTransferFunctions[0] + " (" + port.DataType + ", width " + port.Width + ")"));
Print("module libraries", generator.ModuleLibraries);
Print("messages", generator.Messages.SubContainers);
((IDisposable)block.Extension).Dispose();

static void Print<T>(string title, IEnumerable<T> lines)
{
    Console.WriteLine("== " + title + " ==");
    foreach (T line in lines)
    {
        Console.WriteLine(line);
    }
}

// Port->ModelPort links a function port to a model port, ChannelN=Address maps the block's Nth
// channel to a hardware channel, Name=Value edits a parameter. Returns null, or why not.
static string Apply(FunctionBlock block, string arg)
{
    // Only an argument with exactly one "->" is a link: "A->B->C" splits into three parts and
    // falls through to the checks below.
    string[] link = arg.Split("->");
    if (link.Length == 2)
    {
        // Find walks the whole block tree, so the first function signal with this name wins,
        // whichever function holds it.
        var port = Find(block, node => node is FunctionSignal && node.Name == link[0]) as FunctionSignal;
        port?.LinkedPortIds.Add(link[1]);
        return port == null ? "no such port" : null;
    }

    // The limit of 2 keeps any later '=' in the value, so "X=a=b" edits X to "a=b".
    string[] edit = arg.Split('=', 2);
    Match channel = Regex.Match(edit[0], @"^Channel(\d+)$");
    if (channel.Success)
    {
        var requirements = block.HwRequirements.ConcreteRequirements.InternalTree.DeepAtoms;
        int number = int.Parse(channel.Groups[1].Value);
        // Channels count from 1: "Channel2=..." maps the second requirement, at index 1.
        if (number < 1 || number > requirements.Count)
        {
            return "the block has " + requirements.Count + " channel(s)";
        }

        block.ResourceManager.Map(requirements[number - 1], edit[1]);
        return null;
    }

    // The exact-type test skips signals, ports and other subclasses, and the null check skips
    // container nodes. Only value-bearing plain nodes count as parameters.
    DataModelNode parameter = Find(block, node => node.GetType() == typeof(DataModelNode) && node.Name == edit[0] && node.Value != null);
    if (parameter == null || edit.Length < 2)
    {
        return "no such parameter, port link or channel mapping";
    }

    try
    {
        // The text is converted to the type of the current value, with '.' as decimal point. For a
        // double parameter, "0.1" becomes 0.1. Edit then returns null, or why the value is out of
        // range.
        return parameter.Edit(Convert.ChangeType(edit[1], parameter.Value.GetType(), CultureInfo.InvariantCulture));
    }
    catch (Exception e) when (e is FormatException || e is InvalidCastException)
    {
        return e.Message;
    }
}

static DataModelNode Find(DataModelNode node, Func<DataModelNode, bool> match)
{
    // The search is depth-first: each child is tested before its subtree, and the lazy
    // FirstOrDefault stops at the first hit. The node itself is never tested, and no match gives
    // null.
    return node.Children.Select(child => match(child) ? child : Find(child, match)).FirstOrDefault(found => found != null);
}
