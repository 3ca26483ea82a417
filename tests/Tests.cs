/*
 * xUnit tests of the two context-menu entries, the hex dialog and its editor, and the IL dialog.
 * Each test works on a new temporary copy of this assembly, so a save overwrites only that copy.
 * Modal dialogs and message boxes are answered by Answer, whose timers act on the topmost visible
 * form in the process, so parallel runs are turned off to keep the dialogs of two tests from
 * mixing. Results are checked by reading the copy again from disk and comparing bodies through
 * Describe.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Windows.Forms;
using HexILEditor.Controls;
using ICSharpCode.ILSpy;
using ICSharpCode.ILSpy.TreeNodes;
using ICSharpCode.TreeView;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Methods that the dialogs edit in a copy of this assembly.
	/// </summary>
	public static class Sample
	{
		public static int One() => 1;

		public static void Print()
		{
			Console.WriteLine(41);
			Console.WriteLine("old");
		}

		public static string Mixed(int n)
		{
			string text = "text";
			try {
				switch (n) {
					case 0: while (n < 2) text += n++; break;
					case 1: throw new InvalidOperationException();
					case 2: for (int i = 0; i < n; i++) text += $"{i},{i},{i},{i},{i},{i},{i},{i},{i},{i},{i},{i}"; break;
				}
			} catch (InvalidOperationException e) {
				text = e.Message;
			} finally {
				text += "!";
			}
			return text;
		}
	}

	/// <summary>
	/// A member node that is not a MethodTreeNode, used to test how the entries handle a selection
	/// that mixes node kinds and order.
	/// </summary>
	class FieldNode : SharpTreeNode, IMemberTreeNode
	{
		public MemberReference Member { get; set; }
	}

	/// <summary>
	/// Exposes the protected mouse and key handlers so that a test can feed input to the editor
	/// without showing a window.
	/// </summary>
	class TypingHexEditor : HexEditor
	{
		public void ClickAt(int x, int y) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		public void Type(char c) => OnKeyPress(new KeyPressEventArgs(c));
		public void ReleaseAt(int x, int y) => OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
	}

	public class Tests
	{
		/// <summary>
		/// A method of Sample in a new copy of this assembly, read with Cecil.
		/// </summary>
		static MethodDefinition Copy(string name)
		{
			// The copy gets a GUID name, so every call edits a file of its own.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
			File.Copy(typeof(Sample).Assembly.Location, path);
			return ModuleDefinition.ReadModule(path).GetType("Tests.Sample").Methods.First(m => m.Name == name);
		}

		/// <summary>
		/// Reads the module again from its file, so assertions see what was written rather than the
		/// model held in memory.
		/// </summary>
		static MethodDefinition Reread(MethodDefinition method) =>
			ModuleDefinition.ReadModule(method.Module.FullyQualifiedName).GetType("Tests.Sample").Methods.First(m => m.Name == method.Name);

		/// <summary>
		/// Searches the direct children first, then each child's subtree in turn.
		/// </summary>
		static T Find<T>(Control parent) where T : Control =>
			parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

		/// <summary>
		/// A body's instructions and handlers, with instructions named by their index.
		/// </summary>
		static string Describe(MethodBody body)
		{
			var list = body.Instructions.ToList();
			// Instructions, including branch and switch targets and handler bounds, are named by
			// their index in the list, so two bodies compare equal when they point at the same
			// instructions at different offsets.
			Func<object, object> at = o => o is Instruction[] ? string.Join(",", ((Instruction[])o).Select(i => list.IndexOf(i))) : o is Instruction ? list.IndexOf((Instruction)o) : o;
			return string.Join("\n", list.Select(i => i.OpCode + " " + at(i.Operand)).Concat(body.ExceptionHandlers
				.Select(h => $"{h.HandlerType} {at(h.TryStart)} {at(h.TryEnd)} {at(h.HandlerStart)} {at(h.HandlerEnd)} {h.CatchType}")));
		}

		static void Click(Form form, string button) => form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();

		/// <summary>
		/// Confirms the Save of a dialog shown on its own whose write fails, and checks that the
		/// file is left as it was.
		/// </summary>
		static void SaveFails(Form dialog, string path)
		{
			var file = File.ReadAllBytes(path);
			// The dialog is shown modeless, so the Save click runs on the test thread and its
			// exception reaches the assertion; Answer closes the confirmation box with OK.
			dialog.Show();
			Answer(dialog, f => f.DialogResult = DialogResult.OK);
			Assert.ThrowsAny<ArgumentException>(() => Click(dialog, "Save"));
			dialog.Close();
			Assert.Equal(file, File.ReadAllBytes(path));
		}

		/// <summary>
		/// Hands the next form that comes on top to the first step and the forms after it to the
		/// others, each from a WinForms timer of its own: Mono does not tick a timer again while its
		/// Tick runs, as it does while a step's click shows a modal form.
		/// </summary>
		static void Answer(Form last, params Action<Form>[] steps)
		{
			var timer = new Timer { Interval = 100 };
			timer.Tick += (s, e) => {
				// The last visible form in Application.OpenForms is taken as the one on top.
				var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
				if (top == null || top == last) return;
				timer.Stop();
				// The timer for the later steps is started before this step runs, because a step
				// that opens a modal form does not return until that form closes. Passing top as
				// last keeps that timer from answering the same form again.
				if (steps.Length > 1) Answer(top, steps.Skip(1).ToArray());
				steps[0](top);
			};
			timer.Start();
		}

		[Fact]
		public void EntriesShowForMembersAndEnableForAMethodFirst()
		{
			var method = Copy("One");
			var methodNode = new MethodTreeNode(method);
			var fieldNode = new FieldNode { Member = new FieldReference("f", method.ReturnType, method.DeclaringType) };
			Func<SharpTreeNode[], TextViewContext> nodes = n => new TextViewContext { SelectedTreeNodes = n };
			Func<object, TextViewContext> reference = r => new TextViewContext { Reference = new ReferenceSegment { Reference = r } };
			foreach (var entry in new IContextMenuEntry[] { new HexILEditor.HexEditor(), new HexILEditor.ILEditor() }) {
				// The test expects both entries to show when every selected node is a member node,
				// including an empty selection, and when a reference points at a member. It
				// expects them to be enabled only when the first selected node is a method.
				Assert.True(entry.IsVisible(nodes(new SharpTreeNode[] { methodNode, fieldNode })));
				Assert.True(entry.IsVisible(nodes(new SharpTreeNode[0])));
				Assert.False(entry.IsVisible(nodes(new[] { methodNode, new SharpTreeNode() })));
				Assert.True(entry.IsVisible(reference(method)));
				Assert.False(entry.IsVisible(reference("text")));
				Assert.False(entry.IsVisible(new TextViewContext()));
				Assert.False(entry.IsEnabled(reference(method)));
				Assert.True(entry.IsEnabled(nodes(new SharpTreeNode[] { methodNode, fieldNode })));
				Assert.False(entry.IsEnabled(nodes(new SharpTreeNode[] { fieldNode, methodNode })));
			}
		}

		[Fact]
		public void ExecuteOpensTheEntrysDialogForTheMethod()
		{
			var method = Copy("One");
			var context = new TextViewContext { SelectedTreeNodes = new SharpTreeNode[] { new MethodTreeNode(method) } };
			Form shown = null;
			// Passing null for last lets the first visible form be taken.
			Answer(null, f => { shown = f; f.Close(); });
			new HexILEditor.HexEditor().Execute(context);
			Assert.Equal(MethodBodyHelper.ToBytes(method), Find<HexEditor>((BaseDialog)shown).Object);
			Answer(null, f => { shown = f; f.Close(); });
			new HexILEditor.ILEditor().Execute(context);
			Assert.Equal(new[] { "IL_0000: ldc.i4.1", "IL_0001: ret" }, Find<TextBox>((EditCode)shown).Lines);
		}

		[Fact]
		public void HexSaveWritesTheEditedBytesToTheFile()
		{
			var method = Copy("One");
			var dialog = new BaseDialog(method);
			var bytes = (byte[])Find<HexEditor>(dialog).Object;
			// One's body is a tiny header followed by ldc.i4.1 (0x17) and ret; changing 0x17 to
			// 0x18 makes it ldc.i4.2.
			bytes[Array.IndexOf(bytes, (byte)0x17)] = 0x18;
			// The first step clicks Save in the dialog and the second answers the confirmation box
			// with OK.
			Answer(null, f => Click(f, "Save"), f => f.DialogResult = DialogResult.OK);
			Assert.Equal(DialogResult.OK, dialog.ShowDialog());
			Assert.Contains(Reread(method).Body.Instructions, i => i.OpCode == OpCodes.Ldc_I4_2);

			// A branch to the end of the body reads, but Cecil cannot write it.
			dialog = new BaseDialog(method);
			bytes = (byte[])Find<HexEditor>(dialog).Object;
			// Byte 1 becomes br.s with a delta of 0. The target is 2, the offset after that
			// two-byte instruction, which equals the code size of 2.
			bytes[1] = 0x2B;
			bytes[2] = 0x00;
			SaveFails(dialog, method.Module.FullyQualifiedName);
		}

		[Fact]
		public void ReloadGivesBackTheBytesOfTheFile()
		{
			var method = Copy("Mixed");
			var dialog = new BaseDialog(method);
			var editor = Find<HexEditor>(dialog);
			// The editor's array is edited in place, so a copy of it is kept for the comparison.
			var opened = ((byte[])editor.Object).ToArray();
			Answer(null, f => {
				((byte[])editor.Object)[14] ^= 0xFF;
				Click(f, "Reload metod");
				f.Close();
			});
			dialog.ShowDialog();
			Assert.Equal(opened, editor.Object);
			Assert.Equal(Describe(Reread(method).Body), Describe(method.Body));
			// The high nibble of the second flags byte of a fat header is the header size in
			// 4-byte units: 3 × 4 gives 12 bytes, so the IL starts at index 12.
			Assert.Equal(0x3, opened[1] >> 4);
			using (var pe = new PEReader(File.OpenRead(method.Module.FullyQualifiedName))) {
				var il = System.Reflection.Metadata.PEReaderExtensions.GetMethodBody(pe, method.RVA).GetILBytes();
				Assert.Equal(il, opened.Skip(12).Take(il.Length));
			}
		}

		[Fact]
		public void TypedDigitsReplaceTheClickedNibbleThenMoveOn()
		{
			var editor = new TypingHexEditor { Object = new byte[] { 0x00, 0x12, 0x34 } };
			// The click at (92, 7) is expected to land on the high digit of byte 1. Each typed hex
			// digit replaces one nibble and moves on, so 'a' lands on the high digit of byte 2.
			editor.ClickAt(92, 7);
			editor.Type('f');
			editor.Type('0');
			Assert.Equal(new byte[] { 0x00, 0xF0, 0x34 }, editor.Object);
			editor.Type('a');
			Assert.Equal(new byte[] { 0x00, 0xF0, 0xA4 }, editor.Object);
			// Dragging to (112, 200) selects from the click to that point; the first context-menu
			// item copies the selection, and the assertion expects "A4 ".
			editor.ReleaseAt(112, 200);
			editor.ContextMenuStrip.Items[0].PerformClick();
			Assert.Equal("A4 ", Clipboard.GetText());
		}

		[Fact]
		public void ILSaveWritesTheEditedLinesToTheFile()
		{
			var method = Copy("Print");
			var dialog = new EditCode(method, method.Module.Assembly);
			var box = Find<TextBox>(dialog);
			// 41 is printed as ldc.i4.s because only 0 to 8 and -1 have short ldc.i4 forms.
			box.Text = box.Text.Replace("ldc.i4.s 41", "ldc.i4.s 42").Replace("\"old\"", "\"new\"");
			Answer(null, f => Click(f, "Save"), f => f.DialogResult = DialogResult.OK);
			Assert.Equal(DialogResult.OK, dialog.ShowDialog());
			var saved = Reread(method).Body.Instructions;
			Assert.Contains(saved, i => i.OpCode == OpCodes.Ldc_I4_S && (sbyte)i.Operand == 42);
			Assert.Contains(saved, i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "new");
		}

		[Fact]
		public void ILSaveKeepsLabelsAndMembersAndRefusesALineItCannotRead()
		{
			var method = Copy("Mixed");
			var expected = Reread(method).Body;
			// The expected body is the file's body with one nop added in front, so every handler
			// bound should stay on the same instruction, one index later.
			expected.Instructions.Insert(0, Instruction.Create(OpCodes.Nop));
			var dialog = new EditCode(method, method.Module.Assembly);
			var box = Find<TextBox>(dialog);
			// A label is only a unique name, so "IL_new" is accepted though it is no offset.
			box.Text = "IL_new: nop\r\n" + box.Text;
			Answer(null, f => Click(f, "Save"), f => f.DialogResult = DialogResult.OK);
			dialog.ShowDialog();
			Assert.Equal(Describe(expected), Describe(Reread(method).Body));

			var file = File.ReadAllBytes(method.Module.FullyQualifiedName);
			dialog = new EditCode(method, method.Module.Assembly);
			box = Find<TextBox>(dialog);
			// "ldstrr" is not an opcode. The steps click Save, close the error box and then close
			// the dialog, which ends with a result other than OK and leaves the file unchanged.
			box.Text = box.Text.Replace("ldstr", "ldstrr");
			Form message = null;
			Answer(null, f => Click(f, "Save"), f => { message = f; f.Close(); }, f => f.Close());
			Assert.NotEqual(DialogResult.OK, dialog.ShowDialog());
			Assert.Equal("Information", message.Text);
			Assert.Equal(file, File.ReadAllBytes(method.Module.FullyQualifiedName));

			// An argument is no token: the line reads, but Cecil cannot write it.
			dialog = new EditCode(method, method.Module.Assembly);
			box = Find<TextBox>(dialog);
			// Members offers the method's present operands to ldtoken, so "n" is found as the
			// parameter n by its name.
			box.Text = "IL_token: ldtoken n\r\nIL_pop: pop\r\n" + box.Text;
			SaveFails(dialog, method.Module.FullyQualifiedName);
		}
	}
}
