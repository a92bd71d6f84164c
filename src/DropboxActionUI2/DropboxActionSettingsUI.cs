/*
 * Adapts a Dropbox settings control to the host's settings interface, which expects a control, a
 * configured action and a validity check. CreateControl must run first, since the Action property,
 * CreateAction and IsValidSetting all read the control it stores. Change notices from the control
 * are passed on as SettingValueChanged.
 */
using System;

using Mivolix.Action;
using Mivolix.DropboxAction2;

namespace DropboxActionUI2
{
    class DropboxActionSettingsUI : IActionSettingUI3
    {
        private DropboxSettingControl control;

        public IAction Action
        {
            get => control?.Action;
            set
            {
                try
                {
                    if (control != null && value != null)
                    {
                        // Values that are not a DropboxActionImpl make the cast throw; the empty
                        // catch then leaves the control's action unchanged.
                        control.Action = (DropboxActionImpl)value;
                    }
                }
                catch { }
            }
        }

        public event EventHandler SettingValueChanged;

        public System.Windows.Controls.UserControl CreateControl()
        {
            control = new DropboxSettingControl();
            // Each call replaces the stored control, so later reads use the newest one.
            control.SettingsValueChanged += SettingsChanged;

            return control;
        }

        private void SettingsChanged(object sender, EventArgs e)
        {
            // Re-raised with this object as sender, so listeners see the settings UI, not the
            // control.
            this.SettingValueChanged?.Invoke(this, e);
        }

        public IAction CreateAction()
        {
            var result = new DropboxActionImpl();
            // Without a control the new action keeps its own defaults; with one, only folder,
            // overwrite flag and user name are copied.
            if (control != null)
            {
                result.TargetFolder = control.Action.TargetFolder;
                result.OverwriteFile = control.Action.OverwriteFile;
                result.UserName = control.Action.UserName;
            }
            return result;
        }

        public void Dispose()
        {
        }

        public bool IsValidSetting => control != null && control.Action != null &&
                !string.IsNullOrEmpty(control.Action.LoadToken());
    }
}
