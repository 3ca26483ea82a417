/*
 * Fixed tool window with a two-line label and an OK button; OK, or Enter as the accept button,
 * closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HexILEditor.Controls
{
	/// <summary>
	/// About box that the hex dialog's "?" button shows.
	/// </summary>
	public class aboutForm : Form
	{
		private Label label1;
		private Button OK;

		public aboutForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.OK = new Button();
			this.SuspendLayout();
			this.label1.Location = new Point(12, 12);
			this.label1.Name = "label1";
			this.label1.Size = new Size(260, 40);
			this.label1.Text = "HexILEditor\r\nEdits a method body as raw bytes or as IL.";
			this.OK.Location = new Point(197, 60);
			this.OK.Name = "OK";
			this.OK.Size = new Size(75, 23);
			this.OK.TabIndex = 0;
			this.OK.Text = "OK";
			this.OK.UseVisualStyleBackColor = true;
			this.OK.Click += new EventHandler(this.OK_Click);
			this.AcceptButton = this.OK;
			this.ClientSize = new Size(284, 95);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.OK);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "aboutForm";
			this.Text = "About";
			this.ResumeLayout(false);
		}

		private void OK_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}
