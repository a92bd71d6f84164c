/*
 * Returns a new Dropbox settings UI object on each Create call, whatever type ID is passed.
 */
using DropboxActionUI2;
using Mivolix.Action;
using System;

namespace Mivolix.Action
{
    public class SettingUIFactory3 : IActionSettingUIFactory3
    {
        IActionSettingUI3 IActionSettingUIFactory3.Create(Guid typeId)
        {
            return new DropboxActionSettingsUI();
        }
    }
}
