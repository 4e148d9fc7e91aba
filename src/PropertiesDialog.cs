/*
 * Shows a modal dialog in which the user picks or types the workspace name for the provider's
 * settings. ShowDialog moves itself onto the UI thread, then builds the dialog, which lists the
 * user's workspaces from the server when one is given. OK closes it only with a non-empty name.
 * Cancel throws OperationCanceledException, and an accepted dialog stores the trimmed name in the
 * settings' TFSProperties, creating that object when missing.
 */
using System;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Quest.VersionControl.Common;

namespace Quest.VersionControl.TFS.V11
{
    /// <summary>
    /// Provider properties: shows the server and lets the user pick or type the workspace name,
    /// which OK stores in the settings' TFSProperties.
    /// </summary>
    internal sealed class PropertiesDialog : Form
    {
        private DevExpress.XtraEditors.LabelControl lblServer;
        private DevExpress.XtraEditors.TextEdit teServer;
        private DevExpress.XtraEditors.LabelControl lblWorkspace;
        private DevExpress.XtraEditors.ComboBoxEdit cbeWorkspace;
        private DevExpress.XtraEditors.SimpleButton sbtnOK;
        private DevExpress.XtraEditors.SimpleButton sbtnCancel;

        /// <summary>
        /// Matches ShowDialog's signature, so Util.Invoke can call it again on the UI thread.
        /// </summary>
        internal delegate void ShowDialogDelegate(IProviderSetting settings, TeamFoundationServer server, bool readOnlyCriticalProperties);

        /// <summary>
        /// The workspace list holds the signed-in user's workspaces on this computer, when a
        /// server is given. The name starts as the stored one, else as this computer's name.
        /// </summary>
        private PropertiesDialog(IProviderSetting settings, TeamFoundationServer server, bool readOnlyCriticalProperties)
        {
            InitializeComponent();
            this.teServer.Text = settings.Server;
            if (server != null)
            {
                VersionControlServer versionControl = (VersionControlServer)server.GetService(typeof(VersionControlServer));
                // A null workspace name matches any name, so the query returns every workspace
                // this user owns on this computer.
                foreach (Workspace workspace in versionControl.QueryWorkspaces(null, versionControl.AuthenticatedUser, Environment.MachineName))
                {
                    this.cbeWorkspace.Properties.Items.Add(workspace.Name);
                }
            }
            TFSProperties properties = settings.CustomSettings as TFSProperties;
            this.cbeWorkspace.Text = (properties != null && !string.IsNullOrEmpty(properties.WorkspaceName))
                ? properties.WorkspaceName
                : Environment.MachineName;
            // When critical properties are read-only the name cannot be changed, but OK still
            // stores the name shown.
            this.cbeWorkspace.Enabled = !readOnlyCriticalProperties;
        }

        internal static void ShowDialog(IProviderSetting settings, TeamFoundationServer server, bool readOnlyCriticalProperties)
        {
            // The dialog must be created and shown on the UI thread.
            if (Util.InvokeRequired)
            {
                // The invoked call does the whole work, and the return keeps the dialog from being
                // shown a second time.
                Util.Invoke(new ShowDialogDelegate(ShowDialog), new object[] { settings, server, readOnlyCriticalProperties });
                return;
            }

            using (PropertiesDialog dialog = new PropertiesDialog(settings, server, readOnlyCriticalProperties))
            {
                // The Cancel button, Escape and closing the window all give Cancel, which aborts
                // the caller's operation through the exception.
                if (dialog.ShowDialog(Util.MainForm) == DialogResult.Cancel)
                {
                    throw new OperationCanceledException();
                }
                if (settings.CustomSettings == null)
                {
                    settings.CustomSettings = new TFSProperties();
                }
                ((TFSProperties)settings.CustomSettings).WorkspaceName = dialog.cbeWorkspace.Text.Trim();
            }
        }

        /// <summary>
        /// The OK button sets no DialogResult of its own, so a click, or Enter as the accept
        /// button, with an empty name leaves the dialog open.
        /// </summary>
        private void sbtnOK_Click(object sender, EventArgs e)
        {
            // A workspace needs a name, so the dialog closes only with one.
            if (this.cbeWorkspace.Text.Trim().Length > 0)
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertiesDialog));
            this.lblServer = new DevExpress.XtraEditors.LabelControl();
            this.teServer = new DevExpress.XtraEditors.TextEdit();
            this.lblWorkspace = new DevExpress.XtraEditors.LabelControl();
            this.cbeWorkspace = new DevExpress.XtraEditors.ComboBoxEdit();
            this.sbtnOK = new DevExpress.XtraEditors.SimpleButton();
            this.sbtnCancel = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.teServer.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeWorkspace.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // lblServer
            // 
            resources.ApplyResources(this.lblServer, "lblServer");
            this.lblServer.Name = "lblServer";
            // 
            // teServer
            // 
            resources.ApplyResources(this.teServer, "teServer");
            this.teServer.Name = "teServer";
            this.teServer.Properties.ReadOnly = true;
            // 
            // lblWorkspace
            // 
            resources.ApplyResources(this.lblWorkspace, "lblWorkspace");
            this.lblWorkspace.Name = "lblWorkspace";
            // 
            // cbeWorkspace
            // 
            resources.ApplyResources(this.cbeWorkspace, "cbeWorkspace");
            this.cbeWorkspace.Name = "cbeWorkspace";
            // 
            // sbtnOK
            // 
            resources.ApplyResources(this.sbtnOK, "sbtnOK");
            this.sbtnOK.Name = "sbtnOK";
            this.sbtnOK.Click += new System.EventHandler(this.sbtnOK_Click);
            // 
            // sbtnCancel
            // 
            resources.ApplyResources(this.sbtnCancel, "sbtnCancel");
            this.sbtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.sbtnCancel.Name = "sbtnCancel";
            // 
            // PropertiesDialog
            // 
            this.AcceptButton = this.sbtnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.sbtnCancel;
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.teServer);
            this.Controls.Add(this.lblWorkspace);
            this.Controls.Add(this.cbeWorkspace);
            this.Controls.Add(this.sbtnOK);
            this.Controls.Add(this.sbtnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PropertiesDialog";
            ((System.ComponentModel.ISupportInitialize)(this.teServer.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeWorkspace.Properties)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
