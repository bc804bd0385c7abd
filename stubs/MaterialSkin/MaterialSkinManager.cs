// Stand-in for the MaterialSkin package (not served by any registry here): the skin manager and the
// colour and state types that SafeQWindows uses, and nothing else.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MaterialSkin.Controls;

namespace MaterialSkin
{
	/// <summary>
	/// Keeps the forms it manages painted in its theme and colour scheme.
	/// </summary>
	public class MaterialSkinManager
	{
		/// <summary>
		/// The themes a form can take.
		/// </summary>
		public enum Themes { LIGHT }

		private static readonly MaterialSkinManager instance = new MaterialSkinManager();
		private readonly List<MaterialForm> forms = new List<MaterialForm>();
		private Themes theme = Themes.LIGHT;
		private ColorScheme colorScheme = new ColorScheme(Primary.BlueGrey800, Primary.BlueGrey900, Primary.BlueGrey500, Accent.LightBlue200, TextShade.WHITE);

		/// <summary>
		/// The one manager of the process.
		/// </summary>
		public static MaterialSkinManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// The theme of every managed form; setting it repaints them.
		/// </summary>
		public Themes Theme
		{
			get { return theme; }
			set { theme = value; UpdateForms(); }
		}

		/// <summary>
		/// The colours of every managed form; setting it repaints them.
		/// </summary>
		public ColorScheme ColorScheme
		{
			get { return colorScheme; }
			set { colorScheme = value; UpdateForms(); }
		}

		/// <summary>
		/// Puts a form under this manager and paints it.
		/// </summary>
		public void AddFormToManage(MaterialForm form)
		{
			forms.Add(form);
			UpdateForms();
		}

		private void UpdateForms()
		{
			foreach (MaterialForm form in forms)
			{
				// The light theme has a white background.
				form.BackColor = Color.White;
				foreach (Control control in form.Controls)
				{
					MaterialRaisedButton button = control as MaterialRaisedButton;
					if (button == null) continue;
					button.BackColor = button.Primary ? colorScheme.PrimaryColor : colorScheme.AccentColor;
					button.ForeColor = colorScheme.TextColor;
				}
			}
		}
	}

	/// <summary>
	/// The colours a manager paints with.
	/// </summary>
	public class ColorScheme
	{
		/// <summary>Main colour.</summary>
		public readonly Color PrimaryColor;
		/// <summary>Accent colour.</summary>
		public readonly Color AccentColor;
		/// <summary>Colour of text on the main colour.</summary>
		public readonly Color TextColor;

		/// <summary>
		/// Creates a scheme from palette entries; the darker and lighter main colours go unused here.
		/// </summary>
		public ColorScheme(Primary primary, Primary darkPrimary, Primary lightPrimary, Accent accent, TextShade textShade)
		{
			PrimaryColor = FromRgb((int)primary);
			AccentColor = FromRgb((int)accent);
			TextColor = FromRgb((int)textShade);
		}

		private static Color FromRgb(int rgb)
		{
			return Color.FromArgb(255, Color.FromArgb(rgb));
		}
	}

	/// <summary>Main palette colours, as 0xRRGGBB.</summary>
	public enum Primary
	{
		BlueGrey500 = 0x607D8B,
		BlueGrey800 = 0x37474F,
		BlueGrey900 = 0x263238
	}

	/// <summary>Accent palette colours, as 0xRRGGBB.</summary>
	public enum Accent
	{
		LightBlue200 = 0x40C4FF
	}

	/// <summary>Text colours, as 0xRRGGBB.</summary>
	public enum TextShade
	{
		WHITE = 0xFFFFFF
	}

	/// <summary>Where the mouse is for a control.</summary>
	public enum MouseState
	{
		HOVER
	}
}
