/*
 * Hosts the Dropbox settings form, binding the XAML to its own properties that read and write a
 * DropboxActionImpl. Login and logout buttons and the Loaded event change the stored token and
 * then refresh the user name and folder list through PropertyChanged notices. Edits, login and
 * logout raise SettingsValueChanged for the owning settings UI. Failures while loading or logging
 * in are caught and dropped, leaving the form as it was.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Mivolix.DropboxAction2;

namespace DropboxActionUI2
{
    /// <summary>
    /// DropboxSettingControl.xaml の相互作用ロジック
    /// </summary>
    public partial class DropboxSettingControl : UserControl, INotifyPropertyChanged
    {
        private DropboxActionImpl action;
        public List<string> Folders { get; set; } = new List<string>();

        public DropboxSettingControl()
        {
            InitializeComponent();

            // A fresh action gives the bound properties a target before the host assigns its own
            // action.
            this.action = new DropboxActionImpl();
            // サーバ上のアプリフォルダを設定
            this.action.TargetFolder = string.Empty;
            // Bindings in the XAML resolve against this control's properties.
            this.DataContext = this;
        }

        public event EventHandler SettingsValueChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public DropboxActionImpl Action
        {
            get => this.action;

            set
            {
                // Only the three values shown on the form are re-announced; SettingsValueChanged
                // is not raised here.
                this.action = value;

                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FolderName"));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserName"));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OverwriteFile"));
            }
        }

        /// <summary>
        /// Logged in means a non-empty stored token; login and logout raise its notice themselves.
        /// </summary>
        public bool LoggedIn => !string.IsNullOrEmpty(this.action?.LoadToken());

        public string FolderName
        {
            get => this.action?.TargetFolder;

            set
            {
                if (this.action != null)
                {
                    this.action.TargetFolder = value;
                }

                // Raised even without an action, so the host re-checks its settings on each folder
                // edit.
                this.SettingsValueChanged?.Invoke(this, EventArgs.Empty);
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FolderName"));
            }
        }

        public string UserName => this.action?.UserName ?? string.Empty;

        public bool OverwriteFile
        {
            get => this.action?.OverwriteFile ?? false;

            set
            {
                if (this.action != null)
                {
                    this.action.OverwriteFile = value;
                }
                // No PropertyChanged is raised for this value.
                this.SettingsValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Loading the name before the folders means a failure in the first skips the second; the
        /// catch keeps errors from escaping this async void handler.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadUserName();
                await LoadFolders();
            }
            catch
            {
            }
        }

        private async Task LoadFolders()
        {
            // With no token the network call is skipped and the current list stays.
            if (!string.IsNullOrEmpty(this.action.LoadToken()))
            {
                // Folders is a plain List, so a new one is assigned for the Folders notice below
                // to refresh the combo box.
                this.Folders = new List<string>(
                    await this.action.ListFolders()
                );
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Folders"));
            }
        }

        private async Task LoadUserName()
        {
            if (!string.IsNullOrEmpty(this.action.LoadToken()))
            {
                // Stored on the action so CreateAction in the settings UI copies it.
                this.action.UserName = await this.action.GetUserName();
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserName"));
            }
        }

        private async void loginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // LoggedIn is announced right after login, before the name and folders arrive.
                await this.action?.Login();
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LoggedIn"));

                await LoadUserName();
                await LoadFolders();
            }
            catch (Exception)
            {
            }

            // Raised whether or not login succeeded, so the host re-evaluates IsValidSetting
            // either way.
            this.SettingsValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the token first, then blanks the name and empties the folder list, each with
            // its own notice.
            this.action.ResetToken();

            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LoggedIn"));

            this.action.UserName = string.Empty;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserName"));

            this.Folders = new List<string>();
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Folders"));

            this.SettingsValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
