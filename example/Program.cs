// Does the host's part: builds the context for one method, finds the add-in's context-menu entry by
// its header, as the host's MEF would, and calls it.
using System;
using System.Linq;
using Mono.Cecil;
using ICSharpCode.ILSpy;
using ICSharpCode.ILSpy.TreeNodes;
using ICSharpCode.TreeView;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 4) {
			Console.WriteLine("usage: Example <assembly> <type full name> <method name> <HexEditor|ILEditor>");
			return 1;
		}
		var method = ModuleDefinition.ReadModule(args[0]).GetType(args[1]).Methods.First(m => m.Name == args[2]);
		var context = new TextViewContext { SelectedTreeNodes = new SharpTreeNode[] { new MethodTreeNode(method) } };
		var entryType = typeof(HexILEditor.Consts).Assembly.GetTypes().First(t => t.GetCustomAttributes(typeof(ExportContextMenuEntryAttribute), false)
			.Cast<ExportContextMenuEntryAttribute>().Any(a => a.Header == args[3]));
		var entry = (IContextMenuEntry)Activator.CreateInstance(entryType);
		Console.WriteLine("IsVisible: " + entry.IsVisible(context));
		Console.WriteLine("IsEnabled: " + entry.IsEnabled(context));
		if (entry.IsEnabled(context)) entry.Execute(context);
		// Mono finalizes what is left at exit in any order, and a form shown as a message box's owner
		// then fails on a font finalized before it: finalize the closed forms while the fonts live.
		GC.Collect();
		GC.WaitForPendingFinalizers();
		return 0;
	}
}
