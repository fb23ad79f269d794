/*
 * Holds the setting key under which the training session id is stored.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Settings;

/// <summary>Setting key for the training session id.</summary>
public static class TrainingSessionData
{
	public const string SessionKey = "Training.SessionId";
}
