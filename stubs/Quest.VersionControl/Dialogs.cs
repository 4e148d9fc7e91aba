// Stand-in for the host program's API (Quest.VersionControl), written for this project: the
// host's check-out, commit and get-latest dialogs, holding only what the plug-in and the example
// host call. They lay themselves out in code with docked panels. It is not the host's real library.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Quest.VersionControl.Common;
using DialogParts = Quest.VersionControl.Controls.DialogParts;

namespace Quest.VersionControl.Controls
{
	/// <summary>
	/// Commit dialog: the caption on top, the items in a list, a comment box and OK / Cancel with a
	/// "Keep checked out" box. Docked top to bottom: header, list (fill), comments, buttons; the
	/// list panel is at index 0 of Controls so that a subclass can insert its own bottom-docked
	/// panel between comments and buttons.
	/// </summary>
	public class CommitDialog : Form
	{
		protected MemoEdit meComment;
		protected LabelControl headerLabel;
		protected PanelControl listPanelControl;
		protected PanelControl commentsPanelControl;
		protected PanelControl buttonPanelControl;
		private LabelControl commentLabel;
		private ListBox itemsListBox;
		private CheckBox chkKeepCheckedOut;
		private SimpleButton sbtnOK;
		private SimpleButton sbtnCancel;

		public CommitDialog(string caption, ICollection<ICommitItemInfo> items)
		{
			SuspendLayout();
			ClientSize = new Size(520, 400);

			headerLabel = DialogParts.Header(caption);
			listPanelControl = DialogParts.ItemList(items, out itemsListBox);

			meComment = new MemoEdit();
			meComment.Name = "meComment";
			meComment.Dock = DockStyle.Fill;
			commentLabel = new LabelControl();
			commentLabel.Name = "commentLabel";
			commentLabel.Text = "Comment";
			commentLabel.Dock = DockStyle.Top;
			commentLabel.Height = 20;
			commentLabel.TextAlign = ContentAlignment.MiddleLeft;
			commentsPanelControl = new PanelControl();
			commentsPanelControl.Name = "commentsPanelControl";
			commentsPanelControl.BorderStyle = BorderStyles.NoBorder;
			commentsPanelControl.Dock = DockStyle.Bottom;
			commentsPanelControl.Padding = new Padding(6, 0, 6, 0);
			commentsPanelControl.Size = new Size(ClientSize.Width, 110);
			commentsPanelControl.Controls.Add(meComment);
			commentsPanelControl.Controls.Add(commentLabel);

			buttonPanelControl = DialogParts.ButtonPanel(ClientSize.Width, out sbtnOK, out sbtnCancel);
			chkKeepCheckedOut = new CheckBox();
			chkKeepCheckedOut.Name = "chkKeepCheckedOut";
			chkKeepCheckedOut.Text = "Keep checked out";
			chkKeepCheckedOut.AutoSize = true;
			chkKeepCheckedOut.Location = new Point(8, 11);
			buttonPanelControl.Controls.Add(chkKeepCheckedOut);

			// Added in this order the indexes are list 0, comments 1, buttons 2, header 3.
			Controls.Add(listPanelControl);
			Controls.Add(commentsPanelControl);
			Controls.Add(buttonPanelControl);
			Controls.Add(headerLabel);

			DialogParts.SetupForm(this, "CommitDialog", caption, sbtnOK, sbtnCancel);
			ActiveControl = meComment;
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>The comment and whether to keep the files checked out.</summary>
		public IActionOptions ActionOptions
		{
			get { return GetActionOptions(); }
		}

		protected virtual IActionOptions GetActionOptions()
		{
			return new ActionOptions(meComment.Text) { KeepCheckedOut = chkKeepCheckedOut.Checked };
		}
	}

	/// <summary>Asks whether to get the latest version of the listed items.</summary>
	public class GetLatestDialog : Form
	{
		private delegate IActionOptions ShowDialogDelegate(string caption, ICollection<ICommitItemInfo> items);

		private LabelControl headerLabel;
		private PanelControl listPanelControl;
		private ListBox itemsListBox;
		private PanelControl buttonPanelControl;
		private SimpleButton sbtnOK;
		private SimpleButton sbtnCancel;

		private GetLatestDialog(string caption, ICollection<ICommitItemInfo> items)
		{
			SuspendLayout();
			ClientSize = new Size(480, 320);
			headerLabel = DialogParts.Header(caption);
			listPanelControl = DialogParts.ItemList(items, out itemsListBox);
			buttonPanelControl = DialogParts.ButtonPanel(ClientSize.Width, out sbtnOK, out sbtnCancel);
			Controls.Add(listPanelControl);
			Controls.Add(buttonPanelControl);
			Controls.Add(headerLabel);
			DialogParts.SetupForm(this, "GetLatestDialog", caption, sbtnOK, sbtnCancel);
			ActiveControl = sbtnOK;
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>Returns empty options on OK; Cancel throws OperationCanceledException.</summary>
		public static IActionOptions ShowDialog(string caption, ICollection<ICommitItemInfo> items)
		{
			if (Util.InvokeRequired)
			{
				return (IActionOptions)Util.Invoke(new ShowDialogDelegate(ShowDialog), new object[] { caption, items });
			}
			using (GetLatestDialog dialog = new GetLatestDialog(caption, items))
			{
				if (DialogParts.Show(dialog, null) != DialogResult.OK)
				{
					throw new OperationCanceledException();
				}
				return new ActionOptions();
			}
		}
	}

	/// <summary>The parts that the host's dialogs share.</summary>
	internal static class DialogParts
	{
		internal static LabelControl Header(string caption)
		{
			LabelControl label = new LabelControl();
			label.Name = "headerLabel";
			label.Text = caption;
			label.AutoSize = false;
			label.Dock = DockStyle.Top;
			label.Height = 32;
			label.Padding = new Padding(6, 0, 6, 0);
			label.TextAlign = ContentAlignment.MiddleLeft;
			label.UseMnemonic = false;
			label.Appearance.Font = new Font(label.Font, FontStyle.Bold);
			return label;
		}

		/// <summary>A fill-docked panel listing the items' paths, read only.</summary>
		internal static PanelControl ItemList(ICollection<ICommitItemInfo> items, out ListBox list)
		{
			list = new ListBox();
			list.Name = "itemsListBox";
			list.Dock = DockStyle.Fill;
			list.IntegralHeight = false;
			list.BackColor = SystemColors.Window;
			list.HorizontalScrollbar = true;
			if (items != null)
			{
				foreach (ICommitItemInfo item in items)
				{
					list.Items.Add(item == null || item.Path == null ? string.Empty : item.Path);
				}
			}
			PanelControl panel = new PanelControl();
			panel.Name = "listPanelControl";
			panel.BorderStyle = BorderStyles.NoBorder;
			panel.Dock = DockStyle.Fill;
			panel.Padding = new Padding(6, 0, 6, 6);
			panel.Controls.Add(list);
			return panel;
		}

		/// <summary>A bottom-docked panel, 40 high, with OK and Cancel at its right.</summary>
		internal static PanelControl ButtonPanel(int width, out SimpleButton ok, out SimpleButton cancel)
		{
			PanelControl panel = new PanelControl();
			panel.Name = "buttonPanelControl";
			panel.BorderStyle = BorderStyles.NoBorder;
			panel.Dock = DockStyle.Bottom;
			panel.Size = new Size(width, 40);
			ok = Button("sbtnOK", "OK", DialogResult.OK, new Point(width - 166, 8));
			cancel = Button("sbtnCancel", "Cancel", DialogResult.Cancel, new Point(width - 83, 8));
			panel.Controls.Add(ok);
			panel.Controls.Add(cancel);
			return panel;
		}

		private static SimpleButton Button(string name, string text, DialogResult result, Point location)
		{
			SimpleButton button = new SimpleButton();
			button.Name = name;
			button.Text = text;
			button.DialogResult = result;
			button.Size = new Size(75, 23);
			button.Location = location;
			button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			return button;
		}

		internal static void SetupForm(Form form, string name, string caption, IButtonControl ok, IButtonControl cancel)
		{
			form.Name = name;
			form.Text = caption;
			form.AcceptButton = ok;
			form.CancelButton = cancel;
			form.StartPosition = FormStartPosition.CenterParent;
			form.ShowInTaskbar = false;
			form.MinimizeBox = false;
			form.MaximizeBox = false;
		}

		/// <summary>Shows the dialog over the given owner, else over the host's main window.</summary>
		internal static DialogResult Show(Form dialog, IWin32Window owner)
		{
			owner = owner ?? Util.MainForm;
			return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
		}
	}
}

namespace Quest.VersionControl.Common
{
	/// <summary>
	/// Asks for a check-out comment. OK with an empty comment while one is required keeps the
	/// dialog open and says why.
	/// </summary>
	public class CheckOutDialog : Form
	{
		private delegate IActionOptions ShowDialogDelegate(string caption, string localPath, string comment, bool requireComment, IWin32Window owner);

		private readonly bool requireComment;
		private LabelControl headerLabel;
		private LabelControl pathLabel;
		private LabelControl commentLabel;
		private MemoEdit meComment;
		private PanelControl buttonPanelControl;
		private LabelControl messageLabel;
		private SimpleButton sbtnOK;
		private SimpleButton sbtnCancel;

		private CheckOutDialog(string caption, string localPath, string comment, bool requireComment)
		{
			this.requireComment = requireComment;
			SuspendLayout();
			ClientSize = new Size(440, 240);

			headerLabel = DialogParts.Header(caption);
			headerLabel.Padding = Padding.Empty;
			pathLabel = new LabelControl();
			pathLabel.Name = "pathLabel";
			pathLabel.Text = localPath;
			pathLabel.AutoSize = false;
			pathLabel.AutoEllipsis = true;
			pathLabel.UseMnemonic = false;
			pathLabel.Dock = DockStyle.Top;
			pathLabel.Height = 20;
			commentLabel = new LabelControl();
			commentLabel.Name = "commentLabel";
			commentLabel.Text = requireComment ? "Comment (required)" : "Comment";
			commentLabel.AutoSize = false;
			commentLabel.Dock = DockStyle.Top;
			commentLabel.Height = 20;
			commentLabel.TextAlign = ContentAlignment.BottomLeft;
			meComment = new MemoEdit();
			meComment.Name = "meComment";
			meComment.Text = comment;
			meComment.Dock = DockStyle.Fill;

			buttonPanelControl = DialogParts.ButtonPanel(ClientSize.Width, out sbtnOK, out sbtnCancel);
			// OK closes the dialog itself, once the comment is checked.
			sbtnOK.DialogResult = DialogResult.None;
			sbtnOK.Click += sbtnOK_Click;
			messageLabel = new LabelControl();
			messageLabel.Name = "messageLabel";
			messageLabel.AutoSize = false;
			messageLabel.ForeColor = Color.Firebrick;
			messageLabel.TextAlign = ContentAlignment.MiddleLeft;
			messageLabel.Bounds = new Rectangle(6, 8, ClientSize.Width - 178, 23);
			messageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			buttonPanelControl.Controls.Add(messageLabel);

			// Docked in reverse order of the indexes: header, path, comment label, buttons, memo (fill).
			Controls.Add(meComment);
			Controls.Add(buttonPanelControl);
			Controls.Add(commentLabel);
			Controls.Add(pathLabel);
			Controls.Add(headerLabel);
			Padding = new Padding(6, 0, 6, 0);

			DialogParts.SetupForm(this, "CheckOutDialog", caption, sbtnOK, sbtnCancel);
			ActiveControl = meComment;
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>Returns the comment on OK; Cancel throws OperationCanceledException.</summary>
		public static IActionOptions ShowDialog(string caption, string localPath, string comment, bool requireComment, IWin32Window owner)
		{
			if (Util.InvokeRequired)
			{
				return (IActionOptions)Util.Invoke(
					new ShowDialogDelegate(ShowDialog), new object[] { caption, localPath, comment, requireComment, owner });
			}
			using (CheckOutDialog dialog = new CheckOutDialog(caption, localPath, comment, requireComment))
			{
				if (DialogParts.Show(dialog, owner) != DialogResult.OK)
				{
					throw new OperationCanceledException();
				}
				return new ActionOptions(dialog.meComment.Text);
			}
		}

		private void sbtnOK_Click(object sender, EventArgs e)
		{
			if (requireComment && meComment.Text.Trim().Length == 0)
			{
				messageLabel.Text = "A comment is required.";
				meComment.Focus();
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
