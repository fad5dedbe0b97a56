/*
 * Lets the user choose between the IsAGOL option and an enterprise portal whose settings are read
 * from an XML file at an entered URL. The choice is persisted in a local text file: a missing file
 * means nothing is chosen yet, an empty file means IsAGOL, and otherwise the first line holds four
 * separated fields. GetPortalSettings reads that file, refreshes enterprise settings from the
 * server when online, and raises PortalSettingsSetCompleted. SelectPortal and
 * ContinueWithEnterprise write the file and raise the same event. IsUseAGOL is shared state that
 * decides what the writer produces, so it must be set before any write.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xml = System.Xml;

namespace CyroRex.ViewModels
{
	public class PortalSelectionViewModel : ViewModelBase
	{
		private static readonly INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\dev\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\ViewModels\\PortalSelectionViewModel.cs");

		private int m_LineCount;
		private string m_PortalSettingsFilePath;
		/// <summary>
		/// The SecureStorage key under which the last entered config URL is kept.
		/// </summary>
		private string m_PortalSecureStorageKey = "BrameNex.PortalSettingsConfigUrl";

		private bool _showDebugList;
		public bool ShowDebugList
		{
			get
			{
				return this._showDebugList;
			}
			set
			{
				if (this._showDebugList != value)
				{
					this._showDebugList = value;
					this.OnPropertyChanged("ShowDebugList");
				}
			}
		}

		private bool _isUseAGOL;
		public bool IsUseAGOL
		{
			get => _isUseAGOL;
			set
			{
				_isUseAGOL = value;
			}
		}

		/// <summary>
		/// Joins the four fields of the stored line. The writer and reader must use the same
		/// separator or the split will misalign.
		/// </summary>
		private const string PortalGroupChosenFileSeparator = "~¬~";

		public delegate void PortalSelectionEventHandler(object sender, PortalSelectionEventArgs e);

		public event PortalSelectionEventHandler PortalSettingsSetCompleted;

		private string _enterpriseConfigUrl = string.Empty;
		public string EnterpriseConfigUrl
		{
			get
			{
				return this._enterpriseConfigUrl;
			}
			set
			{
				if (this._enterpriseConfigUrl != value)
				{
					this._enterpriseConfigUrl = value;
					this.OnPropertyChanged("EnterpriseConfigUrl");
				}
			}
		}

		public PortalSelectionViewModel() : base("")
		{
			Initialize();
			WireCommands();
		}

		public void Initialize()
		{
			// If no IEFCloudFile service is registered, the path stays null, File.Exists then
			// returns false, and ReadUserPortalFile reports that no portal is set.
			var currentFile = Xamarin.Forms.DependencyService.Get<IEFCloudFile>();
			if (currentFile != null)
				m_PortalSettingsFilePath = currentFile.GetFilePathAndName(@"PortalSettingsFile.txt");
		}

		async void GetPreviousConfigUrl()
		{
			try
			{
				// Any SecureStorage failure is ignored and leaves the current URL unchanged.
				EnterpriseConfigUrl = await SecureStorage.GetAsync(m_PortalSecureStorageKey);
			}
			catch
			{ }
		}

		public RelayCommand SelectPortalCommand { get; set; }
		public RelayCommand ContinueWithEnterpriseCommand { get; set; }
		public RelayCommand CancelCommand { get; set; }
		public RelayCommand ShowSelectionCommand { get; set; }

		private void WireCommands()
		{
			SelectPortalCommand = new RelayCommand(SelectPortal) { IsEnabled = true };
			ContinueWithEnterpriseCommand = new RelayCommand(ContinueWithEnterprise) { IsEnabled = true };
			CancelCommand = new RelayCommand(Cancel) { IsEnabled = true };
			ShowSelectionCommand = new RelayCommand(ShowSelection) { IsEnabled = true };
		}

		protected virtual void OnPortalSettingsSetCompleted(PortalSelectionEventArgs e)
		{
			PortalSettingsSetCompleted?.Invoke(this, e);
		}

		/// <summary>
		/// Only AppId, OrganizationUrl and IsIWA are read from the server XML, whose root is
		/// PortalSettings with an empty namespace. The three ignored properties are filled in by
		/// code. The parameterised constructor always marks the portal as set and as not IsAGOL.
		/// </summary>
		[System.Xml.Serialization.XmlRootAttribute(ElementName = "PortalSettings", Namespace = "")]
		public class PortalSelectionSettings
		{
			public PortalSelectionSettings()
			{
			}

			public PortalSelectionSettings(string appId, string organizationUrl, string serverPortalSettingsFileUrl, bool isIntegratedWindowsAuthentication = false)
			{
				IsPortalSetAlready = true;
				IsAGOL = false;
				AppId = appId;
				OrganizationUrl = organizationUrl;
				ServerPortalSettingsFileUrl = serverPortalSettingsFileUrl;
				IsIntegratedWindowsAuthentication = isIntegratedWindowsAuthentication;
			}

			[XmlIgnore()]
			public bool IsPortalSetAlready { get; set; }
			[XmlIgnore()]
			public bool IsAGOL { get; set; }
			[XmlIgnore()]
			public string ServerPortalSettingsFileUrl { get; set; }

			[XmlElement("AppId")]
			public string AppId { get; set; }
			[XmlElement("OrganizationUrl")]
			public string OrganizationUrl { get; set; }

			[XmlElement("IsIWA")]
			public bool IsIntegratedWindowsAuthentication { get; set; }
		}

		public class PortalSelectionEventArgs : EventArgs
		{
			public PortalSelectionEventArgs(PortalSelectionSettings portalGroupChooserSettings, bool isStartUp = false)
			{
				PortalSettings = portalGroupChooserSettings;
				IsStartUp = isStartUp;
			}

			public PortalSelectionSettings PortalSettings { get; set; }
			public bool IsStartUp { get; set; }
		}

		/// <summary>
		/// When nothing is stored, no event is raised and the caller only learns this through the
		/// out flag. Stored IsAGOL settings, or enterprise settings while offline, are raised
		/// unchanged.
		/// </summary>
		public void GetPortalSettings(out bool isPortalAlreadySet, bool isStartUp = false)
		{
			var existingGroup = ReadUserPortalFile();
			isPortalAlreadySet = existingGroup.IsPortalSetAlready;

			if (isPortalAlreadySet)
			{
				if (existingGroup.IsAGOL == false)
				{
					if (ApplicationManager.ConnectedToInternet)
					{
						// This is a synchronous request with a 10 second timeout, and its failure
						// message is suppressed. On success the file is rewritten with the fresh
						// values. On null the stored settings are used instead.
						var liveConfig = GetConfig(new Uri(existingGroup.ServerPortalSettingsFileUrl), true);
						if (liveConfig != null)
						{
							WritePreferenceToUserPortalFile(m_PortalSettingsFilePath, PortalGroupChosenFileSeparator, liveConfig);
							OnPortalSettingsSetCompleted(new PortalSelectionEventArgs(new PortalSelectionSettings(liveConfig.AppId, liveConfig.OrganizationUrl, liveConfig.ServerPortalSettingsFileUrl, liveConfig.IsIntegratedWindowsAuthentication), isStartUp));
						}
						else
						{
							OnPortalSettingsSetCompleted(new PortalSelectionEventArgs(existingGroup, isStartUp));
						}
					}
					else
                    {
						OnPortalSettingsSetCompleted(new PortalSelectionEventArgs(existingGroup, isStartUp));
					}
				}
				else
				{
					OnPortalSettingsSetCompleted(new PortalSelectionEventArgs(existingGroup, isStartUp));
				}
			}
		}

		public void ShowSelection(object param)
		{
			// Toggles between two fixed config addresses, and any other current value switches to
			// the first one.
			string liveConfig = @"https://dagobah.example/BrameNex/PortalSettings.xml";
			string testConfig = @"https://earth.example/bramenex/portalsettings/portalsettings.xml";

			if (EnterpriseConfigUrl == liveConfig)
            {
				EnterpriseConfigUrl = testConfig;
			}
			else
            {
				EnterpriseConfigUrl = liveConfig;
			}
		}

		public void SelectPortal(object param)
		{
			// The comparison is case-insensitive, so "Enterprise" gives false while any other
			// text, such as "cloud", gives true. A null param throws. Choosing enterprise does
			// nothing further here, and ContinueWithEnterprise completes it.
			IsUseAGOL = param.ToString().ToLower() == "enterprise" ? false : true;
			if (IsUseAGOL)
			{
				// A null config is acceptable here because with IsUseAGOL true the writer never
				// reads it and leaves the file empty.
				WritePreferenceToUserPortalFile(m_PortalSettingsFilePath, PortalGroupChosenFileSeparator, null);
				OnPortalSettingsSetCompleted(new PortalSelectionEventArgs(new PortalSelectionSettings()
				{
					IsAGOL = true,
					IsPortalSetAlready = true
				}, false));
			}
		}

		public async void ContinueWithEnterprise(object param)
		{
			nlogLogger.Info("Enterprise Config Url Entered: " + EnterpriseConfigUrl);
			if (string.IsNullOrEmpty(EnterpriseConfigUrl))
			{
				await EFMessenger.infoMsg("Please enter a URL.");
				return;
			}
			try
			{
				// A storage failure is ignored, so the selection still proceeds without the URL
				// being remembered.
				await SecureStorage.SetAsync(m_PortalSecureStorageKey, EnterpriseConfigUrl);
			}
			catch 
			{ }

			PortalSelectionSettings config = null;
			try
			{
				// Malformed text makes the Uri constructor throw, and the message is shown with
				// config left null. Network or parse failures are handled inside GetConfig, which
				// returns null and shows its own message.
				config = GetConfig(new Uri(EnterpriseConfigUrl));
			}
			catch (UriFormatException)
			{
				await EFMessenger.infoMsg("Error accessing config file. Check that the spelling is correct and try again.");
			}
			if (config != null)
			{
				WritePreferenceToUserPortalFile(m_PortalSettingsFilePath, PortalGroupChosenFileSeparator, config);
				OnPortalSettingsSetCompleted(new PortalSelectionEventArgs(new PortalSelectionSettings(config.AppId, config.OrganizationUrl, EnterpriseConfigUrl, config.IsIntegratedWindowsAuthentication)));
			}
            else
            {
				nlogLogger.Warn("Invalid Enterprise Config Url Entered: " + EnterpriseConfigUrl + "  Resetting Portal");
				// Deleting the file makes the next read report that no portal is set.
				ResetPortal();
			}
		}

		private void Cancel(object param)
		{
			// The modal pop is not awaited, and cancellation is announced immediately.
			Application.Current.MainPage.Navigation.PopModalAsync();
			EFEventManager.PortalSelectionCancelled(this);
		}

		/// <summary>
		/// CreateText overwrites any previous file. When IsUseAGOL is false, config must be
		/// non-null. For example, AppId "a1", organization "o", server "s" and IWA false are
		/// written as "a1~¬~o~¬~s~¬~False", which bool.TryParse reads back. Errors are swallowed,
		/// so a failed write goes unreported.
		/// </summary>
		private void WritePreferenceToUserPortalFile(string pathToFileToStorePortalGroupInfo, string portalGroupChosenFileSeperator, PortalSelectionSettings config)
		{
			m_LineCount++;
			try
			{
				string stringToWrite = null;
				if (!IsUseAGOL)
				{
					stringToWrite = config.AppId + portalGroupChosenFileSeperator +
					 config.OrganizationUrl + portalGroupChosenFileSeperator +
					 config.ServerPortalSettingsFileUrl + portalGroupChosenFileSeperator +
					 config.IsIntegratedWindowsAuthentication;
				}
				else
				{
					stringToWrite = String.Empty;
				}
				using (StreamWriter writer = File.CreateText(pathToFileToStorePortalGroupInfo))
				{
					// The IsAGOL choice leaves the file empty, and the reader maps an empty file
					// back to IsAGOL.
					if (stringToWrite != String.Empty)
					{
						writer.WriteLine(stringToWrite);
					}
					writer.Close();
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// No file means no portal is set yet. An empty file means the public cloud. Otherwise the
		/// first line must hold four separated fields, and fewer than four throws.
		/// </summary>
		public PortalSelectionSettings ReadUserPortalFile()
		{
			if (File.Exists(m_PortalSettingsFilePath) == false)
			{
				return new PortalSelectionSettings() { IsPortalSetAlready = false };
			}

			// All lines are read, but only the first is used.
			var stringsFromSecondLine = File.ReadLines(m_PortalSettingsFilePath).ToList();
			if (stringsFromSecondLine.Count == 0)
			{
				// Setting IsUseAGOL here means a later write keeps the file empty.
				IsUseAGOL = true;
				return new PortalSelectionSettings() { IsPortalSetAlready = true, IsAGOL = true };
			}
			// StringSplitOptions.None keeps empty fields so positions stay fixed. Fields after the
			// fourth are ignored.
			var valueSplit = stringsFromSecondLine[0].Split(new[] { PortalGroupChosenFileSeparator }, StringSplitOptions.None);
			bool iwa;
			// Unparsable text leaves iwa false.
			bool.TryParse(valueSplit[3], out iwa);
			return new PortalSelectionSettings(valueSplit[0], valueSplit[1], valueSplit[2], iwa);
		}

		public void ResetPortal()
		{
			if (File.Exists(m_PortalSettingsFilePath) == false)
				return;

			File.Delete(m_PortalSettingsFilePath);
		}

		public PortalSelectionSettings GetConfig(Uri uri, bool suppressProblemMessage = false)
		{
			// Fragment conformance plus skipping comments and whitespace let the serializer read
			// the response stream directly.
			var settings = new Xml.XmlReaderSettings();
			settings.ConformanceLevel = Xml.ConformanceLevel.Fragment;
			settings.IgnoreComments = true;
			settings.IgnoreWhitespace = true;

			try
			{
				WebRequest request = WebRequest.Create(uri.ToString());
				request.Timeout = 10000;
				using (var webResponse = request.GetResponse())
				{
					using (var reader = Xml.XmlReader.Create(webResponse.GetResponseStream(), settings))
					{
						var serializer = new XmlSerializer(typeof(PortalSelectionSettings));
						var config = serializer.Deserialize(reader) as PortalSelectionSettings;
						// The source URL is not part of the XML, so it is stamped onto the result
						// here.
						config.ServerPortalSettingsFileUrl = uri.ToString();
						return config;
					}
				}
			}
			catch
			{
				if (suppressProblemMessage == false)
				{
					EFMessenger.infoMsg("You are logging in for the first time and the device is either disconnected or the server is not responding. Please ensure you are connected or contact your support representative.");
				}
			}
			return null;
		}

		public override void SetTool()
		{}

		public override void UnsetTool()
		{}

		public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
		{}

		public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
		{}

		public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
		{}
	}
}
