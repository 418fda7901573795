/*
 * Shows the licence state, either a key entry row or owner actions, a feature comparison table and
 * an update section. Render reads Licensing.Status and updates the texts and which panel is
 * visible. It runs at construction, on every Shown and whenever Licensing raises Changed. Every
 * button action goes through Busy, which lets only one action run at a time and turns uncaught
 * exceptions into a red note. Updates take two steps: CheckUpdate stores Licensing.PendingUpdate,
 * and Install downloads that stored update, launches the installer and quits the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Pulse.Core;

namespace Pulse.Ui;

/// <summary>
/// Licence status, activation and updates.
/// </summary>
public sealed class LicencePage : PageBase
{
	public override string Title => "Licence";

	public LicencePage()
	{
		_key.Margin = new Thickness(0, 0, 10, 0);

		// Built before Render: Render() itself toggles between the two panels, so reaching
		// here with either still null would NullReferenceException at startup.
		_keyPanel = Kit.Stack(12,
			Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, false, true),
			Line(_key, _activate, _buy));
		_ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

		_activate.Click += async (_, _) => await Activate();
		// Pressing Enter in the key box activates exactly as the button does.
		_key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
		_buy.Click += (_, _) => Open(Licensing.StoreUrl);
		_manage.Click += (_, _) => Open(Licensing.ManageUrl);
		_check.Click += async (_, _) => await Check();
		_deactivate.Click += async (_, _) => await Deactivate();

		_updateCheck.Click += async (_, _) => await CheckUpdate();
		_install.Click += async (_, _) => await Install();

		// Cells are coloured by column: the Licensed column in the good colour, feature names in
		// normal text, and the Free column dimmed.
		var t = new Table(("", 2.2, false), ("Free", 0.8, false), ("Licensed", 0.8, false));
		t.SetRows(
			[
				["Live processor, memory, disk, graphics and network monitoring", "Yes", "Yes"],
				["Sensors, programs and the last 24 hours of history", "Yes", "Yes"],
				["Health report with plain-language verdicts", "Trial only", "Yes"],
				["History for 7 days, 30 days and 1 year", "Trial only", "Yes"],
				["Windows notifications when something needs attention", "Trial only", "Yes"],
			],
			(_, c) => c switch { 2 => Kit.Good, 0 => Kit.Fg, _ => Kit.Dim },
			"Nothing to show yet.");

		Content = Kit.Stack(14,
			Kit.Card(Kit.Stack(8, _state, _message, _detail), pad: 16),
			Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), pad: 16),
			Kit.Titled("What a licence includes",
				Kit.Stack(12,
					t,
					Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. " +
						"The version you have keeps working after that. Pulse keeps recording whether or not it is licensed, so nothing is lost while you decide.",
						12, Kit.Faint, false, true))),
			Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

		_updateText.Text = $"You have version {Licensing.Version}.";
		// The install button stays hidden until a check or a later Shown finds a pending update.
		_install.Visibility = Visibility.Collapsed;

		Licensing.Changed += Render;
		Render();
	}

	public override void Shown()
	{
		// Clearing the note first makes Render hide it, so a result from an earlier visit does not
		// linger.
		_note.Text = "";
		Render();
		ShowPendingUpdate();
	}

	private void Render()
	{
		var s = Licensing.Status;
		_state.Text = Licensing.ShortLabel(s);
		// Licensed gets the good colour; any other state that can still run gets the accent; the
		// rest get the warning colour.
		_state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;
		// The two trial states get fixed wording; every other state shows the status's own
		// message.
		_message.Text = s.State == LicenceState.Trial
			? "Everything is unlocked during the trial. After it ends, live monitoring carries on and the health report, longer history and alerts wait for a licence."
			: s.State == LicenceState.TrialExpired
				? "The trial has ended. Live monitoring still works. Enter a licence key to bring back the health report, longer history and alerts."
				: s.Message;

		var facts = new List<string>();
		if (s.Licence is { } lic)
		{
			facts.Add($"Covers versions released until {lic.UpdatesUntil:d MMM yyyy}.");
			facts.Add(lic.OfflineUntil is { } u
				? $"Works without the internet until {u.LocalDateTime:d MMM yyyy}; it re-checks by itself when online."
				: "Works without the internet indefinitely.");
		}
		if (s.LicenceFileRejected) facts.Add("A licence file on this PC was not genuine and was ignored.");
		_detail.Text = string.Join(" ", facts);
		_detail.Visibility = facts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

		// The panels switch on whether a licence object is present, not on State.
		bool active = s.Licence is not null;
		_keyPanel.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
		_ownerPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
		// Render never sets the note's text, only its visibility.
		_note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private void Say(string text, bool problem = false)
	{
		_note.Text = text;
		_note.Foreground = problem ? Kit.Bad : Kit.Good;
		_note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void Open(string url)
	{
		// Shell execute opens the URL with the default handler; a failure is only logged, and the
		// page shows nothing.
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
		catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
	}

	private async Task Busy(Func<Task> action)
	{
		// One flag guards every action, licence and update alike, so a second click while one runs
		// is dropped silently rather than queued.
		if (_busy) return;
		_busy = true;
		try { await action(); }
		catch (Exception ex)
		{
			// Exceptions an action does not catch itself are logged in full but shown only by
			// their message.
			Log.Write("Licence action: " + ex);
			Say("Something went wrong: " + ex.Message, true);
		}
		finally { _busy = false; }
	}

	private Task Activate() => Busy(async () =>
	{
		string key = _key.Text.Trim();
		if (key == "") { Say("Enter your licence key first.", true); return; }
		// Clears any earlier note before the request so a stale message is not left showing while
		// it runs.
		Say("");
		var result = await Licensing.Client.ActivateAsync(key);
		// On failure the key stays in the box so it can be corrected.
		if (result.Success) _key.Clear();
		// The returned status is applied whether or not activation succeeded.
		Licensing.Set(result.Status);
		Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
	});

	private Task Check() => Busy(async () =>
	{
		var result = await Licensing.Client.RefreshAsync(force: true);
		Licensing.Set(result.Status);
		// Any outcome not listed here leaves the note unchanged.
		switch (result.Outcome)
		{
			case CheckOutcome.Error:
				Say("The licence server could not be reached, so nothing changed.", true);
				break;
			case CheckOutcome.Inactive:
				Say(result.Status.Message, true);
				break;
			case CheckOutcome.Refreshed:
				Say("Confirmed with the licence server just now.");
				break;
		}
	});

	private Task Deactivate() => Busy(async () =>
	{
		// Cancelling returns before any request is made.
		if (MessageBox.Show(Window.GetWindow(this),
			"Deactivate this PC so the licence can be used on another one?", "Pulse",
			MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
		bool ok = await Licensing.Client.DeactivateAsync();
		// The status is reloaded and applied whether or not the server was reached.
		Licensing.Reload();
		Licensing.Set(Licensing.Status);
		Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
			: "The licence server could not be reached, so this PC is still activated.", !ok);
	});

	private void ShowPendingUpdate()
	{
		if (Licensing.PendingUpdate is not { } u) return;
		// Size is divided by 1048576 to give MB, so 15728640 reads 15.0 MB; TrimEnd drops the
		// trailing newline when Notes is empty.
		_updateText.Text =
			$"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task CheckUpdate() => Busy(async () =>
	{
		// Hidden during the check, so the button only reappears for an update this check confirms.
		_install.Visibility = Visibility.Collapsed;
		Licensing.PendingUpdate = null; // a stale one must not survive a check that finds nothing
		try
		{
			var check = await Licensing.Client.CheckForUpdateAsync();
			Licensing.PendingUpdate = check.Update;
			// There are three results: a newer update is shown for install; a newer version
			// outside the update period only gets text; otherwise the version is current.
			if (check.Update is not null)
			{
				ShowPendingUpdate();
			}
			else if (!check.Entitled)
			{
				_updateText.Text =
					$"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
			}
			else
			{
				_updateText.Text = $"You have the latest version ({Licensing.Version}).";
			}
		}
		catch (UpdateVerificationException ex)
		{
			// A forged server answer is never "no update".
			_updateText.Text = ex.Message;
		}
		catch (MintUnreachableException)
		{
			// Any other exception falls through to Busy, which logs it and shows it as a problem.
			_updateText.Text = "The update server could not be reached.";
		}
	});

	private Task Install() => Busy(async () =>
	{
		var update = Licensing.PendingUpdate;
		// There is nothing to install unless an earlier check stored an update.
		if (update is null) return;
		try
		{
			// Progress<T> posts back to the UI thread it was created on, so the callback can set
			// the text directly; p is a fraction, so 0.427 shows 43%.
			var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
			var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
			_updateText.Text = "Verified. Windows will ask for permission to install it.";
			Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", forceCurrentUser: true);
			// Quitting happens only after the installer launch returns; if the launch throws, the
			// app keeps running and a catch below sets the message.
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException ex)
		{
			_updateText.Text = ex.Message;
		}
		catch (MintUnreachableException)
		{
			_updateText.Text = "The update could not be downloaded. Nothing was installed.";
		}
		catch (System.ComponentModel.Win32Exception)
		{
			// Reached when starting the installer process fails.
			_updateText.Text = "The installer was not allowed to start. Nothing was installed.";
		}
	});

	private readonly StackPanel _keyPanel;
	private readonly StackPanel _ownerPanel;
	private readonly TextBlock _state = Kit.T("", 24, null, true);
	private readonly TextBlock _message = Kit.T("", 13.5, null, false, true);
	private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, false, true);
	private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, false, true);
	/// <summary>
	/// Upper-casing normalises the key as it is typed.
	/// </summary>
	private readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
	private readonly Button _activate = Btn("Activate");
	private readonly Button _buy = Btn("Buy a licence");
	private readonly Button _check = Btn("Check licence now");
	private readonly Button _deactivate = Btn("Deactivate this PC");
	private readonly Button _manage = Btn("Manage licence online");
	private readonly TextBlock _updateText = Kit.T("", 13, null, false, true);
	private readonly Button _updateCheck = Btn("Check for updates");
	private readonly Button _install = Btn("Download and install");
	private bool _busy;

	/// <summary>
	/// The right margin spaces out buttons laid side by side in a Line row.
	/// </summary>
	private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

	private static StackPanel Line(params UIElement[] kids)
	{
		var p = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var k in kids)
		{
			// Centres each element vertically so the buttons and the text box line up.
			if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
			p.Children.Add(k);
		}
		return p;
	}
}
