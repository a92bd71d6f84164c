// Stand-in for the host program's interface of an action's settings UI.
using System;

namespace Mivolix.Action
{
    public interface IActionSettingUI3 : IDisposable
    {
        IAction Action { get; set; }

        event EventHandler SettingValueChanged;

        System.Windows.Controls.UserControl CreateControl();

        IAction CreateAction();

        bool IsValidSetting { get; }
    }
}
