// Stand-in for the Mint licence client (namespace Mint.Client), which NuGet does not serve and whose licence server
// cannot be had. It keeps the trial clock only and always refuses: no key is accepted, no licence file is trusted,
// and the update server is never reached.
using System.Diagnostics;

namespace Mint.Client;

public sealed class MintOptions
{
	public string ServerUrl { get; set; } = "";

	public string Product { get; set; } = "";

	public string AppVersion { get; set; } = "";

	public DateOnly ReleasedOn { get; set; }

	public string LicencePublicKey { get; set; } = "";

	public string ReleasePublicKey { get; set; } = "";

	public int TrialDays { get; set; }

	public string DataDirectory { get; set; } = "";
}

public sealed class MintClient(MintOptions options)
{
	private const string TrialFile = "trial-start";

	/// <summary>The trial clock: the first call records the day, and the trial runs out <see cref="MintOptions.TrialDays"/> days later.</summary>
	public LicenceStatus GetStatus()
	{
		Directory.CreateDirectory(options.DataDirectory);
		string file = Path.Combine(options.DataDirectory, TrialFile);
		var today = DateOnly.FromDateTime(DateTime.Today);
		if (!File.Exists(file))
		{
			File.WriteAllText(file, today.ToString("O"));
		}
		// A start that can't be read counts as long ago, and one after today as a clock set back: the trial is over.
		var start = DateOnly.TryParseExact(File.ReadAllText(file).Trim(), "O", out var day) ? day : DateOnly.MinValue;
		int left = today < start ? 0 : options.TrialDays - (today.DayNumber - start.DayNumber);
		// Nothing here can verify a licence file, so one that lies in the folder is rejected.
		bool rejected = Directory.EnumerateFiles(options.DataDirectory, "licence*").Any();
		return left > 0
			? new LicenceStatus(LicenceState.Trial, $"Trial: {left} days left.") { TrialDaysLeft = left, LicenceFileRejected = rejected }
			: new LicenceStatus(LicenceState.TrialExpired, "The trial has ended.") { LicenceFileRejected = rejected };
	}

	public Task<ActivationResult> ActivateAsync(string key) =>
		Task.FromResult(new ActivationResult(false, "This licence key was not accepted.", GetStatus()));

	public Task<CheckResult> RefreshAsync(bool force = false) =>
		Task.FromResult(new CheckResult(CheckOutcome.Error, GetStatus()));

	public Task<bool> DeactivateAsync() => Task.FromResult(false);

	public Task<UpdateCheck> CheckForUpdateAsync() => throw new MintUnreachableException();

	public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) => throw new MintUnreachableException();

	public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool forceCurrentUser) =>
		Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true })?.Dispose();
}
