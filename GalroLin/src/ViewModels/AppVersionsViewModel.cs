/*
 * Builds the list of app versions and their changelogs from the server for display. Nothing is
 * fetched in a hosted session. The request is waited on synchronously, each description is broken
 * into bulleted and plain change lines, each version is parsed and compared with the running
 * assembly, and the list is sorted newest first before it replaces AppVersions. A failed request
 * or an unhandled error is logged and leaves AppVersions empty.
 */
using GalroLin.Models.App;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Common;
using Common.Helpers;
using Common.Shared;
using Common.ViewModels;
using GalroLin.Helpers;
using System.Collections.Generic;
using Common.Extensions;
using System.Linq;

namespace GalroLin.ViewModels {
	public class AppVersionsViewModel : BaseViewModel {
		private ObservableCollection<AppVersion> _appVersions;
		public ObservableCollection<AppVersion> AppVersions {
			get => _appVersions;
			set => SetProperty(ref _appVersions, value);
		}

		public AppVersionsViewModel () {
			GetAppVersions();
		}

		public void GetAppVersions () {
			LoadingHelpers.UpdateMessage("Checking app versions");

			// Reset first so that every early return below leaves an empty list instead of stale
			// entries.
			AppVersions = new ObservableCollection<AppVersion>();

			var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

			if (Session.IsHosted) {
				return;
			}

			try {
				// Blocks on .Result until the request finishes.
				var update = Task.Run(() => "api".ToApiUrl().Get<AppVersions>("sims_app_changelogs", new { name = "A+ SIMS App" })).Result;
				if (update.status == SharedEnums.ApiStatus.Failed) {
					Log.All($"Cannot get the update from server: {update.message}", update.exception);
					return;
				}

				var changelogs = update.data?.Changelogs;

				if (changelogs == null || changelogs.IsEmpty()) {
					Log.All("Cannot get the latest version from the API server");
					return;
				}

				foreach (var changelog in changelogs) {
					changelog.IsLatest = false;

					if (changelog.Description.IsNullOrWhiteSpace()) continue;
					// A description with no bullet becomes a single change that has no bullet.
					if (!changelog.Description.Contains("•")) {
						changelog.Changes = new List<AppVersion.Change> {
							new AppVersion.Change { Description = changelog.Description }
						};
					}
					else {
						try {
							var lines = changelog.Description.Split(new [] { "•" }, StringSplitOptions.RemoveEmptyEntries);
							changelog.Changes = lines.Select(c => new AppVersion.Change {
								Description = c.TrimEnd(),
								HasBullet = true
							}).ToList();

							// Text before the first bullet is a lead-in: 'Intro•Fix A•Fix B' gives
							// three changes, and only 'Intro' has no bullet.
							if (!changelog.Description.TrimStart().StartsWith("•")) {
								changelog.Changes.First().HasBullet = false;
							}

							var changes = new List<AppVersion.Change>();
							foreach (var change in changelog.Changes) {
								// Multi-line changes are split on CRLF into separate entries, and
								// only the first line keeps the parent's bullet flag, so the
								// following lines render without one.
								if (change.Description.Contains("\r\n")) {
									var childChanges = change.Description.Split(new [] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
										.Select(c => new AppVersion.Change {
											Description = c.TrimEnd(),
											HasBullet = false
										}).ToList();

									childChanges.First().HasBullet = change.HasBullet;

									changes.AddRange(childChanges);
								}
								else {
									changes.Add(change);
								}
							}

							changelog.Changes = changes.Clone();
						}
						catch (Exception e) {
							// A parsing failure is logged and the changelog keeps whatever Changes
							// was last assigned; the other changelogs are still processed.
							Log.Event("Cannot convert to app version small changes", e);
						}
					}
				}

				foreach (var item in changelogs) {
					Version version;
					try {
						version = new Version(item.Version);
					}
					catch (Exception) {
						version = new Version(0, 0, 0, 0);
					}
					item.AssemblyVersion = version;
					// The running assembly and the changelog are compared through ToShortForm, not
					// by full Version equality.
					item.IsCurrent = current.ToShortForm() == version.ToShortForm();
				}

				changelogs = changelogs.OrderByDescending(v => v.AssemblyVersion).ToList();
				// The list was checked to be non-empty, so the highest version is flagged latest;
				// IsLatest was cleared on every entry earlier.
				changelogs.First().IsLatest = true;
				AppVersions = changelogs.ToObservableCollection();
			}
			catch (Exception e) {
				Log.All("Cannot get all app versions from Admissions+ server", e);
			}
		}
	}
}
