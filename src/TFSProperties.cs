using System;

namespace Quest.VersionControl.TFS.V11
{
    /// <summary>
    /// Provider settings that the host stores in IProviderSetting.CustomSettings: the workspace
    /// used on this computer, and the action and stored query last chosen in the check-in dialog.
    /// </summary>
    [Serializable]
    public class TFSProperties : ICloneable
    {
        public string WorkspaceName { get; set; }
        public string LastAction { get; set; }
        public string LastQuery { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
