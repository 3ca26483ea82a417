// Stand-in for the host, ILSpy 2.x: a plain replacement of the few members of its context-menu API
// and tree nodes that the add-in uses, so that the add-in builds and runs without the WPF program.
using System;
using Mono.Cecil;
using ICSharpCode.TreeView;

namespace ICSharpCode.TreeView
{
	public class SharpTreeNode
	{
	}
}

namespace ICSharpCode.ILSpy
{
	public interface IContextMenuEntry
	{
		bool IsVisible(TextViewContext context);
		bool IsEnabled(TextViewContext context);
		void Execute(TextViewContext context);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ExportContextMenuEntryAttribute : Attribute
	{
		public string Header { get; set; }
	}

	public class TextViewContext
	{
		public SharpTreeNode[] SelectedTreeNodes { get; set; }
		public ReferenceSegment Reference { get; set; }
	}

	/// <summary>
	/// A reference clicked in the text view.
	/// </summary>
	public class ReferenceSegment
	{
		public object Reference { get; set; }
	}
}

namespace ICSharpCode.ILSpy.TreeNodes
{
	public interface IMemberTreeNode
	{
		MemberReference Member { get; }
	}

	/// <summary>
	/// The node the host shows for a method.
	/// </summary>
	public class MethodTreeNode : SharpTreeNode, IMemberTreeNode
	{
		readonly MethodDefinition method;

		public MethodTreeNode(MethodDefinition method)
		{
			this.method = method;
		}

		public MemberReference Member {
			get { return method; }
		}
	}
}
