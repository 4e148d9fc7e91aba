/*
 * Lets the user link a check-in to a work item through a chain of combo boxes: project, then
 * stored query, then work item, then action, which shows the work item's next state. Each
 * selection handler clears and refills the next list. When it cannot select a remembered entry, it
 * calls the next handler directly with null arguments, so the lists further down and the shared
 * workItem field still reset. The last query and action are read from and written back to the
 * provider's properties. GetActionOptions packs the chosen work item, action, next state and link
 * type into the options that ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.XtraEditors.Controls;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Quest.VersionControl.Common;
using Quest.VersionControl.Controls;

namespace Quest.VersionControl.TFS.V11
{
	internal sealed class CheckInDialog : CommitDialog
	{
        private DevExpress.XtraEditors.LabelControl tlLocalPathLabel;
       	private DevExpress.XtraEditors.PanelControl pnlWorkItem;
	    private DevExpress.XtraEditors.GroupControl gcWorkItem;
        private DevExpress.XtraEditors.TextEdit teNextState;
        private DevExpress.XtraEditors.ComboBoxEdit cbeQueries;
        private DevExpress.XtraEditors.SimpleButton sbtnEditWorkItem;
        private DevExpress.XtraEditors.LabelControl lblQueries;
        private DevExpress.XtraEditors.LabelControl lblProject;
        private DevExpress.XtraEditors.ComboBoxEdit cbeProjects;
        private DevExpress.XtraEditors.ComboBoxEdit cbeActions;
        private DevExpress.XtraEditors.LabelControl lblNextState;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.ComboBoxEdit cbeWorkItems;
        private DevExpress.XtraEditors.LabelControl lblWorkItem;

        /// <summary>
        /// Matches ShowDialog's signature so the call can be marshalled onto the UI thread through
        /// Util.Invoke.
        /// </summary>
        internal delegate IActionOptions ShowDialogDelegate(string caption, ICollection<ICommitItemInfo> items, TFSProvider provider);

        private TFSProvider provider;
        /// <summary>
        /// First registered link type named "fixed in changeset", compared ignoring case; stays
        /// null if the store has none.
        /// </summary>
        private RegisteredLinkType linkType;
        private WorkItemStore itemStore;
        private Project activeProject;
        /// <summary>
        /// Work item currently selected in cbeWorkItems, or null; whether it is set decides if
        /// option data is attached and if it is reset on cancel.
        /// </summary>
        private WorkItem workItem;
        private TFSProperties properties;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Pairs the text shown in a combo box with the object it stands for; the combo displays
        /// ToString, and handlers read Item back from SelectedItem.
        /// </summary>
        internal class ComboBoxItem
        {
            public readonly object Item = null;
            private string displayName = null;

            public ComboBoxItem(string displayName, object item)
            {
                this.Item = item;
                this.displayName = displayName;
            }

            public override string ToString()
            {
                return displayName;
            }
        }

        public CheckInDialog(string caption, ICollection<ICommitItemInfo> items, TFSProvider provider)
            : base(caption, items)
        {
            // Controls must exist before InitActiveProject fills them, and properties must be set
            // first because InitActiveProject reads LastAction.
            InitializeComponent();
            this.provider = provider;
            this.properties = provider.Properties;
            InitActiveProject();
        }

        /// <summary>
        /// Adds work item data only when a work item is selected. An action typed into the combo
        /// rather than picked has SelectedIndex -1, so its Text is used; otherwise the picked
        /// entry's EditValue is used.
        /// </summary>
        protected override IActionOptions GetActionOptions()
        {
            IActionOptions options = base.GetActionOptions();
            if (workItem != null)
            {
                string action = cbeActions.SelectedIndex == -1 ? cbeActions.Text : (string)cbeActions.EditValue;

                options.Data = new TFSOptionData(this.workItem, action, this.teNextState.Text, this.linkType);
            }
            return options;
        }

        /// <summary>
        /// Re-enters itself on the UI thread when called from another thread. A Cancel result
        /// becomes OperationCanceledException, so callers receive options only for a confirmed
        /// dialog.
        /// </summary>
        internal static IActionOptions ShowDialog(string caption, ICollection<ICommitItemInfo> items, TFSProvider provider)
        {
            if (Util.InvokeRequired)
            {
                return (IActionOptions)Util.Invoke(
                    new ShowDialogDelegate(ShowDialog), new object[] { caption, items, provider });
            }

            using (CheckInDialog dialog = new CheckInDialog(caption, items, provider))
            {
                if (dialog.ShowDialog(Util.MainForm) == System.Windows.Forms.DialogResult.Cancel)
                {
                    throw new OperationCanceledException();
                }
                return dialog.ActionOptions;
            }
        }

        /// <summary>
        /// Rebuilds the store and project list only when no project is active and the store is
        /// missing or belongs to a different server than the provider's; in the constructor both
        /// are null, so it always runs there.
        /// </summary>
        private void InitActiveProject()
        {
            if (activeProject == null)
            {
                if (itemStore == null ||
                    itemStore.TeamFoundationServer.Name != provider.TfsServer.Name)
                {
                    this.cbeQueries.Properties.Items.Clear();
                    this.cbeWorkItems.Properties.Items.Clear();
                    this.cbeQueries.Enabled = this.cbeWorkItems.Enabled = false;

                    this.itemStore = new WorkItemStore(this.provider.TfsServer);

                    this.cbeProjects.Properties.Items.Clear();
                    int selectedProjectIndex = -1;
                    this.cbeProjects.Enabled = true;
                    foreach (Project project in this.itemStore.Projects)
                    {
                        int index = this.cbeProjects.Properties.Items.Add(new ComboBoxItem(project.Name, project));
                        // Drops the first two characters of the current folder and checks whether
                        // the rest starts with the project name; e.g. "$/Alpha/src" becomes
                        // "Alpha/src", which matches project "Alpha". The loop does not stop at a
                        // match, so the last matching project wins.
                        if (this.provider.CurrentFolder.Substring(2).StartsWith(project.Name))
                        {
                            activeProject = project;
                            selectedProjectIndex = index;
                        }
                    }

                    // Setting SelectedIndex lets the combo's change event run the rest of the
                    // chain; with no match the handler is called directly so the query and work
                    // item lists still reset.
                    if (selectedProjectIndex != -1)
                    {
                        this.cbeProjects.SelectedIndex = selectedProjectIndex;
                    }
                    else
                    {
                        cbeProjects_SelectedIndexChanged(null, null);
                    }

                    // Finding link type
                    foreach (RegisteredLinkType aType in this.itemStore.RegisteredLinkTypes)
                    {
                        if (aType.Name.Equals(
                            "fixed in changeset", StringComparison.CurrentCultureIgnoreCase))
                        {
                            linkType = aType;

                            break;
                        }
                    }
                    // Offers the previously used action again by adding it to the list if it is
                    // not already there.
                    if (!string.IsNullOrEmpty(properties.LastAction) &&
                        !this.cbeActions.Properties.Items.Contains(this.properties.LastAction))
                    {
                        cbeActions.Properties.Items.Add(this.properties.LastAction);
                    }
                    // Brings the actions combo and the next state in line with the current
                    // workItem.
                    cbeWorkItems_SelectedIndexChanged(null, null);
                }
            }
        }

        /// <summary>
        /// Clears the query list, refills it from the active project's stored queries and reselects
        /// the query whose GUID string equals the saved LastQuery.
        /// </summary>
        private void cbeProjects_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.cbeProjects.SelectedIndex != -1)
            {
                this.activeProject = ((ComboBoxItem)cbeProjects.SelectedItem).Item as Project;
            }
            else
            {
                this.activeProject = null;
            }
            this.cbeQueries.Properties.Items.Clear();
            this.cbeQueries.EditValue = null;
            int selectedQueryIndex = -1;
            if (activeProject != null)
            {
                foreach (StoredQuery query in activeProject.StoredQueries)
                {   
                    int index = this.cbeQueries.Properties.Items.Add(new ComboBoxItem(query.Name, query));                    
                    if (this.properties.LastQuery == query.QueryGuid.ToString())
                    {
                        selectedQueryIndex = index;
                    }
                }
            }
            this.cbeQueries.Enabled = (activeProject != null);
            if (selectedQueryIndex != -1)
            {
                this.cbeQueries.SelectedIndex = selectedQueryIndex;
            }
            else
            {
                cbeQueries_SelectedIndexChanged(null, null);
            }
        }

        /// <summary>
        /// Runs the selected stored query against the active project and fills the work item list,
        /// showing each item as title, type name and state.
        /// </summary>
        private void cbeQueries_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cbeWorkItems.Enabled = (this.cbeQueries.SelectedIndex != -1);
            this.cbeWorkItems.Properties.Items.Clear();
            this.cbeWorkItems.EditValue = null;
            int selectedWorkItemIndex = -1;
            if (activeProject != null && this.cbeQueries.SelectedIndex != -1)
            {
                StoredQuery query = ((ComboBoxItem)cbeQueries.SelectedItem).Item as StoredQuery;

                // Substitutes the project name as a quoted literal, doubling apostrophes; e.g. for
                // project O'Neil, @project becomes 'O''Neil'.
                string queryText = query.QueryText.Replace("@project", "'" + activeProject.Name.Replace("'", "''") + "'");
                WorkItemCollection items = itemStore.Query(queryText);
                // The query is remembered only once it has actually been run.
                properties.LastQuery = query.QueryGuid.ToString();
                this.cbeWorkItems.Enabled = true;
                foreach (WorkItem item in items)
                {
                    int index = this.cbeWorkItems.Properties.Items.Add(
                        new ComboBoxItem(
                        Util.GetString(
                        typeof(CheckInDialog), "{0} [{1}, {2}]",
                            item.Title, item.Type.Name, item.State),
                        item));
                    // Compares by id, so the earlier work item is reselected though the query
                    // returns new objects.
                    if (workItem != null && item.Id == workItem.Id)
                    {
                        selectedWorkItemIndex = index;  
                    }
                }
            }
            else
            {
                this.cbeWorkItems.Enabled = false;
            }

            if (selectedWorkItemIndex != -1)
            {
                this.cbeWorkItems.SelectedIndex = selectedWorkItemIndex;
            }
            else
            {
                cbeWorkItems_SelectedIndexChanged(null, null);
            }
        }

        /// <summary>
        /// Sets workItem from the selection, enables actions only when a work item is selected, and
        /// refreshes the next state.
        /// </summary>
        private void cbeWorkItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.cbeWorkItems.SelectedIndex != -1)
            {
                this.workItem = ((ComboBoxItem)cbeWorkItems.SelectedItem).Item as WorkItem;
            }
            else
            {
                this.workItem = null;
            }
            this.cbeActions.Enabled = (this.workItem != null);

            cbeActions_SelectedIndexChanged(null, null);
        }

        private void sbtnEditWorkItem_Click(object sender, EventArgs e)
        {
		}

        private void cbeActions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The edit button is hidden and disabled whenever the action selection changes.
            this.sbtnEditWorkItem.Enabled = this.sbtnEditWorkItem.Visible = false;

            if (this.workItem != null && this.cbeActions.SelectedIndex != -1)
            {
                // The next state is asked of the work item for the picked action; with no work
                // item or no picked action the field is blanked.
                this.teNextState.Text = this.workItem.GetNextState((string)this.cbeActions.EditValue);
            }
            else
            {
                this.teNextState.Text = null;
            }
        }

        /// <summary>
        /// Handles actions typed by hand. Non-empty text is looked up as a next state and, on
        /// success, saved as LastAction. Any exception from the lookup blanks the next state and
        /// leaves LastAction unchanged. Empty text changes nothing.
        /// </summary>
        private void cbeActions_TextChanged(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(this.cbeActions.Text))
            {
                try
                {
                    this.teNextState.Text = this.workItem.
                    GetNextState(this.cbeActions.Text);
                    this.properties.LastAction = this.cbeActions.Text;
                }
                catch
                {
                    this.teNextState.Text = null;
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // The selected work item's unsaved changes are discarded with Reset only when the
            // close goes ahead and ended in Cancel.
            if (!e.Cancel && this.DialogResult == System.Windows.Forms.DialogResult.Cancel && workItem != null)
            {
                workItem.Reset();
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CheckInDialog));
            this.tlLocalPathLabel = new DevExpress.XtraEditors.LabelControl();
            this.pnlWorkItem = new DevExpress.XtraEditors.PanelControl();
            this.gcWorkItem = new DevExpress.XtraEditors.GroupControl();
            this.cbeQueries = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblQueries = new DevExpress.XtraEditors.LabelControl();
            this.lblProject = new DevExpress.XtraEditors.LabelControl();
            this.cbeProjects = new DevExpress.XtraEditors.ComboBoxEdit();
            this.cbeActions = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblNextState = new DevExpress.XtraEditors.LabelControl();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.cbeWorkItems = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblWorkItem = new DevExpress.XtraEditors.LabelControl();
            this.teNextState = new DevExpress.XtraEditors.TextEdit();
            this.sbtnEditWorkItem = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.meComment.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.commentsPanelControl)).BeginInit();
            this.commentsPanelControl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.listPanelControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlWorkItem)).BeginInit();
            this.pnlWorkItem.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcWorkItem)).BeginInit();
            this.gcWorkItem.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cbeQueries.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeProjects.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeActions.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeWorkItems.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.teNextState.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // meComment
            // 
            resources.ApplyResources(this.meComment, "meComment");
            // 
            // headerLabel
            // 
            this.headerLabel.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("headerLabel.Appearance.Font")));
            // 
            // listPanelControl
            // 
            resources.ApplyResources(this.listPanelControl, "listPanelControl");
            // 
            // buttonPanelControl
            // 
            resources.ApplyResources(this.buttonPanelControl, "buttonPanelControl");
            // 
            // tlLocalPathLabel
            // 
            resources.ApplyResources(this.tlLocalPathLabel, "tlLocalPathLabel");
            this.tlLocalPathLabel.Name = "tlLocalPathLabel";
            // 
            // pnlWorkItem
            // 
            this.pnlWorkItem.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlWorkItem.Controls.Add(this.gcWorkItem);
            resources.ApplyResources(this.pnlWorkItem, "pnlWorkItem");
            this.pnlWorkItem.Name = "pnlWorkItem";
            // 
            // gcWorkItem
            // 
            this.gcWorkItem.Controls.Add(this.cbeQueries);
            this.gcWorkItem.Controls.Add(this.lblQueries);
            this.gcWorkItem.Controls.Add(this.lblProject);
            this.gcWorkItem.Controls.Add(this.cbeProjects);
            this.gcWorkItem.Controls.Add(this.cbeActions);
            this.gcWorkItem.Controls.Add(this.lblNextState);
            this.gcWorkItem.Controls.Add(this.labelControl1);
            this.gcWorkItem.Controls.Add(this.cbeWorkItems);
            this.gcWorkItem.Controls.Add(this.lblWorkItem);
            this.gcWorkItem.Controls.Add(this.teNextState);
            this.gcWorkItem.Controls.Add(this.sbtnEditWorkItem);
            resources.ApplyResources(this.gcWorkItem, "gcWorkItem");
            this.gcWorkItem.Name = "gcWorkItem";
            // 
            // cbeQueries
            // 
            resources.ApplyResources(this.cbeQueries, "cbeQueries");
            this.cbeQueries.Name = "cbeQueries";
            this.cbeQueries.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(((DevExpress.XtraEditors.Controls.ButtonPredefines)(resources.GetObject("cbeQueries.Properties.Buttons"))))});
            this.cbeQueries.Properties.NullText = resources.GetString("cbeQueries.Properties.NullText");
            this.cbeQueries.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbeQueries.SelectedIndexChanged += new System.EventHandler(this.cbeQueries_SelectedIndexChanged);
            // 
            // lblQueries
            // 
            resources.ApplyResources(this.lblQueries, "lblQueries");
            this.lblQueries.Name = "lblQueries";
            // 
            // lblProject
            // 
            resources.ApplyResources(this.lblProject, "lblProject");
            this.lblProject.Name = "lblProject";
            // 
            // cbeProjects
            // 
            resources.ApplyResources(this.cbeProjects, "cbeProjects");
            this.cbeProjects.Name = "cbeProjects";
            this.cbeProjects.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(((DevExpress.XtraEditors.Controls.ButtonPredefines)(resources.GetObject("cbeProjects.Properties.Buttons"))))});
            this.cbeProjects.Properties.Items.AddRange(new object[] {
            resources.GetString("cbeProjects.Properties.Items")});
            this.cbeProjects.Properties.NullText = resources.GetString("cbeProjects.Properties.NullText");
            this.cbeProjects.SelectedIndexChanged += new System.EventHandler(this.cbeProjects_SelectedIndexChanged);
            // 
            // cbeActions
            // 
            resources.ApplyResources(this.cbeActions, "cbeActions");
            this.cbeActions.Name = "cbeActions";
            this.cbeActions.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(((DevExpress.XtraEditors.Controls.ButtonPredefines)(resources.GetObject("cbeActions.Properties.Buttons"))))});
            this.cbeActions.Properties.Items.AddRange(new object[] {
            resources.GetString("cbeActions.Properties.Items")});
            this.cbeActions.Properties.NullText = resources.GetString("cbeActions.Properties.NullText");
            this.cbeActions.SelectedIndexChanged += new System.EventHandler(this.cbeActions_SelectedIndexChanged);
            this.cbeActions.TextChanged += new System.EventHandler(this.cbeActions_TextChanged);
            // 
            // lblNextState
            // 
            resources.ApplyResources(this.lblNextState, "lblNextState");
            this.lblNextState.Name = "lblNextState";
            // 
            // labelControl1
            // 
            resources.ApplyResources(this.labelControl1, "labelControl1");
            this.labelControl1.Name = "labelControl1";
            // 
            // cbeWorkItems
            // 
            resources.ApplyResources(this.cbeWorkItems, "cbeWorkItems");
            this.cbeWorkItems.Name = "cbeWorkItems";
            this.cbeWorkItems.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(((DevExpress.XtraEditors.Controls.ButtonPredefines)(resources.GetObject("cbeWorkItems.Properties.Buttons"))))});
            this.cbeWorkItems.Properties.NullText = resources.GetString("cbeWorkItems.Properties.NullText");
            this.cbeWorkItems.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbeWorkItems.SelectedIndexChanged += new System.EventHandler(this.cbeWorkItems_SelectedIndexChanged);
            // 
            // lblWorkItem
            // 
            resources.ApplyResources(this.lblWorkItem, "lblWorkItem");
            this.lblWorkItem.Name = "lblWorkItem";
            // 
            // teNextState
            // 
            resources.ApplyResources(this.teNextState, "teNextState");
            this.teNextState.Name = "teNextState";
            this.teNextState.Properties.AllowFocused = false;
            this.teNextState.Properties.ReadOnly = true;
            // 
            // sbtnEditWorkItem
            // 
            resources.ApplyResources(this.sbtnEditWorkItem, "sbtnEditWorkItem");
            this.sbtnEditWorkItem.Name = "sbtnEditWorkItem";
            this.sbtnEditWorkItem.Click += new System.EventHandler(this.sbtnEditWorkItem_Click);
            // 
            // CheckInDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pnlWorkItem);
            this.Name = "CheckInDialog";
            this.Controls.SetChildIndex(this.buttonPanelControl, 0);
            this.Controls.SetChildIndex(this.pnlWorkItem, 0);
            this.Controls.SetChildIndex(this.commentsPanelControl, 0);
            this.Controls.SetChildIndex(this.listPanelControl, 0);
            ((System.ComponentModel.ISupportInitialize)(this.meComment.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.commentsPanelControl)).EndInit();
            this.commentsPanelControl.ResumeLayout(false);
            this.commentsPanelControl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.listPanelControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlWorkItem)).EndInit();
            this.pnlWorkItem.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcWorkItem)).EndInit();
            this.gcWorkItem.ResumeLayout(false);
            this.gcWorkItem.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cbeQueries.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeProjects.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeActions.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbeWorkItems.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.teNextState.Properties)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
