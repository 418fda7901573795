// Part of the Mint licence client stand-in: the licence state and the results of the client's calls.
namespace Mint.Client;

public enum LicenceState
{
	Licensed,
	Trial,
	TrialExpired,
	Revoked,
	VerificationDue,
	UpdateNotCovered
}

public enum CheckOutcome
{
	Refreshed,
	Inactive,
	Error
}

public sealed class LicenceStatus(LicenceState state, string message)
{
	public LicenceState State { get; } = state;

	public string Message { get; } = message;

	public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed;

	public int TrialDaysLeft { get; init; }

	/// <summary>The verified licence: never, since nothing here can verify one.</summary>
	public Licence? Licence => null;

	public bool LicenceFileRejected { get; init; }
}

public sealed record Licence(DateOnly UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException() : Exception("The licence server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);
