/*
 * Serves an admin API under ui-api/setup-obsolete that reads, checks and builds the deployment
 * setup handed to clients. Get returns the stored deployment file converted to ManicTime settings.
 * CheckUser validates a domain account. Post assembles a JsonDeploymentFile from form fields,
 * merges and saves it through SaveSetupSettingsJsonAsync, and returns the merged result as a
 * downloadable XML file. Every action first asserts the CreateSetup operation, and a token that
 * also holds ModifyNotAllowed skips both the domain check and the store write.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
	[Route("ui-api/setup-obsolete")]
	public class SetupObsoleteController: Controller
	{
		/// <summary>
		/// Token of the current request, checked at the start of each action and again before the
		/// store is written.
		/// </summary>
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		/// <summary>
		/// Source of the stored deployment file snapshot and of the updater used to replace it.
		/// </summary>
		private readonly GlobalAppSettings _globalAppSettings;

		public SetupObsoleteController(
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			GlobalAppSettings globalAppSettings
		)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_globalAppSettings = globalAppSettings;
		}

		[Authorize]
		[HttpGet("")]
		public object? Get(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
			// A null file means no setup has been saved yet, so the action returns null instead of
			// settings.
			var file = _globalAppSettings.GetSnapshot().GetDeploymentFile();
			if (file == null)
			{
				return null;
			}
			// Strips the derived values that UpdateDerivedValues adds on save, before the file is
			// converted for the response.
			DeploymentFileStore.RemoveDerivedValues(file, true);
			var manicTimeSettings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(file);
			return manicTimeSettings;
		}

		[Authorize]
		[HttpGet("checkUser")]
		public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
			// Tokens that may not modify get true without any domain lookup.
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
			{
				return true;
			} 

			bool result;
			try
			{
				if (string.IsNullOrEmpty(clientUsername))
				{
					result = false;
				}
				else
				{
					var tokens = clientUsername.Split('\\');
					if (tokens.Length != 2)
					{
						result = false;
					}
					else
					{
						// When the client password is not being changed, the password in the
						// stored file's server section is validated instead of the one sent. It is
						// null if there is no file or no server section.
						if (!updateClientPassword)
						{
							var fileSettings = _globalAppSettings.GetSnapshot().GetDeploymentFile();
							if (fileSettings != null)
							{
								DeploymentFileStore.RemoveDerivedValues(fileSettings, false);
							}
							clientPassword = fileSettings?.Server?.Password;
						}

						// Binds to the domain named before the backslash. The context is disposed
						// once validation is done.
						using var context = new PrincipalContext(ContextType.Domain, tokens[0]);
						result = context.ValidateCredentials(tokens[1], clientPassword);
					}
				}

			}
			catch (Exception exception)
			{
				// Any failure, such as an unreachable domain, is logged and reported as false
				// instead of propagating.
				ApplicationLog.WriteError(exception);
				result = false;
			}

			return result;
		}

		[Authorize]
		[HttpPost("")]
		public async Task<object?> Post(
			string licenseType,
			string licenseName,
			string licenseKey,
			string serverUrl,
			bool publishTagTimeline,
			bool publishTagTimelineLegacy,
			bool publishComputerUsageTimeline,
			bool publishApplicationsTimeline,
			bool publishDocumentsTimeline,
			bool publishScreenshots,
			string loadTagsFromServerOption,
			string publishInterval,
			bool hideIcon,
			string password,
			bool allowUserSettingsEdit,
			bool allowUserOffTheRecord,
			string dataFolderOption,
			string dataFolder,
			bool checkForNewVersion,
			int awayWhenInactiveFor,
			bool showAwayView,
			bool enableScreenshots,
			bool trackPrivateBrowsing,
			bool trackingScheduleEnabled,
			string[]? trackingScheduleWeekdays,
			string trackingScheduleFrom,
			string trackingScheduleTo,
			string applicationTracking,
			string applicationsList,
			string webSiteTracking,
			string webSitesList,
			string logOnAs,
			string clientUsername,
			string clientPassword,
			bool updateClientPassword,
			bool updatePassword)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

			// manicTimeSettings
			var manicTimeSettings = new ManicTimeSettings();

			// deploymentSettings
			var deploymentSettings = new JsonDeploymentFile();

			// paths
			if (dataFolderOption == "custom" && !string.IsNullOrEmpty(dataFolder))
			{
				// A data folder is set only for the "custom" option with a non-empty path, so
				// Paths otherwise keeps its default.
				deploymentSettings.Paths = new PathsSettings() { DataDir = dataFolder };
			}

			// tray icon
			if (hideIcon)
			{
				deploymentSettings.PrivacyAndNotifications.ShowTrayIcon = false;
			}

			// password
			if (!string.IsNullOrEmpty(password?.Trim()))
			{
				// A blank or whitespace password leaves Database unset. A non-blank one may still
				// be swapped for the stored password during the save.
				deploymentSettings.Database = new() {Password = password.Trim()};
			}


			// permit client editing
			deploymentSettings.General.AllowEdit = allowUserSettingsEdit;
			
			// show away in tray icon
			deploymentSettings.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
			
			// away when inactive for
			deploymentSettings.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

			// tracking schedule
			ParseJsonTrackingSchedule(deploymentSettings, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo); 

			// permit client use off-the-record
			deploymentSettings.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

			// screenshots
			deploymentSettings.Screenshots.EnableScreenshots = enableScreenshots;

			// private browsing
			deploymentSettings.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;

			// tracking lists
			ParseJsonTrackingLists(deploymentSettings, applicationTracking, applicationsList, webSiteTracking, webSitesList);

			#region License

			// "license" needs both a name and a key and stores them as name, newline, key. "trial"
			// stores a fixed marker. Any other value leaves Licensing untouched.
			if (licenseType == "license")
			{
				if (!string.IsNullOrEmpty(licenseKey?.Trim()) && !string.IsNullOrEmpty(licenseName?.Trim()))
				{
					deploymentSettings.Licensing.License = licenseName.Trim() + "\n" + licenseKey.Trim();
				}
			}
			else if (licenseType == "trial")
			{
				deploymentSettings.Licensing.License = "trial";
			}

			#endregion

			// check for version
			manicTimeSettings.Upgrade = new()
			{
				Check = checkForNewVersion
			};

			deploymentSettings.AutomaticVersionCheck.Enabled = checkForNewVersion;

			#region server

			// The server section is built only for a non-blank URL. Without one, the timeline,
			// screenshot, interval, tag and client-credential fields are all ignored.
			if (!string.IsNullOrEmpty(serverUrl?.Trim()))
			{
				var server = new SettingsServer()
				{
					Url = serverUrl.Trim()
				};

				var timelines = new System.Collections.Generic.List<SettingsServerTimelineDto>();

				if (publishTagTimeline)
				{
					// Only the Tags timeline can have a home: "server" normally, null in legacy
					// mode. The other timelines always get a null home.
					timelines.Add(new()
					{
						Home = publishTagTimelineLegacy ? null : "server",
						SchemaName = "ManicTime/Tags"
					});
				}

				if (publishComputerUsageTimeline)
				{
					timelines.Add(new()
					{
						Home = null,
						SchemaName = "ManicTime/ComputerUsage"
					});
				}

				if (publishApplicationsTimeline)
				{
					timelines.Add(new()
					{
						Home = null,
						SchemaName = "ManicTime/Applications"
					});
				}

				if (publishDocumentsTimeline)
				{
					timelines.Add(new()
					{
						Home = null,
						SchemaName = "ManicTime/Documents"
					});
				}

				// An empty array results when no timeline is selected.
				server.Timelines = timelines.ToArray();

				server.PublishScreenshots = publishScreenshots;

				// A non-numeric interval leaves SyncInterval at its default.
				if (int.TryParse(publishInterval, out int interval))
				{
					server.SyncInterval = interval;
				}

				// "skip" leaves ApproveTagsType unset. Any other option is passed to the mapper.
				if (loadTagsFromServerOption != "skip")
				{
					server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
				}

				// Credentials are stored only for "custom" log-on with a non-blank username. The
				// password is kept untrimmed and may be replaced by the stored one during the
				// save.
				if (logOnAs == "custom" && !string.IsNullOrEmpty(clientUsername?.Trim()))
				{
					server.Username = clientUsername.Trim();
					server.Password = clientPassword;
				}

				deploymentSettings.Server = server;
			}

			#endregion

			// CancellationToken.None is passed, so the store write is not tied to the request's
			// cancellation.
			var json = await SaveSetupSettingsJsonAsync(
				deploymentSettings,
				updatePassword,
				updateClientPassword,
				CancellationToken.None
			);

			// The XML is produced from the merged file, so it carries restored passwords and
			// derived values, not only the form input.
			var manicTimeSettingsXml = JsonDeploymentFile.CreateManicTimeSettingsFromJson(json);

			var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
			var xmlContent = serializer.Serialize(manicTimeSettingsXml, false, true, true);
			Response.ContentType = MediaTypes.ApplicationXml;
			// Makes the browser download the response as ManicTimeSettings.xml.
			Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
			var stream = new MemoryStream(new UTF8Encoding(true).GetBytes(xmlContent));
			return stream;
		}

		/// <summary>
		/// Merges stored secrets into the new file, adds derived values, and persists it unless the
		/// token holds ModifyNotAllowed. The merged file is returned in both cases.
		/// </summary>
		private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
		{
			var oldDeploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
			// Remove old state.
			if (oldDeploymentFile != null)
			{
				DeploymentFileStore.RemoveDerivedValues(oldDeploymentFile, false);
			}

			// When the client password is not being updated, the old server password is kept if a
			// username is set and cleared otherwise.
			if (!updateClientPassword)
			{
				if (newDeploymentFile.Server != null)
				{
					newDeploymentFile.Server.Password = String.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null : oldDeploymentFile?.Server?.Password;
				}
			}

			if (!updatePassword)
			{
				// With updatePassword false, form "abc" and stored "xyz", the stored "xyz" is
				// kept. If the form password is empty, Database stays as sent.
				if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password)) // keep the stored password
				{
					newDeploymentFile.Database.Password = oldDeploymentFile?.Database?.Password;
				}
			}

			// Set new state.
			DeploymentFileStore.UpdateDerivedValues(newDeploymentFile);
			// A read-only token still gets the merged file back, but nothing is written.
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
			{
				// Nothing is persisted until CommitAsync. The updater is disposed when the block
				// ends.
				using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
				GlobalAppSettingsExtensions.SetDeploymentFile(updater, newDeploymentFile);
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			return newDeploymentFile;
		}

		/// <summary>
		/// Null stays null. Otherwise the value is split into lines with empty entries dropped and
		/// each entry trimmed, so "a.exe\n\n b.exe" becomes ["a.exe", "b.exe"].
		/// </summary>
		private string[]? SplitTrackingList(string? value)
		{
			if (value == null)
			{
				return null;
			}

			return value.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
		}

		private void ParseJsonTrackingSchedule(
			JsonDeploymentFile file, 
			bool trackingScheduleEnabled,
			string[]? trackingScheduleWeekdays,
			string trackingScheduleFrom,
			string trackingScheduleTo)
		{
			// A disabled schedule, or one with no weekdays, leaves Schedule unset.
			if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
			{
				return;
			}

			// TimeSpan.Parse throws on malformed times, and the exception propagates out of Post.
			var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
			var trackTo= TimeSpan.Parse(trackingScheduleTo);

			file.Tracking.Schedule = new TrackingScheduleDto();
			// Each weekday string is parsed as an int and gets one enabled range formatted hh:mm.
			// For example, "8:30" becomes "08:30", and every listed day shares the same range.
			file.Tracking.Schedule.Days = trackingScheduleWeekdays.Select(d => 
				new Day(int.Parse(d), new[]
				{
					new TrackingEnabledDto( $"{trackFrom:hh\\:mm}",$"{trackTo:hh\\:mm}" ), 
				})).ToArray();
		}

		private void ParseJsonTrackingLists(
			JsonDeploymentFile file, 
			string applicationTracking, 
			string applicationsList, 
			string webSiteTracking, 
			string webSitesList)
		{
			// When both kinds of tracking are "all", TrackingLists stays unset.
			if (applicationTracking == "all" && webSiteTracking == "all")
			{
				return; 
			}

			// Any other combination creates the lists object with IncludeChildProcesses false.
			// "only" fills a whitelist, "except" fills a blacklist, and other values leave that
			// list null.
			file.Tracking.TrackingLists = new TrackingListsDto()
			{
				IncludeChildProcesses = false
			};

			if (applicationTracking == "only")
			{
				file.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
			}
			else if (applicationTracking == "except")
			{
				file.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
			}

			if (webSiteTracking == "only")
			{
				file.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
			}
			else if (webSiteTracking == "except")
			{
				file.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
			}
		}
	}
}
