/*
 * Extends a list view row with a settable string ID.
 */
using System.Windows.Forms;

namespace PelsaRo.Desktop.Controls
{
	public class ListViewItemWithID : ListViewItem
	{
		public string ID { get; set; }
	}
}
