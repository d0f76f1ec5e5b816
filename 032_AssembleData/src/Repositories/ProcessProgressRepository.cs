/*
 * Tracks long-running work as jobs, each owning progress rows, stored in the ProcessProgressJob
 * and ProcessProgress tables through Dapper. A caller starts a job, starts progress rows under it,
 * updates each row's status and value, then completes or fails the rows and completes the job.
 * Starting and updating progress first purge rows that ended outside the retention window, then
 * jobs that have ended and have no rows left. Inserts go through MERGE statements that return the
 * stored row, so ids assigned by the database come back to the caller.
 */
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories
{
    public class ProcessProgressRepository : DatabaseRepository, IProcessProgressRepository
    {
        /// <summary>
        /// Retention window in days for every purge; because it is static and writable, a change
        /// applies to all instances.
        /// </summary>
        public static int NumDaysToRetainProcesses = 2;

        public ProcessProgressRepository(IDbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// The new job's Id stays at its default, so MergeJob takes its insert branch and returns
        /// the stored row with the database-given id.
        /// </summary>
        public async Task<ProcessProgressJob> StartJob(int projectId, int totalSubs, string serializedData = null)
        {
            var job = new ProcessProgressJob
            {
                ProjectId = projectId,
                TotalSubprocesses = totalSubs,
                SerializedData = serializedData,
                StartTime = DateTime.UtcNow
            };

            var result = await MergeJob(job).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Loads the jobs, then fetches all their progress rows in one query rather than one per
        /// job, and hands each row to its owning job through a dictionary keyed by job Id. Jobs
        /// without progress rows are left with Processes unset by this method.
        /// </summary>
        public async Task<IEnumerable<ProcessProgressJob>> GetJobs(int projectId)
        {
            var sql = BuildGetJobSql("ProjectId = @projectId");

            var jobs = await GetJobs(sql, new { projectId }).ConfigureAwait(false);

            // batch fetch all of the processes (there can be multiples)
            var jobIds = jobs.Select(j => j.Id);

            var jobMap = new Dictionary<Guid, ProcessProgressJob>();

            jobs.ToList().ForEach(j => { jobMap.Add(j.Id, j); });

            // Dapper expands the jobIds sequence into one parameter per id inside the IN list.
            sql = BuildGetProcessSql("JobId IN @jobIds");

            var processes = await GetProcesses(sql, new { jobIds }).ConfigureAwait(false);

            processes.ToList().ForEach(p=>
            {
                ProcessProgressJob progressJob = null;

                // Rows whose JobId matches no loaded job are skipped.
                if (jobMap.TryGetValue(p.JobId, out progressJob))
                {
                    progressJob.Processes ??= new List<ProcessProgress>();

                    (progressJob.Processes as List<ProcessProgress>).Add(p);
                }
            });

            return jobs;
        }

        /// <summary>
        /// Returns null for an unknown id; otherwise attaches all of the job's progress rows.
        /// </summary>
        public async Task<ProcessProgressJob> GetJob(Guid id)
        {
            var sql = BuildGetJobSql("Id = @id");

            var job = await GetFirstJob(sql, new { id }).ConfigureAwait(false);

            if (job != null)
            {
                sql = BuildGetProcessSql("JobId = @id");

                var processes = await GetProcesses(sql, new { id }).ConfigureAwait(false);

                job.Processes = processes;
            }

            return job;
        }

        /// <summary>
        /// Sets only the UTC EndTime and leaves progress rows alone; once set, the job is purged
        /// after its last progress row is removed.
        /// </summary>
        public async Task CompleteJob(Guid id)
        {
            var sql = "UPDATE J SET EndTime = @endTime FROM [dbo].[ProcessProgressJob] J WHERE J.Id = @id";

            await Connection.ExecuteAsync(sql, new 
            { 
                id = id,
                endTime = DateTime.UtcNow
            }).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ProcessProgress>> GetJobProgress(Guid jobId)
        {
            var sql = BuildGetProcessSql("JobId = @jobId");

            var result = await GetProcesses(sql, new { jobId }).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Runs the purge, then throws for an unknown jobId before inserting. The new row starts at
        /// Value 0 of a 0 to maxValue range with Status 'Started', and its default Id makes Merge
        /// insert it.
        /// </summary>
        public async Task<ProcessProgress> StartProgress(Guid jobId, int taskId, string processType, int maxValue, int pollingIntervalSeconds = 20)
        {
            await RemoveExpiredProgress(NumDaysToRetainProcesses).ConfigureAwait(false);

            var jobExists = await DoesJobExist(jobId).ConfigureAwait(false);

            if (!jobExists)
            {
                throw new Exception($"Missing parent job {jobId}");
            }

            var progress = new ProcessProgress
            {
                JobId = jobId,
                TaskId = taskId,
                ProcessType = processType,
                Value = 0,
                Minimum = 0,
                Maximum = maxValue,
                StartTime = DateTime.UtcNow,
                Status = "Started",
                PollingIntervalSeconds = pollingIntervalSeconds
            };

            var result = await Merge(progress).ConfigureAwait(false);

            return result;
        }

        public async Task<ProcessProgress> GetProgress(Guid id)
        {
            var sql = BuildGetProcessSql("Id = @id");

            var result = await GetFirstProcess(sql, new { id });

            return result;
        }

        /// <summary>
        /// Only Id, Status and Value are filled, so Merge's matched branch changes just Status and
        /// Value on the existing row.
        /// </summary>
        public async Task UpdateProgress(Guid id, string status, int value)
        {
            await RemoveExpiredProgress(NumDaysToRetainProcesses).ConfigureAwait(false);

            var progress = new ProcessProgress
            {
                Id = id,
                Status = status,
                Value = value
            };

            await Merge(progress).ConfigureAwait(false);
        }

        /// <summary>
        /// Records 'Failed', the UTC end time and the error text, and keeps the value reached so
        /// far.
        /// </summary>
        public async Task FailProgress(Guid id, string error)
        {
            var sql = "UPDATE P SET Status = 'Failed', EndTime = @endTime, Error = @error FROM [dbo].[ProcessProgress] P WHERE P.Id = @id";

            await Connection.ExecuteAsync(sql, new {  id = id, endTime = DateTime.UtcNow, error = error }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets Value to the row's own Maximum so a completed row reads as full; for example, a 0
        /// to 50 row ends at 50.
        /// </summary>
        public async Task CompleteProgress(Guid id)
        {
            var sql = "UPDATE P SET Status = 'Complete', Value = P.Maximum, EndTime = @endTime FROM [dbo].[ProcessProgress] P WHERE P.Id = @id";

            await Connection.ExecuteAsync(sql, new {  id = id, endTime = DateTime.UtcNow }).ConfigureAwait(false);
        }

        /// <summary>
        /// HOLDLOCK keeps the key range locked so concurrent calls with the same Id cannot both
        /// insert. A matched Id only updates EndTime; otherwise a job is inserted without an Id,
        /// and OUTPUT returns the stored row for First to read.
        /// </summary>
        private async Task<ProcessProgressJob> MergeJob(ProcessProgressJob job)
        {
            var sql = @"
                    MERGE INTO [dbo].[ProcessProgressJob] WITH (HOLDLOCK) as Target
                    USING (SELECT @id as Id) as Source
                    ON Target.Id = Source.Id

                    WHEN MATCHED THEN
                        UPDATE set Target.EndTime = @endTime

                    WHEN NOT MATCHED by Target THEN
                        INSERT (ProjectId, TotalSubprocesses, StartTime, SerializedData)
                        VALUES (@projectId, @totalSubprocesses, @startTime, @serializedData)

                    OUTPUT inserted.*;";

            var inserted = await Connection.QueryAsync<ProcessProgressJob>(sql, job).ConfigureAwait(false);

            return inserted.First();
        }

        /// <summary>
        /// Same upsert as MergeJob, for progress rows: matched rows take the new Status and Value,
        /// unmatched rows are inserted with every tracking column, and OUTPUT returns the stored
        /// row.
        /// </summary>
        private async Task<ProcessProgress> Merge(ProcessProgress progress)
        {
            var sql = @"
                MERGE INTO [dbo].[ProcessProgress] WITH (HOLDLOCK) as Target
                USING (SELECT @id as Id) as Source
                ON Target.Id = Source.Id

                WHEN MATCHED THEN
	                UPDATE set Target.Status = @status,
			                   Target.Value = @value

                WHEN NOT MATCHED by Target THEN 
	                INSERT ([JobId], [TaskId], [ProcessType], [Status], [Value], [Minimum], [Maximum], [StartTime], [PollingIntervalSeconds])
	                VALUES (@jobId, @taskId, @processType, @status, @value, @minimum, @maximum, @startTime, @pollingIntervalSeconds)

                OUTPUT inserted.*;";

            var inserted = await Connection.QueryAsync<ProcessProgress>(sql, progress).ConfigureAwait(false);

             return inserted.First();
        }

        /// <summary>
        /// DATEDIFF counts day boundaries from EndTime to now, so with numDays 2 a row that ended
        /// three calendar days ago is deleted and one from two days ago is kept. Running rows have
        /// a NULL EndTime, which makes DATEDIFF NULL, so they are not deleted.
        /// </summary>
        private async Task RemoveExpiredProgress(int numDays)
        {
            var sql = "DELETE FROM [dbo].[ProcessProgress] WHERE DATEDIFF(day, EndTime, getDate()) > @numDays";

            await Connection.ExecuteAsync(sql, new { numDays = numDays }).ConfigureAwait(false);

            // delete any jobs that have an end time, but no children
            sql = "DELETE J FROM [dbo].[ProcessProgressJob] J WHERE EndTime IS NOT NULL AND (SELECT COUNT(Id) FROM ProcessProgress WHERE JobId = J.Id) = 0";

            await Connection.ExecuteAsync(sql, new { numDays = numDays }).ConfigureAwait(false);
        }

        /// <summary>
        /// A null or empty clause yields the whole-table SELECT; the clause is appended as given,
        /// so callers pass fixed text and bind values as parameters.
        /// </summary>
        private string BuildGetJobSql(string whereClause = null)
        {
            var where = "";

            if (!string.IsNullOrEmpty(whereClause))
            {
                where = "WHERE " + whereClause;
            }

            return "SELECT * FROM [dbo].[ProcessProgressJob] " + where;
        }

        private string BuildGetProcessSql(string whereClause = null)
        {
            var where = "";

            if (!string.IsNullOrEmpty(whereClause))
            {
                where = "WHERE " + whereClause;
            }

            return "SELECT * FROM [dbo].[ProcessProgress] " + where;
        }

        private async Task<bool> DoesJobExist(Guid jobId)
        {
            var sql = BuildGetJobSql("Id = @jobId");

            var result = await Connection.QueryAsync<ProcessProgressJob>(sql, new { jobId = jobId }).ConfigureAwait(false);

            return result.FirstOrDefault() != null;
        }

        private async Task<IEnumerable<ProcessProgressJob>> GetJobs(string sql, object args)
        {
            return await Get<ProcessProgressJob>(sql, args).ConfigureAwait(false);
        }

        private async Task<ProcessProgressJob> GetFirstJob(string sql, object args)
        {
            return await GetFirst<ProcessProgressJob>(sql, args).ConfigureAwait(false);
        }

        private async Task<IEnumerable<ProcessProgress>> GetProcesses(string sql, object args)
        {
            return await Get<ProcessProgress>(sql, args).ConfigureAwait(false);
        }

        private async Task<ProcessProgress> GetFirstProcess(string sql, object args)
        {
            return await GetFirst<ProcessProgress>(sql, args).ConfigureAwait(false);
        }

        /// <summary>
        /// All reads go through Get and GetFirst; GetFirst returns the type's default, null for
        /// these classes, when no row matches.
        /// </summary>
        private async Task<IEnumerable<T>> Get<T>(string sql, object args)
        {
            return await Connection.QueryAsync<T>(sql, args).ConfigureAwait(false);
        }

        private async Task<T> GetFirst<T>(string sql, object args)
        {
            return await Connection.QueryFirstOrDefaultAsync<T>(sql, args).ConfigureAwait(false);
        }
    }
}
