namespace TalvoNor;

/// <summary>Keeping the computer from sleeping, so a phone can reach it at any hour.</summary>
internal static class KeepAwake
{
	/// <summary>
	/// The execution state belongs to the calling thread and lasts, with ES_CONTINUOUS, until that
	/// thread changes it or ends. PanelWindow calls this on the UI thread, which lives as long as
	/// the agent, so the state holds and the same thread releases it. The display may still go
	/// dark; only sleep is held off.
	/// </summary>
	public static void Apply(bool on) =>
		_ = Native.SetThreadExecutionState(on ? Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED : Native.ES_CONTINUOUS);
}
