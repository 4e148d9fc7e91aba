// Stand-in for the DevExpress editors (DevExpress.XtraEditors), written for this project: thin
// subclasses of the Windows Forms controls holding only the members that the plug-in's dialogs
// (CheckInDialog, PropertiesDialog) and the host stand-in's dialogs use. It is not the real library.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Controls
{
	public enum ButtonPredefines
	{
		Combo
	}

	public enum TextEditStyles
	{
		Standard,
		DisableTextEditor
	}

	public enum BorderStyles
	{
		Default,
		NoBorder
	}

	/// <summary>A button of an editor; nothing is kept, the combo box draws its own arrow.</summary>
	public class EditorButton
	{
		public EditorButton(ButtonPredefines kind)
		{
		}
	}

	public class EditorButtonCollection
	{
		public void AddRange(EditorButton[] items)
		{
		}
	}

	/// <summary>The items of a ComboBoxEdit: the box's own ComboBox.Items.</summary>
	public class ComboBoxItemCollection
	{
		private readonly ComboBoxEdit owner;

		internal ComboBoxItemCollection(ComboBoxEdit owner)
		{
			this.owner = owner;
		}

		public int Add(object item)
		{
			return owner.Items.Add(item);
		}

		public void AddRange(object[] range)
		{
			owner.Items.AddRange(range);
		}

		public void Clear()
		{
			owner.Items.Clear();
			owner.UpdateNullText();
		}

		public bool Contains(object item)
		{
			return owner.Items.Contains(item);
		}
	}
}

namespace DevExpress.XtraEditors
{
	/// <summary>Appearance of a LabelControl: setting Font sets the label's font.</summary>
	public class LabelAppearance
	{
		private readonly Label owner;

		internal LabelAppearance(Label owner)
		{
			this.owner = owner;
		}

		public Font Font
		{
			get { return owner.Font; }
			set { owner.Font = value; }
		}
	}

	public class LabelControl : Label
	{
		private readonly LabelAppearance appearance;

		public LabelControl()
		{
			appearance = new LabelAppearance(this);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public LabelAppearance Appearance
		{
			get { return appearance; }
		}
	}

	public class PanelControl : Panel, ISupportInitialize
	{
		private BorderStyles borderStyle;

		public PanelControl()
		{
			BorderStyle = BorderStyles.Default;
		}

		/// <summary>NoBorder draws no border; every other style a single line.</summary>
		public new BorderStyles BorderStyle
		{
			get { return borderStyle; }
			set
			{
				borderStyle = value;
				base.BorderStyle = value == BorderStyles.NoBorder
					? System.Windows.Forms.BorderStyle.None
					: System.Windows.Forms.BorderStyle.FixedSingle;
			}
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class GroupControl : GroupBox, ISupportInitialize
	{
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class SimpleButton : Button
	{
	}

	/// <summary>Editor settings of a TextEdit, acting on the box itself.</summary>
	public class TextEditProperties : ISupportInitialize
	{
		private readonly TextBox owner;

		internal TextEditProperties(TextBox owner)
		{
			this.owner = owner;
		}

		/// <summary>False takes the box out of the tab order.</summary>
		public bool AllowFocused
		{
			get { return owner.TabStop; }
			set { owner.TabStop = value; }
		}

		public bool ReadOnly
		{
			get { return owner.ReadOnly; }
			set { owner.ReadOnly = value; }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class TextEdit : TextBox
	{
		private readonly TextEditProperties properties;

		public TextEdit()
		{
			properties = new TextEditProperties(this);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TextEditProperties Properties
		{
			get { return properties; }
		}
	}

	public class MemoEdit : TextEdit
	{
		public MemoEdit()
		{
			Multiline = true;
			AcceptsReturn = true;
			ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
		}
	}

	/// <summary>Editor settings of a ComboBoxEdit, acting on the box itself.</summary>
	public class ComboBoxEditProperties : ISupportInitialize
	{
		private readonly ComboBoxEdit owner;
		private readonly EditorButtonCollection buttons = new EditorButtonCollection();
		private readonly ComboBoxItemCollection items;
		private string nullText;
		private TextEditStyles textEditStyle;

		internal ComboBoxEditProperties(ComboBoxEdit owner)
		{
			this.owner = owner;
			items = new ComboBoxItemCollection(owner);
		}

		public EditorButtonCollection Buttons
		{
			get { return buttons; }
		}

		public ComboBoxItemCollection Items
		{
			get { return items; }
		}

		/// <summary>Shown greyed in the box while nothing is chosen; never an item, never the Text.</summary>
		public string NullText
		{
			get { return nullText; }
			set
			{
				nullText = value;
				owner.UpdateNullText();
			}
		}

		/// <summary>DisableTextEditor lets the user only pick from the list.</summary>
		public TextEditStyles TextEditStyle
		{
			get { return textEditStyle; }
			set
			{
				textEditStyle = value;
				owner.DropDownStyle = value == TextEditStyles.DisableTextEditor
					? ComboBoxStyle.DropDownList
					: ComboBoxStyle.DropDown;
				owner.UpdateNullText();
			}
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class ComboBoxEdit : ComboBox
	{
		private readonly ComboBoxEditProperties properties;
		// NullText is shown by a grey label laid over the text area, so it is never an item nor the
		// Text; clicking it passes the click on to the box.
		private readonly NullTextLabel nullTextLabel;
		private bool entered;

		public ComboBoxEdit()
		{
			properties = new ComboBoxEditProperties(this);
			nullTextLabel = new NullTextLabel();
			nullTextLabel.Name = "nullTextLabel";
			nullTextLabel.Click += NullTextLabel_Click;
			Controls.Add(nullTextLabel);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ComboBoxEditProperties Properties
		{
			get { return properties; }
		}

		/// <summary>
		/// The chosen item, or the typed text while no item is chosen. Null clears the box; an item
		/// selects it; any other value becomes the text of an editable box.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object EditValue
		{
			get { return SelectedIndex != -1 ? SelectedItem : Text; }
			set
			{
				int index = value == null ? -1 : Items.IndexOf(value);
				SelectedIndex = index;
				if (index == -1)
				{
					Text = value == null || DropDownStyle == ComboBoxStyle.DropDownList ? string.Empty : value.ToString();
				}
				UpdateNullText();
			}
		}

		internal void UpdateNullText()
		{
			// The base constructor already raises size events, before the fields are set.
			if (nullTextLabel == null)
			{
				return;
			}
			nullTextLabel.Text = properties.NullText;
			nullTextLabel.BackColor = Enabled ? BackColor : SystemColors.Control;
			bool show = !string.IsNullOrEmpty(properties.NullText)
				&& SelectedIndex == -1
				&& string.IsNullOrEmpty(Text)
				&& (DropDownStyle == ComboBoxStyle.DropDownList || !entered || !Enabled);
			Rectangle area = new Rectangle(2, 2,
				Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4),
				Math.Max(1, ClientSize.Height - 4));
			if (!show)
			{
				// Parked outside the box instead of hidden: under Mono a label shown again would
				// end up below the box's own text field.
				area.X = -area.Width - 10;
			}
			nullTextLabel.Bounds = area;
		}

		private void NullTextLabel_Click(object sender, EventArgs e)
		{
			Focus();
			if (DropDownStyle == ComboBoxStyle.DropDownList)
			{
				DroppedDown = true;
			}
			UpdateNullText();
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			UpdateNullText();
			base.OnSelectedIndexChanged(e);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			UpdateNullText();
			base.OnTextChanged(e);
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			entered = true;
			UpdateNullText();
		}

		protected override void OnLeave(EventArgs e)
		{
			base.OnLeave(e);
			entered = false;
			UpdateNullText();
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			UpdateNullText();
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			UpdateNullText();
		}

		/// <summary>Grey text that stays readable when the box is disabled, unlike a disabled Label.</summary>
		private sealed class NullTextLabel : Control
		{
			public NullTextLabel()
			{
				SetStyle(ControlStyles.Selectable, false);
				SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
				TabStop = false;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, SystemColors.GrayText,
					TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
					| TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
			}

			protected override void OnTextChanged(EventArgs e)
			{
				base.OnTextChanged(e);
				Invalidate();
			}
		}
	}
}
