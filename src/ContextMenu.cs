/*
 * Adds two entries to the ILSpy context menu: one opens a hex editor on a method's body and the
 * other opens an IL editor on it. Both entries decide visibility the same way and are enabled by
 * the first selected tree node. Their Execute opens a modal dialog for the first selected node
 * whose member is a Mono.Cecil MethodDefinition.
 */
using ICSharpCode.ILSpy;
using ICSharpCode.ILSpy.TreeNodes;
using ICSharpCode.TreeView;
using System.Linq;
using Mono.Cecil;
using System.Windows;
using System.Windows.Controls;
using HexILEditor.Controls;

namespace HexILEditor
{
	[ExportContextMenuEntry(Header = "HexEditor")]
	sealed class HexEditor :  IContextMenuEntry
	{
		MethodDefinition metodToHexEditor = null;
		
		#region IContextMenuEntry Members

		/// <summary>
		/// With no tree selection, the entry shows when the clicked text reference is a Cecil
		/// MemberReference; otherwise it shows only when every selected node is a member node.
		/// </summary>
		public bool IsVisible(TextViewContext context)
		{
			if (context.SelectedTreeNodes == null) {

				return context.Reference != null && context.Reference.Reference is MemberReference;

			} else {

				return context.SelectedTreeNodes.All(n => n is IMemberTreeNode);

			}
					
		}
	
		public bool IsEnabled(TextViewContext context)
		{
			if (context.SelectedTreeNodes != null) {
				// Only the first node is examined, since the loop returns on its first pass, so a
				// selection that starts with a method is enabled whatever follows it.
				foreach (IMemberTreeNode node in context.SelectedTreeNodes) {
					if (node.Member is Mono.Cecil.MethodDefinition) {
						return true;
					}
					return false;
				}
			} 			
		
			return false;
		}
		
		public void Execute(TextViewContext context)
		{
			if (context.SelectedTreeNodes == null) return;
			
			metodToHexEditor = null;
			
			// The dialog is modal and the method returns once it closes, so one click opens at
			// most one dialog.
			foreach (IMemberTreeNode node in context.SelectedTreeNodes) {
				if (node.Member is Mono.Cecil.MethodDefinition) {
					metodToHexEditor = node.Member as Mono.Cecil.MethodDefinition;
					HexILEditor.Controls.BaseDialog dialog = new HexILEditor.Controls.BaseDialog(metodToHexEditor);
					dialog.ShowDialog();
					return;
				}
			}
		}		
		
		#endregion
	}	
	
	[ExportContextMenuEntry(Header = "ILEditor")]
	sealed class ILEditor :  IContextMenuEntry
	{
		MethodDefinition metodToILEditor = null;
		#region IContextMenuEntry Members


		public bool IsVisible(TextViewContext context)
		{
			if (context.SelectedTreeNodes == null) {

				return context.Reference != null && context.Reference.Reference is MemberReference;

			} else {

				return context.SelectedTreeNodes.All(n => n is IMemberTreeNode);

			}
					
		}
	
		public bool IsEnabled(TextViewContext context)
		{
			if (context.SelectedTreeNodes != null) {
				foreach (IMemberTreeNode node in context.SelectedTreeNodes) {
					if (node.Member is Mono.Cecil.MethodDefinition) {
						
						return true;
					}
					return false;
				}
			} 			
		
			return false;
		}
		
		public void Execute(TextViewContext context)
		{
			if (context.SelectedTreeNodes == null) return;
			
			metodToILEditor = null;
			
			foreach (IMemberTreeNode node in context.SelectedTreeNodes) {
				if (node.Member is Mono.Cecil.MethodDefinition ) {
					
					metodToILEditor = node.Member as Mono.Cecil.MethodDefinition;
					// The IL editor receives the method together with the assembly of its
					// declaring type's module.
					HexILEditor.Controls.EditCode dialog = new HexILEditor.Controls.EditCode(metodToILEditor,metodToILEditor.DeclaringType.Module.Assembly);
					dialog.ShowDialog();
					
					return;
				}
			}
		}
		#endregion
	}	
}
