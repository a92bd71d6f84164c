using System;
using System.Windows;

using Mivolix.Action;
using Mivolix.DropboxAction2;

namespace HostExample
{
    /// <summary>
    /// Does the host program's part: shows the plug-in's settings control and prints the action it makes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            IActionSettingUIFactory3 factory = new SettingUIFactory3();
            using (var ui = factory.Create(Guid.NewGuid()))
            {
                var window = new Window { Content = ui.CreateControl(), Title = "Valid: " + ui.IsValidSetting };
                ui.SettingValueChanged += (sender, e) => window.Title = "Valid: " + ui.IsValidSetting;
                new Application().Run(window);

                var action = (DropboxActionImpl)ui.CreateAction();
                Console.WriteLine($"User: {action.UserName}, folder: {action.TargetFolder}, overwrite: {action.OverwriteFile}");
            }
        }
    }
}
