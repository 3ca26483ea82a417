/*
 * Hex-edits a method's body as bytes and writes the changed assembly back over its file. The
 * constructor turns the method into bytes through MethodBodyHelper three times: one array is kept
 * as a restore point, one is handed to the HexEditor control, and one gives the CRC-32 baseline.
 * Save writes only when the edited bytes' CRC differs from that baseline and the user confirms.
 * Reload puts the kept bytes back into the method and refreshes the editor.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace HexILEditor.Controls 
{
	public class BaseDialog : Form
	{
		private GroupBox groupBox1;
		private Button Save;
		private Button Cancel;
		private Button Goto;
		private TextBox PositionBox;
		/// <summary>
		/// Lookup table for the reflected CRC-32 polynomial 0xEDB88320, filled by BuildTable before
		/// the constructor first calls Crc32.
		/// </summary>
		uint[] crc_table = new uint[256];
		private HexEditor etr;
		uint crc32Old;
		private Button button1;
		private Button button2;
		MethodDefinition internalMethodDefinition;
		byte[] historymetodinbyte;
			
		public BaseDialog(MethodDefinition metod)
		{
			this.internalMethodDefinition = metod;
			
			InitializeComponent();
			BuildTable();
			etr = new HexEditor();
			historymetodinbyte = MakeByteArray(internalMethodDefinition);
			etr.Object = MakeByteArray(internalMethodDefinition);
			crc32Old = Crc32(MakeByteArray(internalMethodDefinition));
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.ClientSize = new Size(590, 500);
			this.groupBox1.Controls.Add(etr);
			etr.Dock = DockStyle.Fill;
		}
		
		void BuildTable()
		{
			for (uint i = 0; i < 256; i++) {
				uint value = i;
				for (int j = 0; j < 8; j++) {
					if ((value & 1) == 1) {
						value = ((value >> 1) ^ 0xedb88320);
					} else {
						value = value >> 1;
					}
				}
				crc_table[i] = value;
			}
		}		
		
		private byte[] MakeByteArray(MethodDefinition metod)
		{
			return MethodBodyHelper.ToBytes(metod);
		}
			
		private uint Crc32(byte[] array) {
			// Starts from all ones and applies no final inversion; each result is only compared
			// with another value computed the same way.
			uint crc = 0xFFFFFFFF;
			
			for (int i = 0; i < array.Length; ++i) {
				byte index = (byte) ((crc & 0xff) ^ array[i]);
				crc = (crc >> 8);
				crc = (crc ^ crc_table[index]);
			}
			return crc;
		}
			
		private void InitializeComponent()
		{
			this.groupBox1 = new GroupBox();
			this.Save = new Button();
			this.Cancel = new Button();
			this.Goto = new Button();
			this.PositionBox = new TextBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.SuspendLayout();
			this.groupBox1.Anchor = AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
			this.groupBox1.Location = new Point(2, 2);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new Size(545, 381);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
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
			this.Cancel.TabIndex = 1;
			this.Cancel.Text = "Cancel";
			this.Cancel.UseVisualStyleBackColor = true;
			this.Cancel.Click += new EventHandler(this.Cancel_Click);
			this.Goto.Anchor = AnchorStyles.Bottom|AnchorStyles.Left;
			this.Goto.Location = new Point(107, 389);
			this.Goto.Name = "Goto";
			this.Goto.Size = new Size(78, 23);
			this.Goto.TabIndex = 3;
			this.Goto.Text = "Goto position";
			this.Goto.UseVisualStyleBackColor = true;
			this.Goto.Click += new EventHandler(this.Goto_Click);
			this.PositionBox.Anchor = AnchorStyles.Bottom|AnchorStyles.Left;
			this.PositionBox.Location = new Point(14, 390);
			this.PositionBox.Name = "PositionBox";
			this.PositionBox.Size = new Size(87, 20);
			this.PositionBox.TabIndex = 2;
			this.button1.Anchor = AnchorStyles.Bottom|AnchorStyles.Right;
			this.button1.Location = new Point(523, 389);
			this.button1.Name = "button1";
			this.button1.Size = new Size(24, 23);
			this.button1.TabIndex = 4;
			this.button1.Text = "?";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new EventHandler(this.button1_Click);
			this.button2.Anchor = AnchorStyles.Bottom|AnchorStyles.Right;
			this.button2.Location = new Point(249, 389);
			this.button2.Name = "button2";
			this.button2.Size = new Size(109, 23);
			this.button2.TabIndex = 1;
			this.button2.Text = "Reload metod";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new EventHandler(this.button2_Click);
			this.CancelButton = this.Cancel;
			this.ClientSize = new Size(550, 415);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.Goto);
			this.Controls.Add(this.PositionBox);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.Save);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.Cancel);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.HelpButton = true;
			this.MaximumSize = new Size(556, 439);
			this.Name = "BaseDialog";
			this.Text = "Hex Editor";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void Cancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	
		private void Save_Click(object sender, EventArgs e)
		{
			// Equal CRCs are treated as no change, so nothing is written.
			if (crc32Old != Crc32(etr.Object as byte[])) {
				var result = MessageBox.Show(
					this,"After confirm operation press F5.\r\n" +
					"Warning! Plugin overwritten original file without promt.\r\nContinue?",
					"Information",
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Asterisk);
				
				if (result == DialogResult.OK) {
					AssemblyDefinition assem = internalMethodDefinition.Module.Assembly;
					string path = System.IO.Path.GetFullPath(assem.MainModule.FullyQualifiedName);
						
					// The method body is replaced before the assembly is serialized, so the file
					// receives the edited bytes.
					MethodBodyHelper.FromBytes(internalMethodDefinition, etr.Object as byte[]);
					assem = internalMethodDefinition.Module.Assembly;
					// The assembly is written out whole before the file is deleted, so a write that
					// fails leaves the file as it was.
					var written = new System.IO.MemoryStream();
					assem.Write(written);
					System.IO.File.Delete(path);
					System.IO.File.WriteAllBytes(path, written.ToArray());
					
					this.DialogResult = DialogResult.OK;
				   
				}
			} else {
				MessageBox.Show(this, "Object not modified.Press Cancel", "Information");
			}

		}
		void Goto_Click(object sender, EventArgs e)
		{
			int val;
			// The box text is read as hex, so "1F" goes to position 31.
			if (!int.TryParse(PositionBox.Text, NumberStyles.HexNumber, null, out val)) {
				MessageBox.Show("Invaild Hex Number!"); return;
			}
			etr.OnGoto(val);
		}
		

		
		void button1_Click(object sender, EventArgs e)
		{
			aboutForm frmAbout = new aboutForm();
			frmAbout.Show(this);
		}
		
		void button2_Click(object sender, EventArgs e)
		{
			// Restores the body captured when the dialog opened, then reloads the editor from the
			// method.
			MethodBodyHelper.FromBytes(internalMethodDefinition, historymetodinbyte);
			etr.Object = MakeByteArray(internalMethodDefinition);
		}
	}
}
