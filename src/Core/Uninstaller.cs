/*
 * Undoes an install from its State record: Blockers and Describe tell the user what stops the run
 * and what it will do, then Run works through the recorded files, parked mods, GameLink settings
 * keys, Engine.ini, caches, UEVR settings, the game's UEVR folder, SimHub's entry and the
 * shortcuts, in that order. Each change runs inside Step, so a failure is collected in retry
 * instead of ending the run. Whatever is taken away is moved or written into a fresh backup folder
 * and listed in the manifest. Run returns through Unfinished at three checkpoints if anything
 * failed, and only a run with nothing left to keep marks the record UninstallRestored and lets
 * RemoveOwnFolder empty the install folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using GalacticRacerVR.Core.Edit;
using GalacticRacerVR.Host;
using GalacticRacerVR.Ui;

namespace GalacticRacerVR.Core;

/// <summary>
/// Puts back what the install changed (files, parked mods, GameLink settings, Engine.ini, this game's
/// UEVR folder, SimHub's game list entry, shortcuts), keeping a backup of everything it takes away, and
/// removes this package's own folder last. What cannot be put back yet is left for a later run.
/// </summary>
internal sealed class Uninstaller
{
	private readonly IHost host;

	private readonly Paths paths;

	private readonly Log log;

	private readonly Payload payload;

	/// <summary>
	/// This run's backup folder under paths.Backups; Run sets it before any step, and Stash,
	/// KeepInBackup and WriteManifest all write beneath it.
	/// </summary>
	private string dir;

	/// <summary>
	/// One anonymous entry (original, stored, sha256, why) for each file moved or copied into the
	/// backup folder; WriteManifest serializes the list as it stands.
	/// </summary>
	private readonly List<object> manifest = new List<object>();

	/// <summary>
	/// Messages of steps that threw; any entry makes Run end through Unfinished at its next
	/// checkpoint.
	/// </summary>
	private readonly List<string> retry = new List<string>();

	/// <summary>
	/// Problems that did not throw but left something not put back; they keep the backups and turn
	/// the result into code 6 with the notes listed.
	/// </summary>
	private readonly List<string> notes = new List<string>();

	/// <summary>
	/// Whole sentences about items left as they are because they are no longer this package's; they
	/// are appended to the result text.
	/// </summary>
	private readonly List<string> kept = new List<string>();

	/// <summary>
	/// Targets left in place because an older record wrongly claimed them; NoteFoundBefore adds
	/// those under the UEVR folder to the snapshot so CleanProfile does not delete them.
	/// </summary>
	private readonly List<string> foundBefore = new List<string>();

	/// <summary>
	/// Set when a kept item still has its pre-install copy in the backups, which makes Run keep the
	/// install folder and its backups.
	/// </summary>
	private bool keptCopies;

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	public const string Summary = "This removes Galactic Racer VR + Motion and puts back the settings and files you had before.";

	/// <summary>
	/// Set instead of deleting when the running program is the installed launcher, which cannot
	/// delete itself; it is left for removal after this process has gone.
	/// </summary>
	public string DeleteAtExit { get; private set; }

	public string DeleteAtExitFolder { get; private set; }

	public string DeleteAtExitParent { get; private set; }

	/// <summary>
	/// True once Run got past its last checkpoint or went straight to RemoveOwnFolder; it stays
	/// false when Run returned early for blockers, an unreadable UEVR folder or unfinished steps.
	/// </summary>
	public bool Completed { get; private set; }

	public Uninstaller(IHost host, Paths paths, Log log, Payload payload)
	{
		this.host = host;
		this.paths = paths;
		this.log = log;
		this.payload = payload;
	}

	/// <summary>
	/// GameLink only blocks when there is no record, or when the record says the install touched
	/// GameLink; the other three conditions always block.
	/// </summary>
	public List<string> Blockers(Facts f, State st)
	{
		List<string> list = new List<string>();
		if (f.LauncherElevatedAlone)
		{
			list.Add("Please start this normally (double-click it, not 'Run as administrator').");
		}
		if (f.GameRunning)
		{
			list.Add("Please close the game.");
		}
		if (f.GameLinkRunning && (st == null || st.TouchesGameLink))
		{
			list.Add("Please close GameLink: right-click its icon by the clock, then Exit. This parks your chair safely.");
		}
		if (f.InjectorRunning)
		{
			list.Add("Please close the open UEVR window.");
		}
		return list;
	}

	public List<string> Describe(State st)
	{
		List<string> list = new List<string>();
		if (st.UninstallIncomplete)
		{
			list.Add("Finish the uninstall that could not put everything back last time.");
		}
		// SimHub records are reported separately below, so they are left out of these counts.
		// Example: 5 remaining records, 2 with ExistedBefore and 1 claimed by an older record,
		// give "Put back 2", "Leave 1" and "Remove the 2".
		List<State.FileRecord> files = st.Files.Where(r => !State.IsSimHub(r)).ToList();
		int restored = files.Count(r => r.ExistedBefore);
		int left = files.Count(r => FoundByOlderRecord(st, r));
		int added = files.Count - restored - left;
		if (restored > 0)
		{
			list.Add($"Put back {restored} file(s) exactly as they were before the install.");
		}
		if (left > 0)
		{
			list.Add($"Leave {left} file(s) that were there before the install where they are.");
		}
		if (added > 0)
		{
			list.Add($"Remove the {added} file(s) this package added" + (st.Files.Any(State.IsBridge) ? ", Sim Racing Studio's link included." : "."));
		}
		if (st.Parked.Count > 0)
		{
			list.Add("Put back the other mods it moved aside: " + string.Join(", ", st.Parked.Select(p => Path.GetFileName(p.Original))) + ".");
		}
		if (st.SettingsKeys.Count > 0)
		{
			list.Add("Set the GameLink settings it changed back to your old values (unless you changed them yourself since).");
		}
		// A single SimHub record that was not there before is enough to describe removal; only
		// when every one existed before is it described as put back.
		if (st.SimHubRecords.Any(r => !r.ExistedBefore))
		{
			list.Add("Remove Galactic Racer from SimHub's game list (the entry this package added).");
		}
		else if (st.SimHubRecords.Any())
		{
			list.Add("Put SimHub's game list entry for Galactic Racer back as it was before the install.");
		}
		list.Add("Take this package's lines out of the game's Engine.ini.");
		// The choice follows ProfileMadeByInstall, the same test RemoveOrphanSimHubLink uses when
		// the record does not say whether SimHub's entry was there before.
		list.Add(ProfileMadeByInstall(st) ? ("Remove this game's UEVR folder (" + paths.Profile + "): the install made it, so everything in it is this package's or was made while you played.") : ("Put this game's UEVR folder (" + paths.Profile + ") back as it was before the install: what UEVR, the motion plugin and the cockpit script made there while you played goes too."));
		list.Add("Remove its UEVR copy, its UEVR settings, its shortcuts" + ((st.ShortcutOriginals != null && st.ShortcutOriginals.Count > 0) ? " (a shortcut of the same name from before the install is put back)" : "") + " and the motion plugin's own cache folders (" + paths.PluginCache + ", and " + paths.PluginCacheTemp + " if it made one there).");
		list.Add("Last, remove its own folder (" + paths.Install + ") with its backups and logs, so nothing of it is left on this PC. If something cannot be put back, the backups stay and the result says where.");
		list.Add("OpenXR-MotionCompensation stays installed, because other games may use it.");
		if (st.DotNet6InstalledByUs)
		{
			list.Add("The .NET 6 Desktop Runtime stays installed, because other programs may use it.");
		}
		return list;
	}

	private bool ProfileMadeByInstall(State st)
	{
		// Without a snapshot, or with one worked out from an older record, the install's list of
		// folders it created is the only evidence; a real snapshot's Existed flag decides
		// otherwise.
		if (st.ProfileBefore == null || st.ProfileBefore.Inferred)
		{
			return st.CreatedDirs.Any(x => SamePath(x, paths.Profile));
		}
		return !st.ProfileBefore.Existed;
	}

	/// <summary>
	/// Where a file is kept inside the backup folder: under APPDATA, LOCALAPPDATA or GameLink's plugin
	/// folder by that name, anything else by its full path without the drive colon.
	/// </summary>
	private string Rel(string path, string gamePluginsDir)
	{
		string full = Path.GetFullPath(path);
		string Under(string root, string label)
		{
			if (root == null)
			{
				return null;
			}
			// The separator is appended before the prefix test, so a root of "...\Roaming" does
			// not match a sibling such as "...\Roaming2".
			string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
			if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			return Path.Combine(label, full.Substring(rootFull.Length + 1));
		}
		// Roots are tried in this order, and the first match wins. Example: "D:\Games\x.ini" under
		// none of them becomes "D\Games\x.ini", because the colon is dropped and no leading
		// separator remains.
		return Under(paths.AppData, "APPDATA") ?? Under(paths.LocalAppData, "LOCALAPPDATA") ?? Under(gamePluginsDir, "GameLink-Gameplugins") ?? full.Replace(":", "").TrimStart(Path.DirectorySeparatorChar);
	}

	/// <summary>
	/// Moves a file into this run's backup folder (never overwriting an earlier copy there) and notes it in the manifest.
	/// </summary>
	private void Stash(string path, string gamePluginsDir, string why)
	{
		// A missing file is simply skipped, so stashing something already gone is not an error.
		if (!host.FileExists(path))
		{
			return;
		}
		string rel = Rel(path, gamePluginsDir);
		string stored = Path.Combine(dir, "files", rel);
		// A name already taken in the backup gets ".2", then ".3" and so on, so an earlier copy
		// from this same run is never overwritten.
		for (int n = 2; host.FileExists(stored); n++)
		{
			stored = Path.Combine(dir, "files", rel + "." + n);
		}
		// The hash is taken before the move, while the file is still at its original place, so the
		// manifest records what was there.
		string sha256 = Hash.Sha256File(host, path);
		// The read-only mark is cleared first so the move is not refused.
		host.MakeWritable(path);
		host.MoveFile(path, stored);
		manifest.Add(new
		{
			original = path,
			stored,
			sha256,
			why
		});
	}

	/// <summary>
	/// Runs one step; a failure is noted for a later run instead of stopping the uninstall.
	/// </summary>
	private void Step(string what, Action action)
	{
		try
		{
			action();
		}
		catch (GuardViolation)
		{
			throw;
		}
		catch (Exception ex)
		{
			retry.Add(what + ": " + ex.Message);
			log.Write("uninstall: " + what + " FAILED (can be finished later): " + ex.Message);
		}
	}

	public RunResult Run(State st, Facts planFacts, IUi ui)
	{
		// Facts are gathered again at run time; planFacts serves only as the last fallback for the
		// GameLink plugin folder below.
		Facts facts = Locator.Gather(host, paths);
		List<string> blockers = Blockers(facts, st);
		if (blockers.Count > 0)
		{
			// Code 2 is returned before any file, record or backup folder is touched.
			return new RunResult(2, string.Join(" ", blockers) + " Then run Uninstall again. Nothing was changed.");
		}
		// A previous run put everything back and marked the record, so only the folder removal is
		// repeated; no backup folder is made on this path.
		if (st.UninstallRestored)
		{
			log.Write("an earlier uninstall put everything back and was stopped while it removed this package's own folder; finishing that");
			Completed = true;
			return RemoveOwnFolder(st, "", keptAny: false, Tail(st));
		}
		State.ProfileSnapshot profileBefore;
		try
		{
			// This is worked out before any change, because an inferred snapshot reads the
			// folder's current contents and creation times; a read error still leaves everything
			// untouched.
			profileBefore = ProfileBeforeFor(st);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return new RunResult(2, "This game's UEVR folder could not be read (" + ex.Message.TrimEnd('.') + "). Close any program that is using it, then run Uninstall again. Nothing was changed.");
		}
		string stamp = host.Now.ToString("yyyyMMdd-HHmmss", Inv) + "-uninstall";
		dir = Path.Combine(paths.Backups, stamp);
		// A second run within the same second gets the suffix "-2", then "-3", so each run has its
		// own backup folder.
		int n = 2;
		while (host.DirExists(dir))
		{
			dir = Path.Combine(paths.Backups, stamp + "-" + n);
			n++;
		}
		host.CreateDir(dir);
		// The plugin folder comes from fresh facts, then from GameLink's folder plus
		// "Gameplugins", then from the plan's facts; it may stay null, in which case TargetFor can
		// return null below.
		string gamePluginsDir = facts.GamePluginsDir ?? ((facts.GameLinkDir != null) ? Path.Combine(facts.GameLinkDir, "Gameplugins") : null) ?? planFacts?.GamePluginsDir;
		ui?.Status("Uninstalling...");
		// The record is marked under way before any change, so a run that is stopped part way is
		// recognized as unfinished next time. Failing to write the mark is only logged.
		st.UninstallIncomplete = true;
		try
		{
			WriteState(st);
		}
		catch (Exception ex) when (ex is not GuardViolation)
		{
			log.Write("could not mark the record 'uninstall under way': " + ex.Message);
		}
		Step("Sim Racing Studio's link", () =>
		{
			SrsLink.EndIdleOurs(host, paths, log);
		});
		foreach (State.FileRecord r in st.Files)
		{
			string target = paths.TargetFor(r.Payload, gamePluginsDir);
			// When the recorded target is gone but the file's current target differs, the record
			// is pointed at the new place; the changed Target is what a later WriteState saves.
			if (!host.FileExists(r.Target) && target != null && !target.Equals(r.Target, StringComparison.OrdinalIgnoreCase))
			{
				log.Write("moved since the install: " + r.Target + " -> " + target);
				r.Target = target;
			}
			// A null target for a GameLink plugin path means GameLink's folder could not be found
			// any more.
			bool programGone = target == null && r.Payload.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal);
			Step(r.Target, () =>
			{
				// SimHub's link is first given to LeaveSimHubLink; when that returns true the
				// record is not touched further.
				if (r.Payload != Bundle.SimHubLinkRel || !LeaveSimHubLink(st, r))
				{
					if (r.ExistedBefore && programGone && !host.FileExists(r.Target))
					{
						notes.Add(r.Target + ": YawVR GameLink is no longer installed, so the file that was there before the install was not put back; its copy is kept at " + (r.OriginalBackup ?? paths.Backups));
						log.Write("GameLink is gone; not put back: " + r.Target);
					}
					else if (r.ExistedBefore)
					{
						// The target already holds the original bytes, so nothing is moved.
						if (r.OriginalSha256 != null && Hash.Sha256File(host, r.Target) == r.OriginalSha256)
						{
							Undo.Tidy(host, r.Target);
							log.Write("already as before: " + r.Target);
						}
						else if (r.OriginalBackup == null || !host.FileExists(r.OriginalBackup))
						{
							if (host.FileExists(r.Target) && Hash.Sha256File(host, r.Target) == r.Sha256)
							{
								Stash(r.Target, gamePluginsDir, "this package's copy; the saved copy of the original is missing");
								notes.Add(r.Target + ": this package's copy was removed, but the file that was there before the install could not be put back (its saved copy is missing from the backup folder)");
							}
							else
							{
								notes.Add(r.Target + ": the saved copy of the original is missing and the file has been changed since the install, so it was left as it is");
							}
						}
						else
						{
							// This package's copy goes into the backup before the original is
							// copied over it; a hash mismatch afterwards is reported as a note,
							// not as a failure.
							Stash(r.Target, gamePluginsDir, "this package's copy, replaced by the original");
							Undo.PutWhole(host, r.OriginalBackup, r.Target, r.OriginalAttributes);
							if (r.OriginalSha256 != null && Hash.Sha256File(host, r.Target) != r.OriginalSha256)
							{
								notes.Add(r.Target + ": restored, but it does not match the original's hash");
							}
							log.Write("restored " + r.Target);
						}
					}
					else if (FoundByOlderRecord(st, r))
					{
						foundBefore.Add(r.Target);
						log.Write("left as it is (there before the install; an older version noted it as this package's): " + r.Target);
					}
					else
					{
						// Files the install added are moved into the backup rather than deleted.
						Stash(r.Target, gamePluginsDir, "added by this package");
						log.Write("removed (moved to backup) " + r.Target);
					}
				}
			});
		}
		foreach (State.ParkRecord p in st.Parked)
		{
			Step(p.Original, () =>
			{
				// The parked copy is gone. A file at the original place whose hash matches, or any
				// file there when no hash was recorded, counts as already put back.
				if (!host.FileExists(p.Stored))
				{
					if (host.FileExists(p.Original) && (p.Sha256 == null || Hash.Sha256File(host, p.Original) == p.Sha256))
					{
						log.Write("already back: " + p.Original);
					}
					else
					{
						notes.Add(p.Original + ": the parked copy is missing");
					}
				}
				else
				{
					// Whatever now sits at the mod's place is moved into the backup first, so the
					// parked copy can move back.
					if (host.FileExists(p.Original))
					{
						Stash(p.Original, gamePluginsDir, "was in the way of a parked mod");
					}
					host.MoveFile(p.Stored, p.Original);
					log.Write("put back " + p.Original);
				}
			});
		}
		if (st.SettingsKeys.Count > 0)
		{
			Step("GameLink settings", () =>
			{
				if (!host.FileExists(paths.SettingsDat))
				{
					notes.Add("GameLink's settings file is gone; nothing to put back");
				}
				else
				{
					byte[] bytes = host.ReadAllBytes(paths.SettingsDat);
					Edit.SettingsDat sharedSettings = new Edit.SettingsDat(bytes);
					if (!sharedSettings.Usable)
					{
						notes.Add("GameLink's settings file could not be read (" + sharedSettings.WhyNotUsable + "); the original is in the backup");
					}
					else
					{
						Dictionary<string, string> changes = new Dictionary<string, string>();
						foreach (State.KeyRecord sk in st.SettingsKeys)
						{
							string now = sharedSettings.Raw(sk.Key);
							// Only keys still holding the value the install wrote are reverted; a
							// key the user changed since is kept. An Old of null means the key is
							// removed again.
							if (now == sk.New)
							{
								changes[sk.Key] = sk.Old;
							}
							else
							{
								log.Write("GameLink setting " + sk.Key + " kept at " + (now ?? "(none)") + " (changed since install, or already back)");
							}
						}
						if (changes.Count != 0)
						{
							// With returns null and a reason when it cannot build the file;
							// VerifyOnly then checks the rebuilt bytes against the old ones and
							// the intended changes, and any problem leaves the file unchanged.
							byte[] restored = sharedSettings.With(changes, out var why);
							string problem = ((restored == null) ? why : Edit.SettingsDat.VerifyOnly(bytes, restored, changes));
							if (problem != null)
							{
								notes.Add("GameLink settings were not changed (" + problem + "); the original is in the backup");
							}
							else
							{
								// The file as it was before this change is written into the backup
								// folder before it is replaced through a temp file.
								host.WriteAllBytesDurable(Path.Combine(dir, "files", Rel(paths.SettingsDat, gamePluginsDir)), bytes);
								WriteWhole(paths.SettingsDat, restored);
								foreach (KeyValuePair<string, string> change in changes)
								{
									log.Write("GameLink setting " + change.Key + " -> " + (change.Value ?? "(removed, as before the install)"));
								}
							}
						}
					}
				}
			});
		}
		Step("Engine.ini", () =>
		{
			string tmp = paths.EngineIni + ".vrgd-tmp";
			// The read-only mark of either the file or a leftover temp file is carried over to the
			// replacement.
			bool ro = host.IsReadOnly(paths.EngineIni) || host.IsReadOnly(tmp);
			bool exists = host.FileExists(paths.EngineIni);
			// This case applies when the install saved a copy of a file that existed before it,
			// and that copy is still there.
			if (st.EngineIni != null && st.EngineIni.ExistedBefore && st.EngineIni.OriginalBackup != null && host.FileExists(st.EngineIni.OriginalBackup))
			{
				byte[] original = host.ReadAllBytes(st.EngineIni.OriginalBackup);
				if (exists)
				{
					byte[] current = host.ReadAllBytes(paths.EngineIni);
					// A file that is byte for byte the original needs nothing, except that a
					// leftover temp file is cleared.
					if (current.SequenceEqual(original))
					{
						ClearTemp(tmp);
						log.Write("already as before: " + paths.EngineIni);
						return;
					}
					KeepInBackup(paths.EngineIni, current, gamePluginsDir, "engine lines, replaced by the original");
					// A user edit made after the install is preferred over the install-time
					// original when a saved copy merged with this package's lines rebuilds the
					// current file exactly.
					byte[] own = OwnCopyBeforeMerge(current, payload.Get("engine/engine-fix.ini")?.Bytes());
					if (own != null)
					{
						ReplaceEngineIni(own, ro);
						log.Write("put back your own edit of " + paths.EngineIni + " (made after the install), without this package's lines");
						return;
					}
				}
				// This is also reached when Engine.ini is missing now; the original is written
				// back in that case.
				ReplaceEngineIni(original, ro);
				log.Write("restored " + paths.EngineIni + (exists ? "" : " (it was missing)"));
			}
			else if (!exists)
			{
				ClearTemp(tmp);
			}
			else
			{
				byte[] current = host.ReadAllBytes(paths.EngineIni);
				byte[] lines = payload.Get("engine/engine-fix.ini")?.Bytes();
				byte[] removed;
				try
				{
					// Without this package's lines in the payload, removed stays null, which below
					// is treated as "none of this package's lines in it".
					removed = ((lines == null) ? null : EngineIni.Remove(current, lines));
				}
				catch (EngineIniTextException ex)
				{
					// Text that cannot be parsed is left unchanged. It becomes a note only when it
					// mentions one of this package's keys; otherwise it is only logged.
					if (!EngineIni.MentionsAnyKey(current, lines))
					{
						log.Write("Engine.ini: " + ex.Message + "; none of this package's lines in it; left as it is");
						ClearTemp(tmp);
					}
					else
					{
						log.Write("Engine.ini: " + ex.Message + "; left as it is");
						notes.Add(paths.EngineIni + ": " + ex.Message + ", so it was left as it is (none of this package's lines were put into it)");
					}
					return;
				}
				if (removed == null)
				{
					log.Write("Engine.ini: none of this package's lines in it; left as it is");
					ClearTemp(tmp);
				}
				else
				{
					KeepInBackup(paths.EngineIni, current, gamePluginsDir, "copy before this package's engine lines were taken out");
					// Before lines are taken out, a saved copy that rebuilds the current file is
					// tried first, so the user's own values survive.
					byte[] own = OwnCopyBeforeMerge(current, lines);
					if (own != null)
					{
						ReplaceEngineIni(own, ro);
						log.Write("put back the game's Engine.ini as it was before Play merged this package's lines into it (your own values included)");
					}
					else if (removed.Length == 0)
					{
						ClearTemp(tmp);
						host.MakeWritable(paths.EngineIni);
						host.DeleteFile(paths.EngineIni);
						log.Write("removed " + paths.EngineIni + " (it held only this package's lines)");
					}
					else
					{
						ReplaceEngineIni(removed, ro);
						log.Write("took this package's lines out of " + paths.EngineIni + (ro ? " (its read-only mark was kept)" : ""));
					}
				}
			}
		});
		Step("plugin cache", () =>
		{
			host.DeleteDirTree(paths.PluginCache);
		});
		Step("plugin cache (temp)", () =>
		{
			host.DeleteDirTree(paths.PluginCacheTemp);
			// The temp cache's parent folder is only removed, and only if empty, when the record
			// does not say it existed before; false and unknown both allow it.
			if (st.TempEvrovoExistedBefore != true)
			{
				host.DeleteDirIfEmpty(Path.GetDirectoryName(paths.PluginCacheTemp));
			}
		});
		if (st.UserConfigDir != null)
		{
			Step("UEVR settings", () =>
			{
				// A UEVR settings folder the install made goes whole; one that existed before has
				// only its files moved into the backup, and its folders stay.
				if (st.UserConfigDirCreated)
				{
					host.DeleteDirTree(st.UserConfigDir);
				}
				else
				{
					foreach (string file in host.ListFiles(st.UserConfigDir, "*", recursive: true))
					{
						Stash(file, gamePluginsDir, "UEVR settings for this package's copy");
					}
				}
			});
		}
		Step("UEVR copy", () =>
		{
			host.DeleteDirTree(Path.Combine(paths.Install, "uevr"));
		});
		Step("downloads", () =>
		{
			host.DeleteDirTree(paths.Downloads);
		});
		string tail = Tail(st);
		// Any failure so far ends the run here, so the UEVR folder and SimHub's entry are only
		// dealt with once every recorded file and parked mod is back; a later run goes through the
		// steps again.
		if (retry.Count > 0)
		{
			return Unfinished(st, tail);
		}
		Step("this game's UEVR folder", () =>
		{
			// Entries for files left in place must be added before cleaning, or CleanProfile would
			// take them for files made after the install.
			NoteFoundBefore(profileBefore);
			CleanProfile(profileBefore);
		});
		Step("SimHub's game list entry", () =>
		{
			RemoveOrphanSimHubLink(st);
		});
		if (retry.Count > 0)
		{
			return Unfinished(st, tail);
		}
		foreach (var (place, saved, onlyOurs) in ShortcutPlaces(st))
		{
			Step(place, () =>
			{
				Undo.Tidy(host, place);
				bool exists = host.FileExists(place);
				// A file at a shortcut place that does not point at the installed launcher is not
				// removed. It counts as already put back when it equals the saved earlier shortcut
				// byte for byte.
				if (onlyOurs && exists && !IsOurShortcut(place))
				{
					if (saved != null && host.ReadAllBytes(place).SequenceEqual(host.ReadAllBytes(saved)))
					{
						log.Write("the earlier shortcut is already back: " + place);
					}
					else
					{
						log.Write("left a shortcut that is not this package's: " + place);
						kept.Add("The file now at " + place + " is not this package's shortcut, so it was left as it is" + ((saved != null) ? ("; the shortcut of that name from before the install is kept in " + saved + ".") : "."));
						if (saved != null)
						{
							// The earlier shortcut lives only in the backups now, so the install
							// folder must not be removed.
							keptCopies = true;
						}
					}
				}
				else if (saved != null)
				{
					// This package's shortcut, or an empty place, is replaced by the shortcut of
					// that name from before the install.
					Undo.PutWhole(host, saved, place, null);
					log.Write("put back the earlier shortcut " + place);
				}
				else if (exists)
				{
					host.MakeWritable(place);
					host.DeleteFile(place);
				}
			});
		}
		if (retry.Count > 0)
		{
			return Unfinished(st, tail);
		}
		// The running launcher cannot delete its own file, so it is left to DeleteAtExit instead.
		bool runningLauncher = host.SelfExePath != null && SamePath(host.SelfExePath, paths.InstalledExe);
		Step("launcher", () =>
		{
			if (host.FileExists(paths.InstalledExe))
			{
				if (runningLauncher)
				{
					DeleteAtExit = paths.InstalledExe;
				}
				else
				{
					host.MakeWritable(paths.InstalledExe);
					host.DeleteFile(paths.InstalledExe);
				}
			}
		});
		// Longest paths first, so nested folders go before their parents; RemoveEmpty removes only
		// folders that are empty.
		foreach (string created in st.CreatedDirs.OrderByDescending(x => x.Length))
		{
			Step(created, () =>
			{
				RemoveEmpty(created);
			});
		}
		Completed = true;
		string keptText = ((kept.Count > 0) ? (" " + string.Join(" ", kept)) : "");
		// Anything noted, failed or kept as a copy keeps the install folder: the record is moved
		// into the backup folder, the manifest is written, and the result points at the backups.
		if (notes.Count > 0 || retry.Count > 0 || keptCopies)
		{
			Step("state", () =>
			{
				Stash(paths.StateFile, gamePluginsDir, "install record");
			});
			WriteManifest();
			if (notes.Count > 0 || retry.Count > 0)
			{
				return new RunResult(6, "Uninstalled, with " + (notes.Count + retry.Count) + " note(s): " + string.Join("; ", notes.Concat(retry)) + ". The backups are kept in " + paths.Backups + "." + keptText + tail);
			}
			return new RunResult(0, "Uninstalled." + keptText + " Everything else was put back. The backups are kept in " + paths.Backups + "." + tail);
		}
		// The record is marked so that a run stopped while removing the folder resumes straight at
		// RemoveOwnFolder; failing to write the mark is only logged.
		st.UninstallRestored = true;
		try
		{
			WriteState(st);
		}
		catch (Exception ex) when (ex is not GuardViolation)
		{
			log.Write("could not mark the record 'everything put back': " + ex.Message);
		}
		return RemoveOwnFolder(st, keptText, kept.Count > 0, tail);
	}

	private static string Tail(State st)
	{
		// The text goes at the end of every result message and tells what stays installed and how
		// to remove it.
		string tail = (st.OxrmcInstalledByUs ? " OpenXR-MotionCompensation was left installed. To remove it, use Windows Settings, Apps; answer Yes when it asks whether to keep your settings, so your other games keep theirs." : "");
		if (st.DotNet6InstalledByUs)
		{
			tail += " The .NET 6 Desktop Runtime was left installed; other programs may use it (Windows Settings, Apps removes it).";
		}
		return tail;
	}

	/// <summary>
	/// Removes this package's own folder once everything is back. When this very program is the installed
	/// launcher, the launcher and the folder are left for deletion after this process has gone.
	/// </summary>
	private RunResult RemoveOwnFolder(State st, string keptText, bool keptAny, string tail)
	{
		// The same test as in Run: the launcher file of a running installed launcher is left for
		// DeleteAtExit.
		bool self = host.SelfExePath != null && SamePath(host.SelfExePath, paths.InstalledExe);
		if (host.FileExists(paths.InstalledExe))
		{
			if (self)
			{
				DeleteAtExit = paths.InstalledExe;
			}
			else
			{
				try
				{
					host.MakeWritable(paths.InstalledExe);
					host.DeleteFile(paths.InstalledExe);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					log.Write("could not remove " + paths.InstalledExe + ": " + ex.Message);
				}
			}
		}
		log.Write("everything is back; removing " + paths.Install);
		// Logging is turned off here, because the logs are among what this removal takes away.
		log.Suppressed = true;
		string vrgd = Path.GetDirectoryName(paths.Install);
		// The install folder's parent is removed too, if empty, but only when the install created
		// it.
		bool vrgdOurs = st.CreatedDirs.Any(x => SamePath(x, vrgd));
		string error = RemoveInstallFolder(self, vrgdOurs);
		if (self)
		{
			DeleteAtExitFolder = paths.Install;
			DeleteAtExitParent = (vrgdOurs ? vrgd : null);
		}
		if (error != null)
		{
			return new RunResult(6, "Uninstalled, but this package's own folder " + paths.Install + " could not be removed completely (" + error + "). Close any program that is using a file in it, then delete that folder." + keptText + tail);
		}
		if (keptAny)
		{
			return new RunResult(0, "Uninstalled." + keptText + " Everything else was put back, and nothing else of this package is left on this PC." + tail);
		}
		return new RunResult(0, "Uninstalled. Everything was put back, and nothing of this package is left on this PC." + tail);
	}

	/// <summary>
	/// Empties the install folder (the record goes last), trying up to three times.
	/// </summary>
	private string RemoveInstallFolder(bool self, bool vrgdOurs)
	{
		string error = null;
		for (int i = 1; i <= 3; i++)
		{
			try
			{
				foreach (string sub in host.ListDirs(paths.Install, "*"))
				{
					host.DeleteDirTree(sub);
				}
				foreach (string file in host.ListFiles(paths.Install, "*"))
				{
					// The record and, when running from it, the launcher are skipped here; the
					// record is deleted afterwards on its own, so if this stops part way the
					// record is still there and the next run resumes here.
					if (!SamePath(file, paths.StateFile) && (!self || !SamePath(file, paths.InstalledExe)))
					{
						host.MakeWritable(file);
						host.DeleteFile(file);
					}
				}
				if (host.FileExists(paths.StateFile))
				{
					host.MakeWritable(paths.StateFile);
					host.DeleteFile(paths.StateFile);
				}
				// When running from the installed launcher the folders cannot go now, since the
				// launcher is still inside; they are handed to the DeleteAtExit properties
				// instead.
				if (!self)
				{
					host.DeleteDirIfEmpty(paths.Install);
					if (vrgdOurs)
					{
						host.DeleteDirIfEmpty(Path.GetDirectoryName(paths.Install));
					}
				}
				// A try that succeeds clears any error left by an earlier try.
				error = null;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				error = ex.Message.TrimEnd('.');
				log.Write($"could not remove all of {paths.Install} (try {i}): {ex.Message}");
				// After a failed try the code waits half a second and tries again; after the third
				// failure, the last message is returned.
				host.Sleep(500);
				continue;
			}
			break;
		}
		if (error != null)
		{
			return error;
		}
		// Every deletion may succeed and the folder still hold something new, such as a file that
		// appeared meanwhile; that is reported as not empty.
		if (!self && host.DirExists(paths.Install))
		{
			return "it is not empty";
		}
		return null;
	}

	/// <summary>
	/// What this game's UEVR folder held before the install: the record's own snapshot, or, for an older
	/// record without one, worked out from the files the record names and the creation times.
	/// </summary>
	private State.ProfileSnapshot ProfileBeforeFor(State st)
	{
		// A stored snapshot is returned as it is, so entries added later by NoteFoundBefore go
		// into the record's own snapshot object.
		if (st.ProfileBefore != null)
		{
			return st.ProfileBefore;
		}
		State.ProfileSnapshot snap = new State.ProfileSnapshot
		{
			Inferred = true
		};
		bool made = st.CreatedDirs.Any(x => SamePath(x, paths.Profile));
		// A folder the install created counts as not there before, even though it exists now.
		snap.Existed = !made && host.DirExists(paths.Profile);
		// For a missing folder or a link, no entries are worked out; CleanProfile then removes the
		// folder or leaves the link alone.
		if (!snap.Existed || host.IsLink(paths.Profile))
		{
			return snap;
		}
		DateTime? installedAt = DateTime.TryParse(st.InstalledAt, Inv, DateTimeStyles.AssumeLocal, out var parsed) ? parsed : null;
		// Paths the record says existed before the install: restored targets and the original
		// places of parked mods.
		List<string> before = st.Files.Where(r => r.ExistedBefore).Select(r => r.Target).Concat(st.Parked.Select(p => p.Original))
			.Where(x => x != null)
			.Select(x => Path.GetFullPath(x))
			.ToList();
		foreach (var (path, isDir) in ProfileTree.Walk(host, paths.Profile))
		{
			string full = Path.GetFullPath(path);
			bool wasThere;
			// Recorded paths, and folders that hold one, always count as there before. Every other
			// entry counts as there before only if it was created before the install time; with no
			// readable install time, every entry counts, so nothing in the folder is removed.
			if (!(isDir ? before.Any(k => k.StartsWith(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) : before.Any(k => k.Equals(full, StringComparison.OrdinalIgnoreCase))) && installedAt.HasValue)
			{
				wasThere = host.Created(path) < installedAt;
			}
			else
			{
				wasThere = true;
			}
			if (wasThere)
			{
				snap.Entries.Add(new State.ProfileEntry
				{
					Rel = ProfileTree.Rel(paths.Profile, path, isDir)
				});
			}
		}
		// Recorded files and their folders are added even when missing now, so CleanProfile
		// recreates the folders; the files get no hash and so are not restored.
		foreach (string file in before.Where(k => IsUnder(k, paths.Profile)))
		{
			AddEntry(snap, ProfileTree.Rel(paths.Profile, file, directory: false));
			for (string folder = Path.GetDirectoryName(file); folder != null && IsUnder(folder, paths.Profile); folder = Path.GetDirectoryName(folder))
			{
				AddEntry(snap, ProfileTree.Rel(paths.Profile, folder, directory: true));
			}
		}
		log.Write("this game's UEVR folder before the install, worked out from an older record: " + snap.Entries.Count + " file(s) and folder(s) count as there before");
		return snap;
	}

	private static void AddEntry(State.ProfileSnapshot snap, string rel)
	{
		// Entries are matched without case, as the paths are, so repeated calls add each entry
		// once.
		if (!snap.Entries.Any(e => e.Rel.Equals(rel, StringComparison.OrdinalIgnoreCase)))
		{
			snap.Entries.Add(new State.ProfileEntry
			{
				Rel = rel
			});
		}
	}

	private static bool IsUnder(string path, string root)
	{
		// True only for paths strictly below the root; the root itself does not count.
		return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	}

	private bool FoundByOlderRecord(State st, State.FileRecord r)
	{
		return st.FoundByOlderRecord(host, r);
	}

	/// <summary>
	/// Files that were left in place as there before the install count as there before in the snapshot, with their folders.
	/// </summary>
	private void NoteFoundBefore(State.ProfileSnapshot snap)
	{
		// With no snapshot, or one saying the folder did not exist, nothing is added.
		if (snap == null || !snap.Existed)
		{
			return;
		}
		foreach (string file in foundBefore.Where(k => IsUnder(k, paths.Profile)))
		{
			AddEntry(snap, ProfileTree.Rel(paths.Profile, file, directory: false));
			for (string folder = Path.GetDirectoryName(file); folder != null && IsUnder(folder, paths.Profile); folder = Path.GetDirectoryName(folder))
			{
				AddEntry(snap, ProfileTree.Rel(paths.Profile, folder, directory: true));
			}
		}
	}

	/// <summary>
	/// Brings this game's UEVR folder back to the snapshot: removes what was made after the install,
	/// puts back what was changed or is gone, and never follows a link.
	/// </summary>
	private void CleanProfile(State.ProfileSnapshot snap)
	{
		if (!host.DirExists(paths.Profile))
		{
			return;
		}
		// A link, now or at the install, is never walked or emptied.
		if (host.IsLink(paths.Profile) || snap.WasLink)
		{
			log.Write("this game's UEVR folder is (or was, at the install) a link; what is in it is left as it is");
			return;
		}
		// The install made the folder, so it goes whole.
		if (!snap.Existed)
		{
			host.DeleteDirTree(paths.Profile);
			log.Write("removed this game's UEVR folder (the install made it): " + paths.Profile);
			return;
		}
		// Keys are relative paths, and a folder's key ends with a backslash (see the check against
		// EndsWith below).
		Dictionary<string, State.ProfileEntry> before = snap.Entries.ToDictionary(e => e.Rel, StringComparer.OrdinalIgnoreCase);
		var tree = ProfileTree.Walk(host, paths.Profile).ToList();
		int removed = 0;
		int putBack = 0;
		// Deepest folders first; a folder already gone with its parent is skipped by the DirExists
		// check.
		foreach (string folder in tree.Where(x => x.IsDir).Select(x => x.Path).OrderByDescending(x => x.Length))
		{
			if (before.ContainsKey(ProfileTree.Rel(paths.Profile, folder, directory: true)) || !host.DirExists(folder))
			{
				continue;
			}
			if (host.IsLink(folder))
			{
				log.Write("a link made after the install is left as it is (never followed): " + folder);
			}
			else
			{
				host.DeleteDirTree(folder);
				log.Write("removed (made after the install): " + folder);
			}
		}
		// The tree was listed before the folders were removed, so the FileExists check skips files
		// that went with them.
		foreach (string file in tree.Where(x => !x.IsDir).Select(x => x.Path))
		{
			if (!host.FileExists(file))
			{
				continue;
			}
			if (!before.TryGetValue(ProfileTree.Rel(paths.Profile, file, directory: false), out State.ProfileEntry found))
			{
				host.MakeWritable(file);
				host.DeleteFile(file);
				removed++;
				log.Write("removed (made after the install): " + file);
			}
			else if (found.Sha256 != null && Hash.Sha256File(host, file) != found.Sha256)
			{
				if (found.Saved != null && Hash.Sha256File(host, found.Saved) == found.Sha256)
				{
					Undo.PutWhole(host, found.Saved, file, found.Attributes);
					putBack++;
					log.Write("put back (changed since the install): " + file);
				}
				else
				{
					notes.Add(file + ": it was changed since the install, and its saved copy is missing, so it was left as it is");
				}
			}
		}
		// Folders in the snapshot that are missing are recreated, and missing files are put back
		// from their saved copy.
		foreach (State.ProfileEntry entry in snap.Entries)
		{
			string target = Path.Combine(paths.Profile, entry.Rel.TrimEnd('\\'));
			if (entry.Rel.EndsWith("\\"))
			{
				if (!host.DirExists(target) && !host.FileExists(target))
				{
					host.CreateDir(target);
				}
			}
			else if (entry.Sha256 != null && !host.FileExists(target))
			{
				if (entry.Saved != null && Hash.Sha256File(host, entry.Saved) == entry.Sha256)
				{
					Undo.PutWhole(host, entry.Saved, target, entry.Attributes);
					putBack++;
					log.Write("put back (gone since the install): " + target);
				}
				else
				{
					notes.Add(target + ": it was there before the install and is gone now, and its saved copy is missing");
				}
			}
		}
		log.Write("this game's UEVR folder is as it was before the install" + (snap.Inferred ? " (worked out from an older record: what was there before is left as it is)" : "") + "; " + removed + " file(s) made after the install removed, " + putBack + " put back");
	}

	/// <summary>
	/// Removes a SimHub registration that was made after the install for this package's game definition,
	/// once that definition is gone.
	/// </summary>
	private void RemoveOrphanSimHubLink(State st)
	{
		// With a record for SimHub's link, the files loop already handled it, so this only covers
		// a link the install did not record.
		if (st.FileFor(Bundle.SimHubLinkRel) != null || !host.FileExists(paths.SimHubLink))
		{
			return;
		}
		// It may be removed when the record says it was not there before, or, when that is
		// unknown, when the install made the UEVR folder.
		bool mayRemove = st.SimHubLinkExistedBefore == false || (!st.SimHubLinkExistedBefore.HasValue && ProfileMadeByInstall(st));
		if (!mayRemove)
		{
			return;
		}
		string path = SimHubLink.PointsAt(host.ReadAllBytes(paths.SimHubLink), paths.SimHubRegistrations);
		// It is removed only while it points at this package's definition path and that definition
		// file is gone.
		if (path != null && SamePath(path, paths.SimHubDef) && !host.FileExists(paths.SimHubDef))
		{
			host.MakeWritable(paths.SimHubLink);
			host.DeleteFile(paths.SimHubLink);
			log.Write("removed SimHub's registration made after the install for this package's game definition (gone now): " + paths.SimHubLink);
		}
	}

	/// <summary>
	/// True where SimHub's game list entry is to be left as it is: its folder is gone, or it was changed
	/// since the install and no longer points at this package's game definition.
	/// </summary>
	private bool LeaveSimHubLink(State st, State.FileRecord r)
	{
		string folder = Path.GetDirectoryName(r.Target);
		// A missing entry goes through the normal restore, unless it existed before and SimHub's
		// folder is gone, in which case there is nowhere to put it back.
		if (!host.FileExists(r.Target))
		{
			if (r.ExistedBefore && !host.DirExists(folder))
			{
				notes.Add(r.Target + ": SimHub's own folder is gone, so the SimHub game list entry that was there before the install was not put back; its copy is kept at " + (r.OriginalBackup ?? paths.Backups));
				log.Write("SimHub's folder is gone; not put back: " + r.Target);
				return true;
			}
			return false;
		}
		string sha = Hash.Sha256File(host, r.Target);
		// Unchanged since the install, or already the original: the normal handling proceeds.
		if (sha == r.Sha256 || (r.ExistedBefore && r.OriginalSha256 != null && sha == r.OriginalSha256))
		{
			return false;
		}
		string def = st.FileFor(Bundle.SimHubDefRel)?.Target ?? paths.SimHubDef;
		string pointsAt = SimHubLink.PointsAt(host.ReadAllBytes(r.Target), folder);
		// A changed entry is still treated as this package's while it points at this package's
		// game definition.
		if (pointsAt != null && SamePath(pointsAt, def))
		{
			return false;
		}
		log.Write("SimHub's game list entry was changed since the install (it points at " + (pointsAt ?? "nothing") + "); left as it is: " + r.Target);
		kept.Add("SimHub's game list entry " + r.Target + " was changed after the install and no longer points at this package's game definition, so it was left as it is" + ((r.ExistedBefore && r.OriginalBackup != null) ? ("; the entry that was there before the install is kept in " + r.OriginalBackup + ".") : "."));
		if (r.ExistedBefore && r.OriginalBackup != null)
		{
			keptCopies = true;
		}
		return true;
	}

	private RunResult Unfinished(State st, string tail)
	{
		// The record keeps UninstallIncomplete, and the manifest is written so the backup folder
		// explains what was moved so far.
		st.UninstallIncomplete = true;
		WriteManifest();
		try
		{
			WriteState(st);
		}
		catch (Exception ex) when (ex is not GuardViolation)
		{
			log.Write("could not mark the record unfinished: " + ex.Message);
		}
		return new RunResult(6, UnfinishedMessage(retry, paths, tail));
	}

	internal static string UnfinishedMessage(IEnumerable<string> retry, Paths paths, string tail)
	{
		return "Not everything could be put back yet: " + string.Join("; ", retry) + ". Close any program that is using these files (or clear a read-only mark you set on one of them), then run Uninstall again to finish (this program, or 'Galactic Racer VR Motion - Uninstall' in the Start menu). Nothing is lost: the originals are kept in " + paths.Backups + "." + tail;
	}

	/// <summary>
	/// The shortcuts to deal with: the recorded ones (also where their folder has moved since), plus any
	/// of the known places that holds a shortcut to the installed launcher.
	/// </summary>
	private List<(string Place, string Saved, bool OnlyOurs)> ShortcutPlaces(State st)
	{
		string[] all = { paths.DesktopLink, paths.StartMenuLink, paths.StartMenuUninstallLink };
		List<(string Place, string Saved, bool OnlyOurs)> list = new List<(string Place, string Saved, bool OnlyOurs)>();
		void Put(string place, string saved, bool onlyOurs)
		{
			// Places are matched by full path without case; a later Put for the same place keeps
			// the first saved copy found and ORs the flags.
			int i = list.FindIndex(x => SamePath(x.Place, place));
			if (i < 0)
			{
				list.Add((place, saved, onlyOurs));
			}
			else
			{
				list[i] = (list[i].Place, list[i].Saved ?? saved, list[i].OnlyOurs || onlyOurs);
			}
		}
		foreach (string lnk in st.Shortcuts)
		{
			// A saved earlier shortcut is used only while its backup file still exists.
			string saved = ((st.ShortcutOriginals != null && st.ShortcutOriginals.TryGetValue(lnk, out var copy) && copy != null && host.FileExists(copy)) ? copy : null);
			// If the recorded place is not a known place now, one with the same file name in a
			// folder of the same name is taken. Example: "C:\...\Desktop\X.lnk" recorded, and the
			// desktop now at "D:\Desktop", give "D:\Desktop\X.lnk".
			string now = all.FirstOrDefault(n => SamePath(n, lnk)) ?? all.FirstOrDefault(n => SameKind(n, lnk));
			if (now == null || SamePath(now, lnk))
			{
				Put(lnk, saved, onlyOurs: true);
				continue;
			}
			log.Write("the folder of " + lnk + " is now " + Path.GetDirectoryName(now));
			// When this package's shortcut is still at the old place, both places are handled and
			// the earlier shortcut goes back to the old one; otherwise it goes to the new place.
			if (host.FileExists(lnk) && IsOurShortcut(lnk))
			{
				Put(lnk, saved, onlyOurs: true);
				Put(now, null, onlyOurs: true);
			}
			else
			{
				Put(now, saved, onlyOurs: true);
			}
		}
		// Known places not in the record are included only while they hold a shortcut to the
		// installed launcher.
		foreach (string path in all)
		{
			if (!list.Any(x => SamePath(x.Place, path)) && IsOurShortcut(path))
			{
				Put(path, null, onlyOurs: true);
				log.Write("this package's shortcut found at " + path);
			}
		}
		return list;
	}

	private static bool SamePath(string a, string b)
	{
		try
		{
			return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}

	/// <summary>
	/// The same shortcut under another name: the same folder, the same kind.
	/// </summary>
	private static bool SameKind(string a, string b)
	{
		// Example: "C:\A\Desktop\X.lnk" and "D:\Desktop\X.lnk" match, since only the file name and
		// the name of its folder are compared.
		if (Path.GetFileName(a).Equals(Path.GetFileName(b), StringComparison.OrdinalIgnoreCase))
		{
			return Path.GetFileName(Path.GetDirectoryName(a) ?? "").Equals(Path.GetFileName(Path.GetDirectoryName(b) ?? ""), StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	private bool IsOurShortcut(string lnk)
	{
		if (!host.FileExists(lnk))
		{
			return false;
		}
		string target = host.ShortcutTarget(lnk);
		if (target == null)
		{
			return false;
		}
		try
		{
			// A shortcut is this package's only when its target resolves to the installed
			// launcher's path.
			return Path.GetFullPath(target).Equals(Path.GetFullPath(paths.InstalledExe), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}

	private void KeepInBackup(string path, byte[] bytes, string gamePluginsDir, string why)
	{
		// Like Stash, but the given bytes are written and the file itself stays in place; name
		// clashes get ".2", ".3" and so on.
		string stored = Path.Combine(dir, "files", Rel(path, gamePluginsDir));
		int n = 2;
		while (host.FileExists(stored))
		{
			stored = Path.Combine(dir, "files", Rel(path, gamePluginsDir) + "." + n);
			n++;
		}
		host.WriteAllBytesDurable(stored, bytes);
		manifest.Add(new
		{
			original = path,
			stored,
			sha256 = Hash.Sha256(bytes),
			why
		});
	}

	/// <summary>
	/// The newest saved Engine.ini copy that, merged with this package's lines, gives exactly the current
	/// file; null if there is none.
	/// </summary>
	private byte[] OwnCopyBeforeMerge(byte[] now, byte[] lines)
	{
		if (lines == null)
		{
			return null;
		}
		// Copies are tried newest first, going by the ordinal order of their file names, and the
		// first whose merge equals the current file wins.
		foreach (string file in host.ListFiles(Path.Combine(paths.Backups, "engine-ini"), "*.ini").OrderByDescending(x => Path.GetFileName(x), StringComparer.Ordinal))
		{
			byte[] copy = host.ReadAllBytes(file);
			try
			{
				byte[] merged = EngineIni.Merge(copy, lines);
				if (merged != null && merged.SequenceEqual(now))
				{
					return copy;
				}
			}
			catch (EngineIniTextException)
			{
			}
		}
		return null;
	}

	private void ClearTemp(string tmp)
	{
		if (host.FileExists(tmp))
		{
			host.MakeWritable(tmp);
			host.DeleteFile(tmp);
		}
	}

	/// <summary>
	/// Replaces Engine.ini through a temp file, keeping its read-only mark where it had one.
	/// </summary>
	private void ReplaceEngineIni(byte[] data, bool readOnly)
	{
		string tmp = paths.EngineIni + ".vrgd-tmp";
		// A leftover temp file from an earlier run is cleared first, so the write starts fresh.
		ClearTemp(tmp);
		host.WriteAllBytesDurable(tmp, data);
		if (readOnly)
		{
			// The mark is set on the temp file before the move, so the replaced Engine.ini ends up
			// read-only as before.
			host.MakeReadOnly(tmp);
		}
		// The current file's read-only mark is cleared so it can be replaced.
		host.MakeWritable(paths.EngineIni);
		try
		{
			host.MoveFile(tmp, paths.EngineIni);
		}
		catch (Exception ex) when (ex is not GuardViolation)
		{
			// If the move fails, the mark cleared above is set again so the file keeps its state,
			// and the error goes on to Step.
			if (readOnly)
			{
				try
				{
					host.MakeReadOnly(paths.EngineIni);
				}
				catch (Exception ex2) when (ex2 is not GuardViolation)
				{
				}
			}
			throw;
		}
	}

	private void WriteWhole(string path, byte[] data)
	{
		string tmp = path + ".vrgd-tmp";
		try
		{
			if (host.FileExists(tmp))
			{
				host.MakeWritable(tmp);
				host.DeleteFile(tmp);
			}
			host.WriteAllBytesDurable(tmp, data);
			host.MoveFile(tmp, path);
		}
		catch (Exception)
		{
			try
			{
				host.DeleteFile(tmp);
			}
			catch (Exception ex2) when (ex2 is not GuardViolation)
			{
			}
			throw;
		}
	}

	private void WriteState(State st)
	{
		WriteWhole(paths.StateFile, st.ToBytes());
	}

	private void WriteManifest()
	{
		// The manifest goes together with retry and notes, as indented UTF-8 JSON, into this run's
		// backup folder; it is written again on each call.
		host.WriteAllBytesDurable(Path.Combine(dir, "manifest.json"), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
		{
			manifest,
			retry,
			notes
		}, new JsonSerializerOptions
		{
			WriteIndented = true
		})));
	}

	private void RemoveEmpty(string d)
	{
		if (!host.DirExists(d))
		{
			return;
		}
		// Subfolders are emptied depth first, so a tree of empty folders goes entirely, while any
		// folder holding a file stays with its parents.
		foreach (string sub in host.ListDirs(d, "*"))
		{
			RemoveEmpty(sub);
		}
		host.DeleteDirIfEmpty(d);
	}
}
