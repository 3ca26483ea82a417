using System.Windows.Forms;

namespace HexILEditor.Controls
{
	/// <summary>
	/// Base of the editor views: keeps the edited object and redraws the view when it is set.
	/// </summary>
	public abstract class BaseEditor : UserControl
	{
		private object editedObject;

		public object Object {
			get { return editedObject; }
			set {
				editedObject = value;
				RefreshData();
			}
		}

		protected abstract void RefreshData();
	}
}
