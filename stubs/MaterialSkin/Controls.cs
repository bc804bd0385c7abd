// Stand-in for the MaterialSkin package's controls (not served by any registry here): each one is the
// matching Windows Forms control with the extra properties that SafeQWindows sets.
using System.Drawing;
using System.Windows.Forms;

namespace MaterialSkin.Controls
{
	/// <summary>A form that a MaterialSkinManager can paint.</summary>
	public class MaterialForm : Form
	{
	}

	/// <summary>A context menu.</summary>
	public class MaterialContextMenuStrip : ContextMenuStrip
	{
		/// <summary>Elevation.</summary>
		public int Depth { get; set; }
		/// <summary>Mouse state.</summary>
		public MouseState MouseState { get; set; }
	}

	/// <summary>A check box.</summary>
	public class MaterialCheckBox : CheckBox
	{
		/// <summary>Elevation.</summary>
		public int Depth { get; set; }
		/// <summary>Mouse state.</summary>
		public MouseState MouseState { get; set; }
		/// <summary>Last mouse position.</summary>
		public Point MouseLocation { get; set; }
		/// <summary>Whether a click ripples.</summary>
		public bool Ripple { get; set; }
	}

	/// <summary>A one-line text box.</summary>
	public class MaterialSingleLineTextField : TextBox
	{
		/// <summary>Elevation.</summary>
		public int Depth { get; set; }
		/// <summary>Mouse state.</summary>
		public MouseState MouseState { get; set; }
		/// <summary>Hint text, kept and not drawn.</summary>
		public string Hint { get; set; }
	}

	/// <summary>A button.</summary>
	public class MaterialRaisedButton : Button
	{
		/// <summary>Elevation.</summary>
		public int Depth { get; set; }
		/// <summary>Mouse state.</summary>
		public MouseState MouseState { get; set; }
		/// <summary>Whether it takes the primary colour rather than the accent.</summary>
		public bool Primary { get; set; }
	}

	/// <summary>A label.</summary>
	public class MaterialLabel : Label
	{
		/// <summary>Elevation.</summary>
		public int Depth { get; set; }
		/// <summary>Mouse state.</summary>
		public MouseState MouseState { get; set; }
	}
}
