namespace MelvoLia.Core;

/// <summary>
/// Result of a Turnstile token verification.
/// </summary>
public enum TurnstileOutcome
{
	Ok,
	Missing,
	Rejected,
	WrongHost,
	WrongAction,
	Unavailable,
}
