/*
 * Acts as the inventory, geometry, sheet and desktop publishing back end by staging parts on local
 * disk, uploading merged results through the graphics storage service, and handing long
 * conversions to Hangfire jobs that it then polls. Inventory and geometry follow a
 * part-then-finalize order: the Process…PartAsync methods write working files keyed by the model
 * version Guid, the Finalize methods read those files back and upload them, and the Abort methods
 * delete them. Desktop publishing enqueues one job and waits in WaitForJobCompletion until it
 * succeeds, is deleted, or two hours pass. Sheet finalization instead watches marker files in the
 * working folder's tmp/jobs directory, each naming a Hangfire job, collects the idmap and sheets
 * files those jobs produce, and uploads the combined mapping and sheet names once no markers
 * remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Assemble.Common;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Graphics;
using Assemble.Domain.Entities.Tenant;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Jobs;
using Assemble.Jobs.DesktopPublish;
using Assemble.Jobs.Geometry;
using Assemble.Jobs.Inventory;
using Assemble.Public.Data.Geometry;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using FenleNo.Persistence;
using FenleNo.Visualization;
using Hangfire;
using Hangfire.States;
using Hangfire.Storage.Monitoring;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FenleNo.Publishing
{
    /// <summary>
    /// Holds no per-publish fields; all working state lives on disk or in storage, located by the
    /// organization id and model version passed to each call.
    /// </summary>
    public class JobsPublishService : IPublishInventoryService, IPublishGeometryService, 
        IPublishSheetsService,
        IDesktopPublishService
    {
        /// <summary>
        /// Supplies every storage path and performs all uploads, downloads and resource
        /// registrations used below.
        /// </summary>
        private readonly IGraphicsStorageService _graphicsStorageService;
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        /// <summary>
        /// Marker files in the jobs directory are named with this prefix followed by a sheet name,
        /// and the part after the prefix selects which idmap and sheets files to download.
        /// </summary>
        private const string SHEETPROCESSING_PREFIX = "SHEET_PROCESSING_";
        /// <summary>
        /// Stripped from sheet names read out of .sheets files, so 'Sheet: Level 1' is stored as
        /// 'Level 1'.
        /// </summary>
        private const string SHEET_NAME_PREFIX = "Sheet:";

        public JobsPublishService(IGraphicsStorageService graphicsStorageService)
        {
            _graphicsStorageService = graphicsStorageService;
        }

        /// <summary>
        /// Builds one parameter object carrying both the inventory-load and AGZ-conversion
        /// settings, with source and target folders taken from the storage service for this
        /// organization and model version, then enqueues it and waits for it; the method throws
        /// when the job is deleted or the two-hour limit passes.
        /// </summary>
        public async Task ProcessDesktopPublishAsync(Guid progressJobId, int organizationId, ModelVersion modelVersion, AppTenant tenant, string HubserviceUrl, string modelName, string userEmail, int userProfileId, CancellationToken cancellation)
        {
            var desktopPublishParameters = new DesktopPublishParameters
            {
                JobId = progressJobId,
                OrgId = organizationId,
                AssembleModelName = modelName,
                AssembleApiHost = $"https://{tenant.Domain}",
                AssembleProjectId = modelVersion.ProjectId,
                AssembleUserEmail = userEmail,
                AssembleProfileId = userProfileId,
                Tenant = tenant.Name,
                ConnectionString = tenant.ConnectionString,
                HubserviceUrl = HubserviceUrl,
                LoadInventoryParameters = new LoadInventoryParameters()
                {
                    S3Container = "assets",
                    S3SourceFolder = _graphicsStorageService.GetInventoryStorageSourcePath(organizationId, modelVersion),
                    OrganizationId = organizationId,
                    ModelId = modelVersion.ModelId,
                    ModelVersionGuid = modelVersion.Guid,
                    ConnectionString = tenant.ConnectionString,
                    Tenant = tenant.Name,
                    HubserviceUrl = HubserviceUrl
                },
                ConvertAgzParameters = new ConvertAgzParameters
                {
                    S3Container = "assets",
                    S3SourceFolder = _graphicsStorageService.GetGeometryStorageSourcePath(organizationId, modelVersion),
                    S3TargetFolder = _graphicsStorageService.GetGeometryStorageTargetPath(organizationId, modelVersion),
                    ModelVersionId = modelVersion.Id,
                    ModelVersionGuid = modelVersion.Guid,
                    ModelDatasource = modelVersion.ModelDatasource.ToString(),
                    Tenant = tenant.Name,
                }
            };

            // Get Hangfire client and enqueue the desktop publish job
            var client = new BackgroundJobClient();

            // Queues on desktop_publish through a client bound to Hangfire's current job storage,
            // the same storage the wait loop reads; the call is captured as an expression, so
            // desktopPublishParameters is serialized into the job rather than run here.
            var jobId = client.Create<IDesktopPublishJob>(
                j => j.ExecuteAsync(desktopPublishParameters, null),
                new EnqueuedState("desktop_publish"));

            Logger.LogInformation($"Job {jobId} started for desktop publish (mv={modelVersion.Guid})");
            await WaitForJobCompletion(jobId, modelVersion, cancellation);
        }

        /// <summary>
        /// Each call writes one named batch of objects to the local working area for this model
        /// version; nothing is uploaded until FinalizeInventoryAsync, and the returned task is
        /// already complete because the write is synchronous.
        /// </summary>
        public Task ProcessInventoryPartAsync(int organizationId, ModelVersion modelVersion, string name, IEnumerable<AssembleObject> assembleObjects, PerformanceTimer timer, CancellationToken cancellation)
        {
            AssembleObjectXmlHelper.SaveInventory(modelVersion.Guid, assembleObjects, name);
            return Task.CompletedTask;
        }

        /// <summary>
        /// AbortGeometry makes the identical call for the same Guid.
        /// </summary>
        public Task AbortInventory(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
        {
            // Remove the working files -- Start Over
            AssembleObjectXmlHelper.DeleteAssembleObjects(modelVersion.Guid);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads back all parts saved for this model version, rewrites them as one XML document and
        /// uploads it as Inventory.xml, timing the whole step under 'Upload Inventory'.
        /// </summary>
        public async Task FinalizeInventoryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
        {
            using (timer.Time("Upload Inventory"))
            {
                var source = AssembleObjectXmlHelper.LoadInventory(AssembleObjectXmlHelper.GetModelVersionDirectory(modelVersion.Guid));
                var inventory = source.ToList();

                using (var inventoryIn = new MemoryStream())
                {
                    AssembleObjectXmlHelper.SaveAssembleObjects(inventoryIn, inventory); 
                    // Wraps the first Length bytes of the serialization buffer in a new stream
                    // positioned at zero, so the upload starts at the beginning; GetBuffer alone
                    // can include unused capacity past Length.
                    using (var inventoryOut = new MemoryStream(inventoryIn.GetBuffer(), 0, (int)inventoryIn.Length))
                    {
                        await _graphicsStorageService.UploadInventorySourceAsync(inventoryOut, "Inventory.xml", organizationId, modelVersion, cancellation);
                    }
                }
            }
        }

        /// <summary>
        /// Polls Hangfire every five seconds for the job's newest state, ordered by CreatedAt.
        /// Succeeded ends the wait; Deleted throws with the ExceptionDetails of the latest Failed
        /// entry, or the Deleted state's reason when none exists; any other newest state, Failed
        /// included, keeps polling. The caller's token is linked with a 120-minute timer, and a
        /// timeout is reported as TimeoutException after the loop.
        /// </summary>
        private static async Task WaitForJobCompletion(string jobId, ModelVersion modelVersion, CancellationToken cancellation)
        {
            Logger.LogInformation($"Finalizing Geometry: {modelVersion.Guid}");

            // set 2 hour timeout
            var jobProcessTimeout = TimeSpan.FromMinutes(120);
            var timeoutTokenSource = new CancellationTokenSource(jobProcessTimeout);
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutTokenSource.Token);
            // From here on the linked token is used, so either the caller's cancellation or the
            // timer stops the loop and the delay.
            cancellation = cancellationSource.Token;

            const int SLEEP_MILLISECONDS = 5000;
            var monitor = JobStorage.Current.GetMonitoringApi();

            while(!cancellation.IsCancellationRequested)
            {
                var job = monitor.JobDetails(jobId);
                if (job == null)
                {
                    Logger.LogWarning($"Job {jobId} has null details (mv={modelVersion.Guid})");
                    // Returns to the loop head at once, without the five-second delay.
                    continue;
                }

                var history = job.History.OrderByDescending(h => h.CreatedAt).ToList();
                var lastState = history.FirstOrDefault();
                if (lastState == null)
                {
                    Logger.LogWarning($"Job {jobId} has null last state (mv={modelVersion.Guid})");
                    continue;
                }

                // Checked again after the storage round trip so a cancellation that arrived
                // meanwhile does not report a final state.
                if (cancellation.IsCancellationRequested)
                    break;

                if (lastState.StateName == SucceededState.StateName)
                {
                    Logger.LogInformation($"Job Succeeded: {jobId} (mv={modelVersion.Guid})");
                    break;
                }

                if (lastState.StateName == DeletedState.StateName)
                {
                    // History is newest first, so this picks the most recent failure before the
                    // deletion.
                    var details = history.FirstOrDefault(s => s.StateName == FailedState.StateName);
                    string exceptionDetails = null;
                    // exceptionDetails stays null when there is no Failed entry or it lacks that
                    // key, and the message then falls back to the Deleted state's reason.
                    details?.Data.TryGetValue("ExceptionDetails", out exceptionDetails);
                    var errorDetail = $"Job {jobId}: {exceptionDetails ?? lastState.Reason}";
                    Logger.LogError($"Job {jobId} Failed: {errorDetail} (mv={modelVersion.Guid})");
                    throw new Exception($"Save Inventory failure:\r\n{errorDetail}");
                }
                // Cancellation during this delay raises an OperationCanceledException out of the
                // method instead of reaching the timeout check.
                await Task.Delay(SLEEP_MILLISECONDS, cancellation);
            }

            // Only the timer is tested here: when the loop ended because the caller's token was
            // seen at the loop head, the method returns normally.
            if (timeoutTokenSource.Token.IsCancellationRequested)
            {
                Logger.LogWarning($"Geometry conversion job timeout exceeded: {jobProcessTimeout} (mv={modelVersion.Guid})");
                throw new TimeoutException($"Timed out processing geometry for model version '{modelVersion.Guid}'");
            }
        }

        /// <summary>
        /// Null or empty part lists are skipped, so no file is written for that name.
        /// </summary>
        public Task ProcessGeometryPartAsync(int organizationId, ModelVersion modelVersion, string name, List<GeometryDefinition> geometry, PerformanceTimer timer, CancellationToken cancellation)
        {
            if (geometry != null && geometry.Any())
            {
                AssembleObjectXmlHelper.SaveGeometry(modelVersion.Guid, geometry, name);
            }
            return Task.CompletedTask;
        }

        public Task AbortGeometry(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
        {
            // Remove the working files -- Start Over
            AssembleObjectXmlHelper.DeleteAssembleObjects(modelVersion.Guid);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Uploads the merged AGZ built from the saved parts as geometry.agz; when no merged file
        /// exists, nothing is uploaded and no error is raised.
        /// </summary>
        public async Task FinalizeGeometryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
        {
            using (timer.Time("Upload Geometry"))
            {
                var mergedGeometryFile = AssembleObjectXmlHelper.GetMergedGeometryFile(modelVersion.Guid);

                if (mergedGeometryFile != null && mergedGeometryFile.Exists)
                {
                    using (var geometryOut = new MemoryStream())
                    {
                        using (var aFile = new FileStream(mergedGeometryFile.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            // Reading the whole file into memory releases the file handle before
                            // the upload begins.
                            await aFile.CopyToAsync(geometryOut);
                        }

                        // The copied stream is rewound to the start before it is passed for
                        // upload.
                        geometryOut.Seek(0, SeekOrigin.Begin);
                        await _graphicsStorageService.UploadGeometrySourceAsync(geometryOut, "geometry.agz", organizationId, 
                            modelVersion, cancellation);
                    }
                }
            }
        }


        /// <summary>
        /// Registers the converted geometry resources and the sheet file mapping, if present
        /// </summary>
        /// <param name="organizationId"></param>
        /// <param name="modelVersion"></param>
        /// <param name="timer"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        public async Task FinalizeGeometryPostAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
        {
            // register the agz, streaming and desktop geometry resources
            var sourcePath = _graphicsStorageService.GetGeometryStorageSourcePath(organizationId, modelVersion);
            var targetPath = _graphicsStorageService.GetGeometryStorageTargetPath(organizationId, modelVersion);
            // source and s3AgzPath are the same string, '<sourcePath>/<guid>.agz'; the metadata
            // read from that AGZ is attached to all three resources registered below.
            var source = sourcePath + "/" + modelVersion.Guid + ".agz";
            var metadataDoc = await _graphicsStorageService.TryDownloadGeometryMetadata(source, cancellation);

            // Streaming (.scz) and desktop (.hsf) outputs live under the target path, while the
            // AGZ stays under the source path.
            var streaming = $"{targetPath}/{modelVersion.Guid}.scz";
            var s3AgzPath = $"{sourcePath}/{modelVersion.Guid}.agz";
            var s3HsfPath = $"{targetPath}/{modelVersion.Guid}.hsf";

            await _graphicsStorageService.SetStreamingGeometryResource(modelVersion, streaming, metadataDoc, cancellation);
            await _graphicsStorageService.SetAssembleGeometryResource(s3AgzPath, metadataDoc, cancellation);
            await _graphicsStorageService.SetDesktopGeometryResource(s3HsfPath, metadataDoc, cancellation);

            // sheet files may not be present
            try
            {
                Dictionary<string, string> sheetFilenameMapping = null;

                // Points at 2d/sheetfiles.json for this model version, read below as
                // gzip-compressed JSON mapping strings to strings.
                var sheetFilesPath = _graphicsStorageService.GetPath(organizationId, modelVersion, "2d", "sheetfiles.json");

                using (var input = await _graphicsStorageService.DownloadBinaryResourceAsync(sheetFilesPath, cancellation))
                using (var gz = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    await gz.CopyToAsync(output, 16536, cancellation);

                    // The buffer may be longer than the data, so only output.Length bytes are
                    // decoded.
                    var buffer = output.GetBuffer();
                    sheetFilenameMapping =
                            JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(buffer, 0, (int)output.Length));
                }

                // A JSON literal null deserializes to null and is skipped.
                if (sheetFilenameMapping != null)
                {
                    _graphicsStorageService.SaveSheetsWithMapping(sheetFilenameMapping, organizationId, modelVersion);
                }
            }
            catch (Exception ex)
            {
                // Any failure here, a missing file, bad gzip or bad JSON included, is logged at
                // information level and swallowed, after the three registrations above have
                // already completed.
                Logger.LogInformation(ex, "No sheet files were processed");
            }
        }

        /// <summary>
        /// Sheet conversion is not started here; sheets are handled by FinalizeSheetsAsync, which
        /// waits on jobs whose marker files are already in the jobs directory.
        /// </summary>
        public Task ProcessSheetsAsync(int organizationId, ModelVersion modelVersion, List<AttachmentDto> attachments, string workingFolder, CancellationToken cancellation)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Times the whole sheet wait under 'Sheets' and logs completion only when the private
        /// overload returns without throwing.
        /// </summary>
        public async Task FinalizeSheetsAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
        {
            // Get the working folder
            var workingFolder = AssembleObjectXmlHelper.GetWorkingDirectory(modelVersion.Guid);

            using (timer.Time($"Sheets"))
            {
                await FinalizeSheetsAsync(organizationId, modelVersion, workingFolder, cancellation);
            }

            Logger.LogTrace("Completed Publishing Sheets");
        }

        /// <summary>
        /// Loops every five seconds over the marker files. For each marker it reads the job id and
        /// checks the job's newest state: Succeeded downloads that sheet's idmap and sheets files
        /// and deletes the marker; Deleted records the failure and deletes the marker; anything
        /// else leaves the marker for the next pass. When no markers remain it uploads the combined
        /// id mapping and saves the sheet names, then throws if any job failed.
        /// </summary>
        private async Task FinalizeSheetsAsync(int organizationId, ModelVersion modelVersion, string workingFolder, CancellationToken cancellation)
        {
            // Get the sheets, if any
            try
            {
                Logger.LogInformation($"Finalizing Sheets: {modelVersion.Guid}");

                var timeout = TimeSpan.FromMinutes(120);
                var timeoutTokenSource = new CancellationTokenSource(timeout);
                var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutTokenSource.Token);
                // The linked token drives both the loop and Task.Delay, so the 120-minute timer
                // and the caller can each stop it.
                cancellation = cancellationSource.Token;

                // Collects one 'Job id: reason' line per deleted job; they are reported only after
                // every marker is gone, so the successful sheets are still uploaded and saved
                // first.
                var jobIdsNotCompleted = new List<string>();
                var monitor = JobStorage.Current.GetMonitoringApi();

                while (!cancellation.IsCancellationRequested)
                {
                    // GetJobsDirectory creates tmp/jobs if absent, so a new working folder yields
                    // zero markers and finishes at once with an empty mapping.
                    var markers = Directory.GetFiles(GetJobsDirectory(workingFolder).FullName, SHEETPROCESSING_PREFIX + "*");
                    if (markers.Length == 0)
                    {
                        Logger.LogInformation($"All sheet conversion jobs completed (mv={modelVersion.Guid})");

                        // Once all jobs have completed
                        var dbInfo = new ModelVersionSheetsInfo();

                        // Read in the scz file names
                        GetSczFilenames(dbInfo, workingFolder, cancellation);

                        // Upload the mapping file
                        Logger.LogInformation($"Upload mapping file (mv={modelVersion.Guid})");

                        // Runs only after every job's files were downloaded, because it reads all
                        // .idmap files in the jobs directory.
                        await UploadIdMapping(organizationId, modelVersion, workingFolder, cancellation);

                        // Send the sheet info to the DB
                        Logger.LogInformation($"Save scz file sheet info to db (mv={modelVersion.Guid})");

                        // SczFileStrings maps sheet display name to scz file name, for example
                        // 'Level 1' to '142529995.scz'.
                        _graphicsStorageService.SaveSheets(dbInfo.SczFileStrings, organizationId, modelVersion);

                        Logger.LogInformation($"Sheets metadata complete (mv={modelVersion.Guid})");
                        break;
                    }

                    foreach (var markerfile in markers)
                    {
                        // The marker's first line holds the Hangfire job id; surrounding
                        // whitespace is trimmed before lookup.
                        var jobId = LoadMarkerFile(markerfile).Trim();

                        var job = monitor.JobDetails(jobId);
                        if (job == null)
                        {
                            Logger.LogWarning($"Job {jobId} has null details (mv={modelVersion.Guid})");
                            continue;
                        }

                        var history = job.History.OrderByDescending(h => h.CreatedAt).ToList();
                        var lastState = history.FirstOrDefault();
                        if (lastState == null)
                        {
                            Logger.LogWarning($"Job {jobId} has null last state (mv={modelVersion.Guid})");
                            continue;
                        }

                        // Leaves only the foreach; the while condition then ends the outer loop.
                        if (cancellation.IsCancellationRequested)
                            break;

                        if (lastState.StateName == SucceededState.StateName)
                        {
                            Logger.LogInformation($"Job Succeeded: {jobId} (mv={modelVersion.Guid})");
                            // Download the *.idmap and *.sheets & write out locally
                            await DownloadSheetMetadata(organizationId, modelVersion, workingFolder, markerfile, cancellation);

                            // Delete the marker file
                            File.Delete(markerfile);
                            Logger.LogInformation($"Job {jobId} file deleted (mv={modelVersion.Guid})");
                        }
                        else if (lastState.StateName == DeletedState.StateName)
                        {
                            // Newest-first history means the most recent Failed entry supplies the
                            // details.
                            var details = history.FirstOrDefault(s => s.StateName == FailedState.StateName);
                            string exceptionDetails = null;
                            details?.Data.TryGetValue("ExceptionDetails", out exceptionDetails);
                            // The stored line falls back to the deletion reason, while the log
                            // below prints only exceptionDetails, which may be null.
                            jobIdsNotCompleted.Add("Job " + jobId + ": " + (exceptionDetails ?? lastState.Reason));
                            Logger.LogError($"Job {jobId} Failed: {exceptionDetails} (mv={modelVersion.Guid})");

                            // Delete the marker file
                            File.Delete(markerfile);
                            Logger.LogInformation($"Job {jobId} file deleted (mv={modelVersion.Guid})");
                        }
                        else
                        {
                            // The last state in history is not handled
                            var states = string.Join(",", history.Select(s => s.StateName));
                            // Processing, enqueued and failed-but-not-deleted jobs land here and
                            // are checked again on the next pass; states are listed newest first.
                            Logger.LogWarning($"Job {jobId} has unhandled last state '{states}' (mv={modelVersion.Guid})");
                        }
                    }
                    // Cancellation during this delay throws, and the catch below wraps it like any
                    // other error.
                    await Task.Delay(5000, cancellation);
                }

                Logger.LogInformation($"Sheets processed, {jobIdsNotCompleted.Count} job failures (mv={modelVersion.Guid})");
                // Failures are checked before the timeout, so a run that both timed out and saw
                // deleted jobs reports the failures.
                if (jobIdsNotCompleted.Count > 0)
                    throw new Exception("Sheet conversion failure:\r\n" + string.Join("\r\n", jobIdsNotCompleted));

                // Pending markers can remain only when a token fired; if the caller's token ended
                // the loop at its head and no job failed, the method returns without an exception.
                if (timeoutTokenSource.Token.IsCancellationRequested)
                {
                    Logger.LogWarning($"Sheets conversion jobs timeout exceeded: {timeout} (mv={modelVersion.Guid})");
                    throw new TimeoutException($"Timed out processing sheets for model version '{modelVersion.Guid}'");
                }
            }
            catch (Exception ex)
            {
                string exceptionmessage = $"Exception caught during FinalizeSheetsAsync(): modelVersion={modelVersion.Guid}";
                Logger.LogError(ex, exceptionmessage);
                // Every error, the failure and timeout exceptions above included, surfaces as
                // InvalidOperationException with the original as inner exception.
                throw new InvalidOperationException(exceptionmessage, ex);
            }
        }

        /// <summary>
        /// Returns workingFolder/tmp/jobs, creating it on first use so file enumeration never fails
        /// for a missing directory.
        /// </summary>
        private static DirectoryInfo GetJobsDirectory(string workingFolder)
        {
            var jobsFolder = Path.Combine(workingFolder, "tmp", "jobs");
            var dirInfo = new DirectoryInfo(jobsFolder);
            if (!dirInfo.Exists)
            {
                Directory.CreateDirectory(dirInfo.FullName);
            }
            return dirInfo;
        }

        /// <summary>
        /// Only the first line is read; anything after it is ignored.
        /// </summary>
        private static string LoadMarkerFile(string path)
        {
            using (var input = new StreamReader(path))
            {
                return input.ReadLine();
            }
        }


        /// <summary>
        /// Merges every .idmap file into one JSON object keyed by scz file name, gzips it and
        /// uploads it with the sheets metadata. Lines without a colon start a new section named by
        /// that line, and 'source:node' lines fill the current section, a later duplicate source id
        /// replacing the earlier value. Lines before the first header go into a map that is never
        /// added to the result.
        /// </summary>
        private async Task UploadIdMapping(int organizationId, ModelVersion modelVersion, string workingFolder, CancellationToken cancellation)
        {
            // Post the idmap file:
            // {
            //     "142529995.scz": {
            //         "225090648": 225090648,
            //         "225090655": 225090655
            //     },
            // }

            var mapping = new Dictionary<string, Dictionary<long, long>>();
            var jobsDir = GetJobsDirectory(workingFolder);
            foreach (var file in Directory.EnumerateFiles(jobsDir.FullName, "*.idmap"))
            {
                using (var input = new StreamReader(file))
                {
                    var map = new Dictionary<long, long>();
                    while (!input.EndOfStream)
                    {
                        var line = input.ReadLine();
                        if (line == null) break;
                        line = line.Trim();

                        // A line such as '225090648:225090655' gives sourceId 225090648 and nodeId
                        // 225090655; more than one colon throws, and non-numeric parts make
                        // long.Parse throw.
                        if (line.Contains(":"))
                        {
                            var split = line.Split(':');
                            if (split.Length != 2)
                                throw new InvalidOperationException("Unable to parse SourceId:NodeId line: " + line + "  file: " + file);

                            long sourceId = long.Parse(split[0]);
                            long nodeId = long.Parse(split[1]);
                            map[sourceId] = nodeId;
                        }
                        else if (line != string.Empty)
                        {
                            // A header seen again, even in another file, replaces that section's
                            // earlier entries.
                            map = new Dictionary<long, long>();
                            mapping[line] = map;
                        }
                    }
                }
            }

            var json = JsonConvert.SerializeObject(mapping, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

            var info = new SheetsMetadata(organizationId, modelVersion);
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so ms survives disposal of the GZipStream; disposing it first
                // writes the gzip footer, and only then is ms rewound for upload.
                using (var deflate = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    var buffer = Encoding.UTF8.GetBytes(json);
                    deflate.Write(buffer, 0, buffer.Length);    
                }
                ms.Seek(0, SeekOrigin.Begin);

                await _graphicsStorageService.UploadSheetsMappingAsync(ms, organizationId, modelVersion, info, cancellation);
            }
        }

        /// <summary>
        /// Reads each .sheets file as pairs of lines, an id then a sheet name, and records the name
        /// against the id plus '.scz'; '142529995' followed by 'Sheet: Level 1' gives 'Level 1'
        /// mapped to '142529995.scz'. A trailing id with no name line is dropped, and a repeated
        /// name keeps the value read last.
        /// </summary>
        private static void GetSczFilenames(ModelVersionSheetsInfo dbInfo, string workingFolder, CancellationToken cancellation)
        {
            var jobsDir = GetJobsDirectory(workingFolder);
            foreach (var file in Directory.EnumerateFiles(jobsDir.FullName, "*.sheets"))
            {
                using (var input = new StreamReader(file))
                {
                    while (!input.EndOfStream)
                    {
                        var idStr = input.ReadLine();
                        var name = input.ReadLine();

                        if (name != null)
                        {
                            if (name.StartsWith(SHEET_NAME_PREFIX))
                            {
                                name = name.Substring(SHEET_NAME_PREFIX.Length).Trim();
                            }

                            dbInfo.SczFileStrings[name] = idStr + ".scz";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a marker path into the sheet name and copies that sheet's two result files from
        /// the storage 'source/' folder into the local jobs directory, replacing earlier copies.
        /// For a marker named 'SHEET_PROCESSING_A1' it fetches 'A1.dwfx.idmap' and
        /// 'A1.dwfx.sheets'.
        /// </summary>
        private async Task DownloadSheetMetadata(int organizationId, ModelVersion modelVersion, string workingFolder,
            string markerfile, CancellationToken cancellation)
        {
            // get the idmap and sheet files
            var name = Path.GetFileNameWithoutExtension(markerfile).Substring(SHEETPROCESSING_PREFIX.Length);
            var s3BasePath = _graphicsStorageService.GetPath(organizationId, modelVersion);
            // the file name must have the .dwfx extension since the nodesets for the deepsearch are built on the
            // source file name with the extension - so Sheet.dwfx.idmap
            var idmapName = name + ".dwfx.idmap";
            var sheetName = name + ".dwfx.sheets";

            var jobsDirectory = GetJobsDirectory(workingFolder);
            using (var input = await _graphicsStorageService.DownloadBinaryResourceAsync(s3BasePath + "source/" + idmapName, cancellation))
            using (var output = new FileStream(Path.Combine(jobsDirectory.FullName, idmapName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                await input.CopyToAsync(output, 16536, cancellation);
            }
                
            using (var input = await _graphicsStorageService.DownloadBinaryResourceAsync(s3BasePath + "source/" + sheetName, cancellation))
            using (var output = new FileStream(Path.Combine(jobsDirectory.FullName, sheetName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                await input.CopyToAsync(output, 16536, cancellation);
            }
        }
    }
}
