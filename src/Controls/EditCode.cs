/*
 * Lets the user rewrite one method body as text, one instruction per line in the "label: opcode
 * operand" form that Instruction.ToString gives, and then writes the assembly back over its file.
 * The constructor fills the box from the current instructions. Save_Click reads every non-blank
 * line in two passes, labels first and operands second, so that a branch may name a later line. It
 * then moves the exception handlers onto the new instructions that carry their old offset labels.
 * ReadOperand, Members, Find and Label turn operand text back into values and objects, and the
 * body is changed only after every line has been read and the user has confirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace HexILEditor.Controls
{
	/// <summary>
	/// Dialog that edits one method body as IL text, one instruction a line as Cecil prints it, and,
	/// on Save, writes the assembly back over its file.
	/// </summary>
	public class EditCode : Form
	{
		private TextBox CodeBox;
		private Button Save;
		private Button Cancel;
		MethodDefinition internalMethodDefinition;
		AssemblyDefinition internalAssembly;
		/// <summary>
		/// Cecil's opcodes keyed by their printed name, such as "ldc.i4.s", collected by reflection
		/// over the static fields of OpCodes; each line's opcode word is looked up here.
		/// </summary>
		static readonly Dictionary<string, OpCode> opCodes = typeof(OpCodes).GetFields()
			.Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Name);

		public EditCode(MethodDefinition metod, AssemblyDefinition assembly)
		{
			this.internalMethodDefinition = metod;
			this.internalAssembly = assembly;
			InitializeComponent();
			// Lines are joined with CRLF, which a multiline WinForms TextBox shows as line breaks.
			CodeBox.Text = string.Join("\r\n", metod.Body.Instructions.Select(i => i.ToString()));
		}

		private void InitializeComponent()
		{
			this.CodeBox = new TextBox();
			this.Save = new Button();
			this.Cancel = new Button();
			this.SuspendLayout();
			this.CodeBox.Anchor = AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
			this.CodeBox.Font = new Font(FontFamily.GenericMonospace, 9f);
			this.CodeBox.Location = new Point(2, 2);
			this.CodeBox.Multiline = true;
			this.CodeBox.Name = "CodeBox";
			this.CodeBox.ScrollBars = ScrollBars.Both;
			this.CodeBox.Size = new Size(545, 381);
			this.CodeBox.TabIndex = 0;
			this.CodeBox.WordWrap = false;
			this.Save.Anchor = AnchorStyles.Bottom|AnchorStyles.Right;
			this.Save.Location = new Point(364, 389);
			this.Save.Name = "Save";
			this.Save.Size = new Size(75, 23);
			this.Save.TabIndex = 1;
			this.Save.Text = "Save";
			this.Save.UseVisualStyleBackColor = true;
			this.Save.Click += new EventHandler(this.Save_Click);
			this.Cancel.Anchor = AnchorStyles.Bottom|AnchorStyles.Right;
			this.Cancel.DialogResult = DialogResult.Cancel;
			this.Cancel.Location = new Point(445, 389);
			this.Cancel.Name = "Cancel";
			this.Cancel.Size = new Size(75, 23);
			this.Cancel.TabIndex = 2;
			this.Cancel.Text = "Cancel";
			this.Cancel.UseVisualStyleBackColor = true;
			this.Cancel.Click += new EventHandler(this.Cancel_Click);
			this.CancelButton = this.Cancel;
			this.ClientSize = new Size(550, 415);
			this.Controls.Add(this.CodeBox);
			this.Controls.Add(this.Save);
			this.Controls.Add(this.Cancel);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "EditCode";
			this.Text = "IL Editor";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void Cancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void Save_Click(object sender, EventArgs e)
		{
			MethodBody body = internalMethodDefinition.Body;
			var labels = new Dictionary<string, Instruction>();
			// Each line's new instruction, the text of its operand and the line itself.
			var lines = new List<Tuple<Instruction, string, string>>();
			List<Instruction[]> bounds;
			string current = null;
			try {
				// Lines that are blank or only whitespace are skipped and take no label. Every
				// other line must hold "label: opcode [operand]": "IL_0007: ldstr \"old\"" gives
				// the label IL_0007, the opcode ldstr and the operand text "\"old\"".
				foreach (string line in CodeBox.Lines.Where(l => l.Trim().Length > 0)) {
					current = line;
					int colon = line.IndexOf(':');
					if (colon < 0) throw new FormatException("No label.");
					// The split is made at the first space only, so an operand that contains
					// spaces, such as a method signature or a string, stays whole.
					string[] parts = line.Substring(colon + 1).Trim().Split(new[] { ' ' }, 2);
					OpCode opCode;
					if (!opCodes.TryGetValue(parts[0], out opCode)) throw new FormatException("Unknown opcode " + parts[0]);
					// Instruction.Create refuses an opcode that takes an operand when no operand
					// is given, so a nop is created and its opcode is replaced; the operand is set
					// in the second pass.
					var instruction = Instruction.Create(OpCodes.Nop);
					instruction.OpCode = opCode;
					// A repeated label makes Dictionary.Add throw, and the catch below reports
					// that like any other line it cannot read.
					labels.Add(line.Substring(0, colon).Trim(), instruction);
					lines.Add(Tuple.Create(instruction, parts.Length > 1 ? parts[1].Trim() : "", line));
				}
				// Every label is known by now, so a branch or switch may point at a line further
				// down.
				foreach (var item in lines) {
					current = item.Item3;
					item.Item1.Operand = ReadOperand(item.Item1.OpCode, item.Item2, labels);
				}
				// Each bound is looked up by its old offset in lowercase hex: a TryStart at offset
				// 0x1A becomes "IL_001a". If that label was removed from the text, Label throws
				// and nothing is saved. A null bound, such as FilterStart of a handler that is not
				// a filter, stays null.
				current = "the bounds of the exception handlers";
				// The handlers keep their bounds on the new instructions that carry the old labels.
				bounds = body.ExceptionHandlers.Select(h => new[] { h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart }
					.Select(i => i == null ? null : Label(labels, "IL_" + i.Offset.ToString("x4"))).ToArray()).ToList();
			} catch (Exception ex) {
				// The box names the line or step held in current; the method returns with the body
				// and the file unchanged.
				MessageBox.Show(this, "Cannot read " + current + "\r\n" + ex.Message, "Information");
				return;
			}

			var result = MessageBox.Show(
				this,"After confirm operation press F5.\r\n" +
				"Warning! Plugin overwritten original file without promt.\r\nContinue?",
				"Information",
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Asterisk);
			// Cancelling the confirmation leaves both the body and the file unchanged.
			if (result != DialogResult.OK) return;

			// The old instructions are replaced only at this point. Handlers keep their order, so
			// bounds[i] belongs to ExceptionHandlers[i].
			body.Instructions.Clear();
			foreach (var item in lines) body.Instructions.Add(item.Item1);
			for (int i = 0; i < bounds.Count; i++) {
				var handler = body.ExceptionHandlers[i];
				handler.TryStart = bounds[i][0];
				handler.TryEnd = bounds[i][1];
				handler.HandlerStart = bounds[i][2];
				handler.HandlerEnd = bounds[i][3];
				handler.FilterStart = bounds[i][4];
			}
			string path = Path.GetFullPath(internalAssembly.MainModule.FullyQualifiedName);
			// The assembly is written to memory first, so an exception thrown by Write leaves
			// before File.Delete and the file on disk stays as it was.
			var written = new MemoryStream();
			internalAssembly.Write(written);
			File.Delete(path);
			File.WriteAllBytes(path, written.ToArray());
			// Setting DialogResult closes the modal dialog, and ShowDialog returns OK.
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Reads an operand as Cecil prints it, by the opcode's operand type.
		/// </summary>
		object ReadOperand(OpCode opCode, string text, Dictionary<string, Instruction> labels)
		{
			// Every parse throws on bad text, for example a FormatException or an
			// OverflowException, and Save_Click catches it and reports the line.
			switch (opCode.OperandType) {
				case OperandType.InlineNone:
					if (text.Length > 0) throw new FormatException("No operand expected.");
					return null;
				case OperandType.ShortInlineBrTarget:
				case OperandType.InlineBrTarget:
					return Label(labels, text);
				case OperandType.InlineSwitch:
					// A switch operand lists labels separated by commas, such as
					// "IL_0001,IL_0005"; each one is trimmed before it is looked up.
					return text.Split(',').Select(l => Label(labels, l.Trim())).ToArray();
				case OperandType.InlineString:
					// The text must have a quote at each end; the characters between the quotes
					// are taken as they are, with no escapes read.
					if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') throw new FormatException("A quoted string expected.");
					return text.Substring(1, text.Length - 2);
				case OperandType.ShortInlineI:
					// ldc.i4.s carries a signed byte and the other short-form integer opcodes
					// carry an unsigned byte, so "-1" parses only for ldc.i4.s.
					return opCode == OpCodes.Ldc_I4_S ? (object)sbyte.Parse(text) : byte.Parse(text);
				case OperandType.InlineI:
					return int.Parse(text);
				case OperandType.InlineI8:
					return long.Parse(text);
				case OperandType.ShortInlineR:
					return float.Parse(text);
				case OperandType.InlineR:
					return double.Parse(text);
				case OperandType.ShortInlineVar:
				case OperandType.InlineVar:
					// Variables and parameters are matched by the text their ToString gives, which
					// is the text the instruction printed.
					return Find(internalMethodDefinition.Body.Variables, text);
				case OperandType.ShortInlineArg:
				case OperandType.InlineArg:
					return Find(internalMethodDefinition.Parameters, text);
				default:
					// Type, method, field, signature and token operands are looked up among
					// Members.
					return Find(Members(opCode.OperandType), text);
			}
		}

		/// <summary>
		/// What a type, method, field, signature or token operand may name: the method's present
		/// operands and the module's types, their methods and fields, type and member references.
		/// </summary>
		IEnumerable<object> Members(OperandType type)
		{
			var module = internalMethodDefinition.Module;
			var types = module.GetTypes().ToList();
			// The Cecil type the operand must have; InlineTok and any other remaining operand type
			// accept any IMetadataTokenProvider.
			Type kind = type == OperandType.InlineType ? typeof(TypeReference)
				: type == OperandType.InlineMethod ? typeof(MethodReference)
				: type == OperandType.InlineField ? typeof(FieldReference)
				: type == OperandType.InlineSig ? typeof(CallSite)
				: typeof(IMetadataTokenProvider);
			// The method's present operands come first, so an operand already in use wins over a
			// module member that prints the same. The type filter also drops null operands and
			// plain literals.
			return internalMethodDefinition.Body.Instructions.Select(i => i.Operand)
				.Concat(types).Concat(types.SelectMany(t => t.Methods)).Concat(types.SelectMany(t => t.Fields))
				.Concat(module.GetTypeReferences()).Concat(module.GetMemberReferences())
				.Where(kind.IsInstanceOfType);
		}

		static T Find<T>(IEnumerable<T> items, string text) where T : class
		{
			// The first item whose ToString equals the text exactly is returned; if none matches,
			// a FormatException names the text.
			return items.FirstOrDefault(i => i.ToString() == text) ?? throw new FormatException("Unknown " + text);
		}

		static Instruction Label(Dictionary<string, Instruction> labels, string label)
		{
			Instruction instruction;
			// A missing label throws FormatException, so it is reported like any other line that
			// cannot be read.
			if (!labels.TryGetValue(label, out instruction)) throw new FormatException("Unknown label " + label);
			return instruction;
		}
	}
}
