/*
 * Backs the administrative tools panel with button-visibility flags and relay commands. The
 * constructor registers the instance in ApplicationManager, builds the commands, and subscribes to
 * connection and reload events. When config loads, visibility and enablement come from the general
 * app settings. After that, the connection and reload handlers each switch the portal,
 * portal-group and close commands on or off, so whichever event arrives last decides their state.
 * The command handlers open modal pages, show messages, sign out, or change portal or group and
 * then close the application.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using ThemeUtil = CyroRex.Utils.ThemeUtil;
using Version = System.Version;

namespace CyroRex.ViewModels
{
	public class AdministrativeToolsViewModel : ViewModelBase
	{
		private static readonly INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\dev\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\ViewModels\\AdministrativeToolsViewModel.cs");

		private bool _ChangePortalToolButtonVisible;
		/// <summary>
		/// Each visibility setter raises a change notification only when the value actually
		/// differs, so re-applying the same config causes no redundant UI updates.
		/// </summary>
		public bool ChangePortalToolButtonVisible
		{
			get
			{
				return this._ChangePortalToolButtonVisible;
			}
			set
			{
				if (this._ChangePortalToolButtonVisible != value)
				{
					this._ChangePortalToolButtonVisible = value;
					this.OnPropertyChanged("ChangePortalToolButtonVisible");
				}
			}
		}

		private bool _ChangePortalGroupToolButtonVisible;
		public bool ChangePortalGroupToolButtonVisible
		{
			get
			{
				return this._ChangePortalGroupToolButtonVisible;
			}
			set
			{
				if (this._ChangePortalGroupToolButtonVisible != value)
				{
					this._ChangePortalGroupToolButtonVisible = value;
					this.OnPropertyChanged("ChangePortalGroupToolButtonVisible");
				}
			}
		}

		private bool _LogOutToolButtonVisible;
		public bool LogOutToolButtonVisible
		{
			get
			{
				return this._LogOutToolButtonVisible;
			}
			set
			{
				if (this._LogOutToolButtonVisible != value)
				{
					this._LogOutToolButtonVisible = value;
					this.OnPropertyChanged("LogOutToolButtonVisible");
				}
			}
		}

		private bool _GeodatabaseAdminToolButtonVisible;
		public bool GeodatabaseAdminToolButtonVisible
		{
			get
			{
				return this._GeodatabaseAdminToolButtonVisible;
			}
			set
			{
				if (this._GeodatabaseAdminToolButtonVisible != value)
				{
					this._GeodatabaseAdminToolButtonVisible = value;
					this.OnPropertyChanged("GeodatabaseAdminToolButtonVisible");
				}
			}
		}

		private bool _workManagementUploadButtonVisible;
		public bool WorkManagementUploadButtonVisible
		{
			get => _workManagementUploadButtonVisible;
			set
			{
				if (this._workManagementUploadButtonVisible != value)
				{
					this._workManagementUploadButtonVisible = value;
					this.OnPropertyChanged("WorkManagementUploadButtonVisible");
				}
			}
		}

		private bool _helpButtonVisible;
		public bool HelpButtonVisible
		{
			get => _helpButtonVisible;
			set
			{
				if (this._helpButtonVisible != value)
				{
					this._helpButtonVisible = value;
					this.OnPropertyChanged("HelpButtonVisible");
				}
			}
		}

		private bool _viewLogButtonVisible;
		public bool ViewLogButtonVisible
		{
			get => _viewLogButtonVisible;
			set
			{
				if (this._viewLogButtonVisible != value)
				{
					this._viewLogButtonVisible = value;
					this.OnPropertyChanged("ViewLogButtonVisible");
				}
			}
		}

		public RelayCommand HelpCommand { get; private set; }
		public RelayCommand ViewLogCommand { get; private set; }
		public RelayCommand ChangeThemeCommand { get; private set; }
		public RelayCommand LogOutCommand { get; private set; }
		public RelayCommand CloseCommand { get; private set; }
		public RelayCommand ChangePortalGroupCommand { get; private set; }
		public RelayCommand ChangePortalCommand { get; private set; }
		public RelayCommand SyncGeodatabasesCommand { get; private set; }
		public RelayCommand UploadWorkManagementGdbCommand { get; private set; }
		public RelayCommand AboutCommand { get; private set; }

		/// <summary>
		/// Log out starts disabled and is only switched on once config has loaded and its settings
		/// allow it. Every other command starts enabled.
		/// </summary>
		private void WireCommands()
		{
			HelpCommand = new RelayCommand(LaunchHelp) {IsEnabled = true};
			ViewLogCommand = new RelayCommand(LaunchLog) { IsEnabled = true };
			ChangeThemeCommand = new RelayCommand(LaunchChangeTheme) { IsEnabled = true };
			LogOutCommand = new RelayCommand(LogOut) { IsEnabled = false };
			CloseCommand = new RelayCommand(Close) { IsEnabled = true };
			ChangePortalGroupCommand = new RelayCommand(ChangePortalGroup) { IsEnabled = true };
			ChangePortalCommand = new RelayCommand(ChangePortal) { IsEnabled = true };
			SyncGeodatabasesCommand = new RelayCommand(SyncAdmin) { IsEnabled = true };
			UploadWorkManagementGdbCommand = new RelayCommand(UploadWorkManagementGdb) { IsEnabled = true };
			AboutCommand = new RelayCommand(AboutEF) { IsEnabled = true };
		}

		/// <summary>
		/// Commands are wired before the event subscriptions, so the handlers, which dereference
		/// the command properties, can never run against null commands.
		/// </summary>
		public AdministrativeToolsViewModel() : base("")
		{
			ApplicationManager.AdministrativeTools = this;

			WireCommands();

			EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;
			EFEventManager.evCanReloadChanged += EFEventManager_evCanReloadChanged;
		}

		public override void SetTool()
		{}

		public override void UnsetTool()
		{}

		public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
		{
			try
			{
				// The Disable and Hide settings are inverted into enabled and visible, while the
				// Show setting is copied as is. The remaining five buttons are always made
				// visible. If GeneralAppSettings is null, the first access throws and the catch
				// reports it, so none of the later properties get set.
				ChangePortalCommand.IsEnabled = !ConfigManager.GeneralAppSettings.DisableChangePortalButton;
				LogOutToolButtonVisible = !ConfigManager.GeneralAppSettings.HideLogOutButton;
				LogOutCommand.IsEnabled = !ConfigManager.GeneralAppSettings.DisableLogOutButton;
				WorkManagementUploadButtonVisible = ConfigManager.GeneralAppSettings.ShowWorkManagementUploadButton;
				HelpButtonVisible = true;
				ViewLogButtonVisible = true;
				ChangePortalToolButtonVisible = true;
				ChangePortalGroupToolButtonVisible = true;
				GeodatabaseAdminToolButtonVisible = true;
	}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
		{}

		public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
		{}

		public async void LaunchHelp(object parameter)
		{
			try
			{
				// Help is only pushed when online. Otherwise a warning is shown and nothing is
				// navigated.
				if (ApplicationManager.ConnectedToInternet)
				{
					var helpWindow = new Views.HelpWindow("index.htm");
					await Application.Current.MainPage.Navigation.PushModalAsync(helpWindow, true);
				}
				else
                {
					await EFMessenger.warningMsg("Online help documentation is only accessible when device is connected to internet ...");
				}
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		public async void LaunchLog(object parameter)
		{
			try
			{
				var logWindow = new Views.LogWindow();
				await Application.Current.MainPage.Navigation.PushModalAsync(logWindow, true);
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		public void LaunchChangeTheme(object parameter)
		{
			// A non-empty Theme in the settings locks the theme, so only an info message is shown,
			// marshalled onto the main thread. Otherwise ThemeUtil.ChangeTheme is tried, and the
			// restart toast appears only when it reports true.
			if (ConfigManager.GeneralAppSettings != null && !string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.Theme))
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					await EFMessenger.infoMsg("The theme cannot be changed, as it is set to " + ConfigManager.GeneralAppSettings.Theme + " by your system administrator.");
				});
			}
			else
			{
				try
				{
					if (ThemeUtil.ChangeTheme(null))
					{
						EFMessenger.toastMsg("The application theme change will take effect upon application restart.");
					}
				}
				catch (Exception ex1)
				{
					EFMessenger.ShowAndLogExceptions(ex1);
				}
			}
		}

		public async void LogOut(object parameter)
		{
			try
			{
				// Only an explicit yes proceeds. This handler signs out with true, while
				// ChangePortal passes false, and either way the application is closed afterwards.
				if (await EFMessenger.yesNoMsg("Are you sure you want to log out?", "Log Out") == true)
				{
					ApplicationManager.SessionManager.SignOut(true);
					EFUtils.CloseApplication();
				}
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1, "Error occurred while logging out.");
			}
		}
		
		public async void Close(object parameter)
		{
			try
			{
					// Failures while closing are shown with a closing-specific message rather than
					// the generic one.
					EFUtils.CloseApplication();
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1, "Error occured closing the application.");
			}
		}

		public async void AboutEF(object parameter)
		{
			// The environment line is built as AppEnvironment followed by the company in
			// parentheses. For example, "Prod" and "Acme" give "Prod (Acme)". The year comes from
			// the device clock at the moment the dialog is opened.
			string appEnvironment = ConfigManager.AppEnvironment + " (" + ConfigManager.OperatingCompany + ")";
			string cc = "Copyright © Contoso Ltd " + DateTime.Now.ToString("yyyy");

			Version version = AppInfo.Version;
			string build = AppInfo.BuildString;

			await EFMessenger.infoMsg($"Version {version} Build {build} \n\nContoso Ltd’s mobile mapping and data delivery solution for utilities.\n\n{appEnvironment}\n\n{cc}");
		}

		private async void ChangePortalGroup(object parameter)
		{
			try
			{
				// A null group means nothing was picked, and nothing happens. After confirmation,
				// the new group id and title are stored with the current user and company, and the
				// config file is deleted before the application closes.
				Esri.ArcGISRuntime.Portal.PortalGroup groupToUse = await ApplicationManager.SessionManager.SelectPortalGroupFromList(true);
				if (groupToUse != null)
				{
					if (await EFMessenger.yesNoMsg("Changing portal groups will close the application.  Are you sure you want to continue?", "Change Portal Groups") == true)
					{
						ApplicationManager.SessionManager.StoreUserDetails(ApplicationManager.GlobalUserId, groupToUse.GroupId, ConfigManager.OperatingCompany, groupToUse.Title);
						ApplicationManager.SessionManager.DeleteConfigFile();
						// The argument passed to Close is ignored by it.
						Close(false);
					}
				}
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		private async void ChangePortal(object parameter)
		{
			try
			{
				// After confirmation, the session is signed out and the portal manager is reset
				// before closing.
				if (await EFMessenger.yesNoMsg("Changing portals will close the application.  Are you sure you want to continue?", "Change Portals") == true)
				{
					ApplicationManager.SessionManager.SignOut(false);
					ApplicationManager.PortalManager.Reset();
					Close(false);
				}
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		private void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e)
		{
			// The group command simply follows connectivity. The portal command also needs
			// DisableChangePortalButton to be false, and null settings count as not disabled. For
			// example, connected with the setting false gives enabled.
			ChangePortalGroupCommand.IsEnabled = e.IsConnected;
			ChangePortalCommand.IsEnabled = e.IsConnected && !(ConfigManager.GeneralAppSettings?.DisableChangePortalButton ?? false);

			// An active download overrides both commands. For example, connected with two files
			// still downloading leaves both disabled.
			if (ApplicationManager.DownloadTool != null && ApplicationManager.DownloadTool.m_FilesDownloading.Count > 0)
			{
				ChangePortalCommand.IsEnabled = false;
				ChangePortalGroupCommand.IsEnabled = false;
			}
		}

		private void EFEventManager_evCanReloadChanged(object sender, CanReloadEventArgs e)
		{
			try
			{
				// All three commands are enabled only when the event says reload is possible and
				// DownloadTool.CanReload agrees. The portal command still respects
				// DisableChangePortalButton. Every other combination disables all three. A null
				// DownloadTool throws and is reported by the catch.
				if (e.CanReload)
				{
					if (ApplicationManager.DownloadTool.CanReload)
					{
						CloseCommand.IsEnabled = true;
						ChangePortalGroupCommand.IsEnabled = true;
						ChangePortalCommand.IsEnabled = !ConfigManager.GeneralAppSettings.DisableChangePortalButton;
					}
					else
					{
						CloseCommand.IsEnabled = false;
						ChangePortalGroupCommand.IsEnabled = false;
						ChangePortalCommand.IsEnabled = false;
					}
				}
				else
                {
					CloseCommand.IsEnabled = false;
					ChangePortalGroupCommand.IsEnabled = false;
					ChangePortalCommand.IsEnabled = false;
				}
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		private async void SyncAdmin(object parameter)
		{
			try
			{
				// Opens the geodatabase admin page modally, passing an icon, a title, an empty
				// string and true.
				var geodatabaseAdminWindow = new Views.GeodatabaseAdminWindow("SyncAdmin40.png", "Geodatabase Admin Tool", string.Empty, true);
				await Application.Current.MainPage.Navigation.PushModalAsync(geodatabaseAdminWindow, true);
			}
			catch (Exception ex1)
			{
				EFMessenger.ShowAndLogExceptions(ex1);
			}
		}

		public async void UploadWorkManagementGdb(object paramete)
		{
			nlogLogger.Trace("Entering UploadWorkManagementGdb");
			try
			{
				// The busy overlay is shown while uploading, and the finally block clears both the
				// flag and its text whether the upload succeeds, fails or throws.
				IsBusy = true;
				BusyContent = "Uploading Work Management GeoDatabase.";
				// The expected file is the configured work-area geodatabase name inside the
				// portal-group subdirectory of the configured data directory.
				var wmDir = EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(ConfigManager.WorkManagementToolSettings.DataDirectory));
				var WorkManagementGdbPathAndName = System.IO.Path.Combine(wmDir, ConfigManager.WorkManagementToolSettings.WorkAreaGdbName);
				if (System.IO.File.Exists(WorkManagementGdbPathAndName))
                {
					// The upload returns a bool that chooses between the success message and the
					// warning.
					bool uploadSuccessful = await Logging.LogManager.UploadFile(WorkManagementGdbPathAndName);
					if (uploadSuccessful)
					{
						nlogLogger.Info("Work management geodatabase wasn't found at " + WorkManagementGdbPathAndName);
						await EFMessenger.infoMsg($"Work Management geodatabase successfully uploaded.");
					}
					else
					{
						await EFMessenger.warningMsg($"Could not upload Work Management geodatabase. See log for details.");
					}
				}
				else
                {
					// A missing file is not treated as an error. The user is told to download the
					// geodatabase first.
					await EFMessenger.infoMsg($"Download Work Management geodatabase to upload.");
				}
			}
			catch (Exception ex)
            {
				// Exceptions are logged with their message and surfaced as a generic warning
				// pointing to the log.
				nlogLogger.Error(ex.Message, ex);
				EFMessenger.warningMsg($"Error uploading Work Management geodatabase. See log for details.");
				IsBusy = false;
			}
			finally
			{
				IsBusy = false;
				BusyContent = string.Empty;
			}
			nlogLogger.Trace("Exiting UploadWorkManagementGdb");
		}
	}
}
