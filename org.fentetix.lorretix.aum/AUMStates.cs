namespace org.fentetix.lorretix.aum
{
	/// <summary>What the last check for updates found.</summary>
	public enum AUMUpdateStatus
	{
		NoStatusCheckDone,
		NoUpdate,
		UpdateAvailable,
		UpdateMandatory
	}

	/// <summary>How far an update has come; the steps are in order and compared by it.</summary>
	public enum AUMUpdaterState
	{
		NotStarted,
		StatusRecieved,
		DownloadQueuingStarted,
		DownloadsQueued,
		DownloadsFinished,
		DeploymentStarted,
		DeploymentFinished
	}

	/// <summary>Where a file of the target manifest was found.</summary>
	public enum AUMFileLocation
	{
		FileNotFound,
		FileQueuedToBDTM,
		FileInStaging,
		FileInUpdates,
		FileInstalled
	}
}
