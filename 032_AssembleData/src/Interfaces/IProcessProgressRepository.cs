using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces;

/// <summary>
/// Tracks jobs and their sub-processes; a job is started with a total count of sub-processes, and
/// each sub-process reports a value up to its own maximum.
/// </summary>
public interface IProcessProgressRepository
{
	/// <summary>
	/// Starts a new job.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <param name="totalSubs">Total number of sub-processes in this job.</param>
	/// <param name="serializedData">Serialized object to log in job.</param>
	/// <returns>Progress Job</returns>
	Task<ProcessProgressJob> StartJob(int projectId, int totalSubs, string serializedData = null);

	/// <summary>
	/// Get the jobs for a project.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <returns>All jobs for the project.</returns>
	Task<IEnumerable<ProcessProgressJob>> GetJobs(int projectId);

	/// <summary>
	/// Get a specific job.
	/// </summary>
	/// <param name="id">Job id.</param>
	/// <returns>The specific job.</returns>
	Task<ProcessProgressJob> GetJob(Guid id);

	/// <summary>
	/// Update the number of tasks completed for the queried job.
	/// </summary>
	/// <param name="id">Job id.</param>
	/// <returns>Task</returns>
	Task CompleteJob(Guid id);

	/// <summary>
	/// Get a job's sub-processes.
	/// </summary>
	/// <param name="jobId">Job id</param>
	/// <returns>All processes related to the job.</returns>
	Task<IEnumerable<ProcessProgress>> GetJobProgress(Guid jobId);

	/// <summary>
	/// Get a specific process.
	/// </summary>
	/// <param name="id">Process id.</param>
	/// <returns>The specific process.</returns>
	Task<ProcessProgress> GetProgress(Guid id);

	/// <summary>
	/// Start a job's sub-process.
	/// </summary>
	/// <param name="jobId">Job process id.</param>
	/// <param name="taskId">Task id.</param>
	/// <param name="processType">Process type.</param>
	/// <param name="maxValue">Maximum value for the process to reach.</param>
	/// <param name="pollingIntervalSeconds">Polling interval.</param>
	/// <returns>Process progress.</returns>
	Task<ProcessProgress> StartProgress(Guid jobId, int taskId, string processType, int maxValue, int pollingIntervalSeconds = 20);

	/// <summary>
	/// Update the value for a process.
	/// </summary>
	/// <param name="id">Process id.</param>
	/// <param name="status">Process status.</param>
	/// <param name="value">Process value.</param>
	/// <returns>Task.</returns>
	Task UpdateProgress(Guid id, string status, int value);

	/// <summary>
	/// Fail a process with an error message.
	/// </summary>
	/// <param name="id">Process id.</param>
	/// <param name="error">Error message.</param>
	/// <returns>Task.</returns>
	Task FailProgress(Guid id, string error);

	/// <summary>
	/// Complete a process.
	/// </summary>
	/// <param name="id">Process id.</param>
	/// <returns>Task.</returns>
	Task CompleteProgress(Guid id);
}
