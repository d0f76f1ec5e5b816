/*
 * Stores and reads links between drive files and document instances in two SQL tables, all through
 * Dapper on one injected connection. DriveLinksFiles holds one row per FileId, and DriveLinks
 * holds one row per linked file and instance. In memory a DriveLinksInfo carries deduplicated
 * Files and Instances lists plus Links, which are pairs of indexes into those lists. The save and
 * delete methods turn each pair back into a row, and the load methods rebuild the lists from rows.
 * Writes are chunked at 1000 by Batch, and every save or delete ends with a query that removes
 * file rows no link references in any project; most operations come as a blocking and an awaited
 * pair with the same SQL, each logging and rethrowing failures, while DriveLinkLookup compares a
 * current and a new DriveLinksInfo in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using Dapper;

using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Every method works on the shared _connection. The save methods open a transaction on it and
    /// pass it to each statement; the other methods run their statements without passing one.
    /// </summary>
    public class AssembleDriveRepository : IAssembleDriveRepository
    {
        /// <summary>
        /// Holds a current state (CurrentInfo) and an incoming state (NewInfo) and reports the
        /// entries of the current one that the new one no longer has. It only reads both infos and
        /// never changes them.
        /// </summary>
        public class DriveLinkLookup
        {
            public DriveLinksInfo CurrentInfo { get; set; }
            public DriveLinksInfo NewInfo { get; set; }

            /// <summary>
            /// Returns each file of CurrentInfo that NewInfo.Files does not contain, in CurrentInfo
            /// order. The Contains call on NewInfo.Files decides membership, so what counts as the
            /// same file rests on the equality that DriveLinkFile and that collection use. If
            /// either info is null the result is an empty list, not every file.
            /// </summary>
            public List<DriveLinkFile> GetOrphanedFiles()
            {
                List<DriveLinkFile> orphanedFiles = new List<DriveLinkFile>();
                if(CurrentInfo == null || NewInfo == null)
                {
                    return orphanedFiles;
                }

                foreach(DriveLinkFile file in CurrentInfo.Files)
                {
                    if(!NewInfo.Files.Contains(file))
                    {
                        orphanedFiles.Add(file);
                    }
                }

                return orphanedFiles;
            }

            /// <summary>
            /// Returns a DriveLink for each current link whose key from CurrentInfo.GetKey is
            /// absent from NewInfo.LinkKeySet. Each DriveLink is built from CurrentInfo's own file
            /// and instance. For example, current links with keys k1 and k2 checked against a new
            /// key set holding only k2 give one DriveLink, for k1. A null on either side gives an
            /// empty list.
            /// </summary>
            public List<DriveLink> GetOrphanedLinks()
            {
                List<DriveLink> orphanedLinks = new List<DriveLink>();
                if (CurrentInfo == null || NewInfo == null)
                {
                    return orphanedLinks;
                }

                bool exists = false;
                var newKeys = NewInfo.LinkKeySet;
                foreach (DriveLinkPair link in CurrentInfo.Links)
                {
                    // Both indexes resolve against CurrentInfo, so an index outside its Files or
                    // Instances list throws here. newFile is the file of the current link, not one
                    // taken from NewInfo.
                    DriveLinkFile newFile = CurrentInfo.Files[link.FileIndex];
                    DriveLinkInstance instance = CurrentInfo.Instances[link.InstanceIndex];
                    // Reset for every link so that a match on one link does not carry over to the
                    // next.
                    exists = false;
                    // determine if the link exists in the NewInfo key set
                    if (newKeys.Contains(CurrentInfo.GetKey(link)))
                    {
                        exists = true;
                    }
                    if (!exists)
                    {
                        orphanedLinks.Add(new DriveLink() { File = newFile, Instance = instance});
                    }
                }
                return orphanedLinks;
            }
        }

        /// <summary>
        /// The single connection used by every method; nothing in this class opens or closes it.
        /// </summary>
        private readonly IDbConnection _connection;
        /// <summary>
        /// Shared by all instances; each catch block logs through it before rethrowing.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        public AssembleDriveRepository(IDbConnection connection)
        {
            _connection = connection;
        }


        /// <summary>
        /// Upserts every file, inserts every missing link for projectId, then removes unreferenced
        /// file rows, all in one transaction committed only after the last step. Links already
        /// stored but absent from driveLinksInfo are kept, so this call only adds or updates. A
        /// failing step logs and rethrows before Commit, and disposing the uncommitted transaction
        /// at the end of the using block rolls back the chunks already written.
        /// </summary>
        public void SaveDriveLinks(int projectId, DriveLinksInfo driveLinksInfo)
        {
            string sql = "";
            // The same transaction is passed to every statement below, so all chunks of files and
            // links succeed or fail together.
            using (var tran = _connection.BeginTransaction())
            {
                // Local aliases of the info's lists; the link step indexes into instances and
                // files by the positions stored in each link.
                var instances = driveLinksInfo.Instances;
                var files = driveLinksInfo.Files;
                var links = driveLinksInfo.Links;

                // Files go in before links. With 2500 files, Batch yields chunks of 1000, 1000 and
                // 500, each sent as one table-valued parameter; an empty Files list sends nothing.
                foreach (var chunk in Batch(files, 1000))
                {
                    // Rows are filled by position, so the columns must stay in the order of the
                    // DriveLinksFilesType table type: FileId, Name, Metadata.
                    DataTable filesTableData = new DataTable();
                    filesTableData.SetTypeName("DriveLinksFilesType");
                    filesTableData.Columns.Add("FileId", typeof(string));
                    filesTableData.Columns.Add("Name", typeof(string));
                    filesTableData.Columns.Add("Metadata", typeof(string));

                    foreach (var file in chunk)
                    {
                        var row = filesTableData.NewRow();
                        row[0] = file.FileId;
                        row[1] = file.Name;
                        row[2] = file.Metadata;
                        filesTableData.Rows.Add(row);
                    }

                    // A FileId already stored gets its Name and Metadata overwritten, and a new
                    // FileId is inserted. Stored files missing from this chunk are not touched by
                    // this statement.
                    sql = @"merge into DriveLinksFiles as Target
                                using 
	                                (
                                        select FileId, Name, Metadata from @tableData
	                                ) as Source ([NewFileId], [NewName], [NewMeta])
                                on Target.FileId = Source.[NewFileId]
                                when MATCHED then
	                                update set Target.Name = Source.[NewName], Target.Metadata = Source.[NewMeta]
                                when not matched by Target then
	                                insert (FileId, Name, Metadata) values (NewFileId, [NewName], [NewMeta]);";
                    try
                    {
                        // The file step uses the blocking Execute; the link and cleanup steps
                        // below use ExecuteAsync followed by Wait.
                        _connection.Execute(sql, new { tableData = filesTableData }, transaction: tran);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Error occured while saving drive links files.");
                        throw;
                    }
                }

                // Because linkParams is a list, Dapper runs the statement once per element, so a
                // chunk of 1000 links means 1000 executions inside the same transaction.
                foreach (var chunk in Batch(links, 1000))
                {
                    // Each link pair is turned back into a row by indexing instances and files, so
                    // an index outside those lists throws before any of the chunk is sent.
                    // ProjectId comes from the projectId argument, not from the instance's own
                    // ProjectId.
                    var linkParams = chunk.Select(link => new
                    {
                        ProjectId = projectId,
                        VersionId = instances[link.InstanceIndex].VersionId,
                        SourceId = instances[link.InstanceIndex].SourceId,
                        SourceDocumentId = instances[link.InstanceIndex].SourceDocumentId,
                        FileId = files[link.FileIndex].FileId,
                        InstanceId = instances[link.InstanceIndex].InstanceId
                    }).ToList();

                    // A row is inserted only when no existing row matches on all six columns.
                    // Saving the same link twice therefore leaves one row, and an existing row is
                    // never updated.
                    sql = @"merge into DriveLinks as Target
                                using 
	                                (values
		                                (@ProjectId, @VersionId, @SourceId, @SourceDocumentId, @FileId, @InstanceId)
	                                ) as Source (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId)
                                on Target.ProjectId = Source.ProjectId and
                                   Target.VersionId = Source.VersionId and
                                   Target.SourceId  = Source.SourceId and
                                   Target.SourceDocumentId = Source.SourceDocumentId and
                                   Target.FileId = Source.FileId and
                                   Target.InstanceId = Source.InstanceId
                                when not matched by Target then
	                                insert (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId) values (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId);";
                    try
                    {
                        // Wait blocks until the command ends. A failure surfaces as an
                        // AggregateException wrapping the database error, and that is what the
                        // catch logs and rethrows.
                        _connection.ExecuteAsync(sql, linkParams, transaction: tran).Wait();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Error occured while saving drive links pairs.");
                        throw;
                    }
                }
                // delete any orphaned files
                try
                {
                    // Deletes every file row, in any project, that no DriveLinks row references. A
                    // file sent in this call with no link pointing to it is inserted above and
                    // then removed again here.
                    sql = @"delete from DriveLinksFiles
                            where FileId in (select a.FileId from DriveLinksFiles a
	                            left join DriveLinks b on a.FileId = b.FileId
                            where b.FileId is null)";
                    _connection.ExecuteAsync(sql.ToString(), null, transaction: tran).Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Error occurred while deleting orphaned files.");
                    throw;
                }

                // Nothing written above is kept unless this line is reached.
                tran.Commit();
            }
        }
        /// <summary>
        /// Awaited twin of SaveDriveLinks with the same steps, SQL, chunking and transaction rules.
        /// Exceptions reach the catch blocks unwrapped, and Commit itself runs synchronously.
        /// </summary>
        public async Task SaveDriveLinksAsync(int projectId, DriveLinksInfo driveLinksInfo)
        {
            string sql = "";
            using (var transaction = _connection.BeginTransaction())
            {
                var instances = driveLinksInfo.Instances;
                var files = driveLinksInfo.Files;
                var links = driveLinksInfo.Links;

                foreach (var chunk in Batch(files, 1000))
                {
                    DataTable filesTableData = new DataTable();
                    filesTableData.SetTypeName("DriveLinksFilesType");
                    filesTableData.Columns.Add("FileId", typeof(string));
                    filesTableData.Columns.Add("Name", typeof(string));
                    filesTableData.Columns.Add("Metadata", typeof(string));

                    foreach (var file in chunk)
                    {
                        var row = filesTableData.NewRow();
                        row[0] = file.FileId;
                        row[1] = file.Name;
                        row[2] = file.Metadata;
                        filesTableData.Rows.Add(row);
                    }

                    sql = @"merge into DriveLinksFiles as Target
                                using 
	                                (
                                        select FileId, Name, Metadata from @tableData
	                                ) as Source ([NewFileId], [NewName], [NewMeta])
                                on Target.FileId = Source.[NewFileId]
                                when MATCHED then
	                                update set Target.Name = Source.[NewName], Target.Metadata = Source.[NewMeta]
                                when not matched by Target then
	                                insert (FileId, Name, Metadata) values (NewFileId, [NewName], [NewMeta]);";
                    try
                    {
                        await _connection.ExecuteAsync(sql, new { tableData = filesTableData }, transaction: transaction);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Error occured while saving drive links files.");
                        throw;
                    }
                }

                // As in the blocking version, Dapper runs the statement once for each link in the
                // chunk.
                foreach (var chunk in Batch(links, 1000))
                {
                    var linkParams = chunk.Select(link => new
                    {
                        ProjectId = projectId,
                        VersionId = instances[link.InstanceIndex].VersionId,
                        SourceId = instances[link.InstanceIndex].SourceId,
                        SourceDocumentId = instances[link.InstanceIndex].SourceDocumentId,
                        FileId = files[link.FileIndex].FileId,
                        InstanceId = instances[link.InstanceIndex].InstanceId
                    }).ToList();

                    sql = @"merge into DriveLinks as Target
                                using 
	                                (values
		                                (@ProjectId, @VersionId, @SourceId, @SourceDocumentId, @FileId, @InstanceId)
	                                ) as Source (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId)
                                on Target.ProjectId = Source.ProjectId and
                                   Target.VersionId = Source.VersionId and
                                   Target.SourceId  = Source.SourceId and
                                   Target.SourceDocumentId = Source.SourceDocumentId and
                                   Target.FileId = Source.FileId and
                                   Target.InstanceId = Source.InstanceId
                                when not matched by Target then
	                                insert (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId) values (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId);";
                    try
                    {
                        await _connection.ExecuteAsync(sql, linkParams, transaction: transaction);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Error occured while saving drive links pairs.");
                        throw;
                    }
                }
                // delete any orphaned files
                try
                {
                    // Runs in the same transaction, so it sees the links inserted above and keeps
                    // the files they reference.
                    sql = @"delete from DriveLinksFiles
                            where FileId in (select a.FileId from DriveLinksFiles a
	                            left join DriveLinks b on a.FileId = b.FileId
                            where b.FileId is null)";
                    await _connection.ExecuteAsync(sql.ToString(), null, transaction: transaction);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Error occurred while deleting orphaned files.");
                    throw;
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Deletes each given link row, then removes file rows left without any link. Each row's
        /// ProjectId comes from its own instance. No transaction is passed, so each chunk and the
        /// cleanup stand on their own, and a failure after the first chunk leaves earlier deletions
        /// in place.
        /// </summary>
        public void DeleteLinks(int projectId, DriveLinksInfo links)
        {
            try
            {
                var files = links.Files;
                var instances = links.Instances;
                // A row is removed only when all six columns match; a pair with no stored row
                // deletes nothing and raises no error.
                string sql = @"delete from DriveLinks where ProjectId = @ProjectId 
                                      and VersionId = @VersionId 
                                      and SourceId = @SourceId 
                                      and SourceDocumentId = @SourceDocumentId
                                      and FileId = @FileId
                                      and InstanceId = @InstanceId; ";
                foreach (var chunk in Batch(links.Links, 1000))
                {
                    // Resolves each index pair against the given Files and Instances lists. An
                    // out-of-range index throws, and the outer catch logs and rethrows it.
                    var deleteParams = chunk.Select(rpair =>
                    {
                        DriveLinkFile file = files[rpair.FileIndex];
                        DriveLinkInstance instance = instances[rpair.InstanceIndex];
                        return new
                        {
                            ProjectId = instance.ProjectId,
                            VersionId = instance.VersionId,
                            SourceId = instance.SourceId,
                            SourceDocumentId = instance.SourceDocumentId,
                            FileId = file.FileId,
                            InstanceId = instance.InstanceId
                        };
                    }).ToList();
                    // Dapper runs one delete per element of deleteParams, in turn.
                    _connection.ExecuteAsync(sql, deleteParams).Wait();
                }
                // The same orphan cleanup used by the save methods, run after all chunks are
                // deleted. A file loses its row only once no link in any project points to it.
                string sqlFiles = @"delete from DriveLinksFiles
                                    where FileId in (select a.FileId from DriveLinksFiles a
	                                    left join DriveLinks b on a.FileId = b.FileId
                                    where b.FileId is null)";
                _connection.ExecuteAsync(sqlFiles.ToString()).Wait();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error occurred while deleting links.");
                throw;
            }
        }
        /// <summary>
        /// Awaited form of DeleteLinks, with the same statements in the same order.
        /// </summary>
        public async Task DeleteLinksAsync(int projectId, DriveLinksInfo links)
        {
            try
            {
                var files = links.Files;
                var instances = links.Instances;
                string sql = @"delete from DriveLinks where ProjectId = @ProjectId 
                                      and VersionId = @VersionId 
                                      and SourceId = @SourceId 
                                      and SourceDocumentId = @SourceDocumentId
                                      and FileId = @FileId
                                      and InstanceId = @InstanceId; ";
                foreach (var chunk in Batch(links.Links, 1000))
                {
                    var deleteParams = chunk.Select(rpair =>
                    {
                        DriveLinkFile file = files[rpair.FileIndex];
                        DriveLinkInstance instance = instances[rpair.InstanceIndex];
                        return new
                        {
                            ProjectId = instance.ProjectId,
                            VersionId = instance.VersionId,
                            SourceId = instance.SourceId,
                            SourceDocumentId = instance.SourceDocumentId,
                            FileId = file.FileId,
                            InstanceId = instance.InstanceId
                        };
                    }).ToList();
                    await _connection.ExecuteAsync(sql, deleteParams);
                }
                string sqlFiles = @"delete from DriveLinksFiles
                                    where FileId in (select a.FileId from DriveLinksFiles a
	                                    left join DriveLinks b on a.FileId = b.FileId
                                    where b.FileId is null)";
                await _connection.ExecuteAsync(sqlFiles.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error occurred while deleting links.");
                throw;
            }
        }

        /// <summary>
        /// Loads every link of the project. projectId is an int, so it is formatted straight into
        /// the where clause and no parameters are bound.
        /// </summary>
        public DriveLinksInfo GetDriveLinks(int projectId, bool withMetadata = true)
        {
            string whereClause = $"where ProjectId = {projectId}";
            return GetDriveLinks(projectId, whereClause, new { }, withMetadata);
        }

        /// <summary>
        /// Limits the load to the given versions; Dapper expands the versionids array in the
        /// in-clause into one parameter per element.
        /// </summary>
        public DriveLinksInfo GetDriveLinksFiltered(int projectId, int[] versionids, bool withMetadata = true)
        {
            string whereClause = $"where ProjectId = @projectId and VersionId in @versionids";
            return GetDriveLinks(projectId, whereClause, new { projectId = projectId, versionids = versionids }, withMetadata);
        }

        /// <summary>
        /// Awaited form of GetDriveLinksFiltered, built on GetDriveLinksAsync.
        /// </summary>
        public async Task<DriveLinksInfo> GetDriveLinksFilteredAsync(int projectId, int[] versionids, bool withMetadata = true)
        {
            string whereClause = $"where ProjectId = @projectId and VersionId in @versionids";
            return await GetDriveLinksAsync(projectId, whereClause, new { projectId = projectId, versionids = versionids }, withMetadata);
        }

        /// <summary>
        /// Builds a DriveLinksInfo from the joined rows. Each distinct instance and each distinct
        /// FileId gets one list entry, and each row becomes a DriveLinkPair of indexes into those
        /// lists. For example, rows (v1,F1,i1), (v1,F2,i1) and (v2,F1,i1), with equal source ids,
        /// give Instances [v1/i1, v2/i1], Files [F1, F2] and Links (0,0), (1,0), (0,1) as
        /// (FileIndex, InstanceIndex). whereClause is appended as is, with whereParams bound to it.
        /// </summary>
        private DriveLinksInfo GetDriveLinks(int projectId, string whereClause, object whereParams, bool withMetadata = true)
        {
            DriveLinksInfo info = new DriveLinksInfo();
            info.Files = new List<DriveLinkFile>();
            info.Instances = new List<DriveLinkInstance>();
            info.Links = new List<DriveLinkPair>();

            // These map keys to list positions so that repeated rows reuse the first entry.
            // filemap is later handed to LoadAllFiles to place names by position.
            Dictionary<string, int> filemap = new Dictionary<string, int>();
            Dictionary<string, int> instancemap = new Dictionary<string, int>();
            // The inner join drops any link row whose FileId has no DriveLinksFiles row, so such
            // links never appear in the result.
            string sql = @"select VersionId, SourceId, SourceDocumentId, a.FileId, InstanceId from DriveLinks a
                         inner join DriveLinksFiles b on a.FileID = b.FileId
                         " + whereClause;
            try
            {
                using (IDataReader reader = _connection.ExecuteReader(sql, whereParams))
                {
                    while (reader.Read())
                    {
                        int findex = 0;
                        int eindex = 0;
                        // Columns are read by position in select order. A NULL in any of them
                        // makes the typed getter throw, and the catch below logs and rethrows it.
                        int versionid = reader.GetInt32(0);
                        string sourceid = reader.GetString(1);
                        string sourcedocid = reader.GetString(2);
                        string fileid = reader.GetString(3);
                        string instanceid = reader.GetString(4);

                        // Instance entries are shared by project, version, source, source
                        // document and instance id. For example, "7:3:abc:doc1:i1" maps to one
                        // entry. Each entry keeps the InstanceId of the rows that map to it.
                        string instanceMapKey = $"{projectId}:{versionid}:{sourceid}:{sourcedocid}:{instanceid}";
                        // create the instance entity if it doesn't exist
                        if (!instancemap.ContainsKey(instanceMapKey))
                        {
                            DriveLinkInstance newEntity = new DriveLinkInstance()
                            {
                                ProjectId = projectId,
                                VersionId = versionid,
                                InstanceId = instanceid,
                                SourceId = sourceid,
                                SourceDocumentId = sourcedocid
                            };
                            info.Instances.Add(newEntity);
                            // The new entry was just added last, so its index is Count - 1.
                            eindex = info.Instances.Count - 1;
                            instancemap.Add(instanceMapKey, eindex);
                        }
                        else
                        {
                            // grab the existing id
                            eindex = instancemap[instanceMapKey];
                        }
                        // create the file entity if it doesn't exist
                        // matching key for the dictionary is the file id
                        if (!filemap.ContainsKey(fileid))
                        {
                            DriveLinkFile newEntity = new DriveLinkFile()
                            {
                                FileId = fileid
                            };
                            info.Files.Add(newEntity);
                            findex = info.Files.Count - 1;
                            filemap.Add(fileid, findex);
                        }
                        else
                        {
                            // grab the existing id
                            findex = filemap[fileid];
                        }
                        // One pair is added per row read, in reader order.
                        info.Links.Add(new DriveLinkPair()
                        {
                            FileIndex = findex,
                            InstanceIndex = eindex
                        });
                    }
                    // Called after all rows are read, still inside the using block. filemap maps
                    // each FileId to its position in info.Files.
                    LoadAllFiles(info.Files, filemap, withMetadata);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to load the Drive links.");
                throw;
            }
            return info;
        }

        /// <summary>
        /// Awaited twin of GetDriveLinks. The reader is opened asynchronously, but rows are still
        /// read with the blocking Read.
        /// </summary>
        private async Task<DriveLinksInfo> GetDriveLinksAsync(int projectId, string whereClause, object whereParams, bool withMetadata = true)
        {
            DriveLinksInfo info = new DriveLinksInfo();
            info.Files = new List<DriveLinkFile>();
            info.Instances = new List<DriveLinkInstance>();
            info.Links = new List<DriveLinkPair>();

            Dictionary<string, int> filemap = new Dictionary<string, int>();
            Dictionary<string, int> instancemap = new Dictionary<string, int>();
            string sql = @"select VersionId, SourceId, SourceDocumentId, a.FileId, InstanceId from DriveLinks a
                         inner join DriveLinksFiles b on a.FileID = b.FileId
                         " + whereClause;
            try
            {
                using (IDataReader reader = await _connection.ExecuteReaderAsync(sql, whereParams))
                {
                    while (reader.Read())
                    {
                        int findex = 0;
                        int eindex = 0;
                        int versionid = reader.GetInt32(0);
                        string sourceid = reader.GetString(1);
                        string sourcedocid = reader.GetString(2);
                        string fileid = reader.GetString(3);
                        string instanceid = reader.GetString(4);

                        // Same five-part key as the blocking version, so the same instance id
                        // under different versions or sources stays separate.
                        string instanceMapKey = $"{projectId}:{versionid}:{sourceid}:{sourcedocid}:{instanceid}";
                        // create the instance entity if it doesn't exist
                        if (!instancemap.ContainsKey(instanceMapKey))
                        {
                            DriveLinkInstance newEntity = new DriveLinkInstance()
                            {
                                ProjectId = projectId,
                                VersionId = versionid,
                                InstanceId = instanceid,
                                SourceId = sourceid,
                                SourceDocumentId = sourcedocid
                            };
                            info.Instances.Add(newEntity);
                            eindex = info.Instances.Count - 1;
                            instancemap.Add(instanceMapKey, eindex);
                        }
                        else
                        {
                            // grab the existing id
                            eindex = instancemap[instanceMapKey];
                        }

                        // Files are deduplicated on FileId alone.
                        if (!filemap.ContainsKey(fileid))
                        {
                            DriveLinkFile newEntity = new DriveLinkFile()
                            {
                                FileId = fileid
                            };
                            info.Files.Add(newEntity);
                            findex = info.Files.Count - 1;
                            filemap.Add(fileid, findex);
                        }
                        else
                        {
                            // grab the existing id
                            findex = filemap[fileid];
                        }
                        info.Links.Add(new DriveLinkPair()
                        {
                            FileIndex = findex,
                            InstanceIndex = eindex
                        });
                    }
                    // Fills names and, optionally, metadata for the files collected above.
                    await LoadAllFilesAsync(info.Files, filemap, withMetadata);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to load the Drive links.");
                throw;
            }
            return info;
        }

        /// <summary>
        /// Fills Name, and Metadata when withMetadata is true, for every file in one query over all
        /// their ids. filemap must map each FileId to its index in files, as GetDriveLinks builds
        /// it, and a returned FileId missing from filemap throws. Files with no stored row keep
        /// their current values. A null or empty list returns without querying.
        /// </summary>
        private void LoadAllFiles(IList<DriveLinkFile> files, Dictionary<string, int> filemap, bool withMetadata = true)
        {
            if (files == null || files.Count == 0)
            {
                return;
            }
            try
            {
                List<string> fileIds = files.Select(f => f.FileId).ToList();
                // Without metadata the select has two columns, so column 2 is read only when
                // withMetadata is true; otherwise Metadata is set to an empty string.
                string metadata = withMetadata ? ", Metadata" : "";
                string sql = $@"select FileId, Name {metadata} from DriveLinksFiles where FileId in @allFileIds";
                using (IDataReader reader = _connection.ExecuteReader(sql, new { allFileIds = fileIds }))
                {
                    while (reader.Read())
                    {
                        string fileid = reader.GetString(0);
                        int index = -1;
                        // TryGetValue finds the list position of the returned FileId so the
                        // matching entry in files is updated in place.
                        if (filemap.TryGetValue(fileid, out index))
                        {
                            files[index].Name = reader.GetString(1);
                            files[index].Metadata = withMetadata ? reader.GetString(2) : "";
                        }
                        else
                        {
                            // Thrown inside the try, so the catch below logs it and rethrows it to
                            // the caller.
                            throw new Exception("Error loading drive link files: file not found for fileid " + fileid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to load the Drive links files.");
                throw;
            }
        }
        /// <summary>
        /// Awaited twin of LoadAllFiles, with the same query and rules.
        /// </summary>
        private async Task LoadAllFilesAsync(IList<DriveLinkFile> files, Dictionary<string, int> filemap, bool withMetadata = true)
        {
            if (files == null || files.Count == 0)
            {
                return;
            }
            try
            {
                List<string> fileIds = files.Select(f => f.FileId).ToList();
                string metadata = withMetadata ? ", Metadata" : "";
                string sql = $@"select FileId, Name {metadata} from DriveLinksFiles where FileId in @allFileIds";
                using (IDataReader reader = await _connection.ExecuteReaderAsync(sql, new { allFileIds = fileIds }))
                {
                    while (reader.Read())
                    {
                        string fileid = reader.GetString(0);
                        int index = -1;
                        if (filemap.TryGetValue(fileid, out index))
                        {
                            files[index].Name = reader.GetString(1);
                            files[index].Metadata = withMetadata ? reader.GetString(2) : "";
                        }
                        else
                        {
                            throw new Exception("Error loading drive link files: file not found for fileid " + fileid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to load the Drive links files.");
                throw;
            }
        }

        /// <summary>
        /// Loads one file by FileId. Only the first row is read, and null is returned when no row
        /// matches. When withMetadata is false, Metadata is an empty string, as in LoadAllFiles.
        /// </summary>
        public DriveLinkFile LoadFile(string fileId, bool withMetadata = true)
        {
            try
            {
                string metadata = withMetadata ? ", Metadata" : "";
                string sql = $@"select Name {metadata} from DriveLinksFiles where FileId = @fileId";
                using (IDataReader reader = _connection.ExecuteReader(sql, new { fileId = fileId }))
                {
                    if (reader.Read())
                    {
                        return new DriveLinkFile() { FileId = fileId, Name = reader.GetString(0), Metadata = withMetadata ? reader.GetString(1) : "" };
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to load the Drive link file {fileId}.");
                throw;
            }
        }

        /// <summary>
        /// Returns true when at least one DriveLinks row has this ProjectId; the int is formatted
        /// directly into the SQL.
        /// </summary>
        public bool HasDriveLinks(int projectId)
        {
            try
            {
                string sql = $"select count(ProjectId) from DriveLinks where ProjectId={projectId}";
                int returnVal = _connection.ExecuteScalar<int>(sql);
                return returnVal > 0;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to check for drive links for project {projectId}.");
                throw;
            }
        }
        /// <summary>
        /// Awaited twin of HasDriveLinks.
        /// </summary>
        public async Task<bool> HasDriveLinksAsync(int projectId)
        {
            try
            {
                string sql = $"select count(ProjectId) from DriveLinks where ProjectId={projectId}";
                int returnVal = await _connection.ExecuteScalarAsync<int>(sql);
                return returnVal > 0;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to check for drive links for project {projectId}.");
                throw;
            }
        }

        /// <summary>
        /// Sends both deletes as one batch, run in the order written and with no transaction
        /// passed. The first removes every link of the project. The second removes every file row
        /// left with no link in any project, so files still linked from other projects survive.
        /// </summary>
        public void DeleteAllDriveLinks(int projectId)
        {
            try
            {
                string deleteSql = $@"delete from DriveLinks where ProjectId={projectId};                            
                            delete a from DriveLinksFiles a
                            left join DriveLinks b
	                            on a.FileId = b.FileId
                            where b.FileId is null;";
                int returnVal = _connection.ExecuteScalar<int>(deleteSql);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to delete all drive links for project {projectId}.");
                throw;
            }
        }

        /// <summary>
        /// Awaited twin of DeleteAllDriveLinks, sending the same batch.
        /// </summary>
        public async Task DeleteAllDriveLinksAsync(int projectId)
        {
            try
            {
                string deleteSql = $@"delete from DriveLinks where ProjectId={projectId};                            
                            delete a from DriveLinksFiles a
                            left join DriveLinks b
	                            on a.FileId = b.FileId
                            where b.FileId is null;";
                int returnVal = await _connection.ExecuteScalarAsync<int>(deleteSql);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to delete all drive links for project {projectId}.");
                throw;
            }
        }

        /// <summary>
        /// Splits paths into consecutive chunks of batchSize, lazily: each chunk is a Take over the
        /// remaining sequence and is enumerated only when the caller walks it. For 2500 items and a
        /// size of 1000 it yields 1000, 1000 and 500 items, and an empty sequence yields nothing.
        /// </summary>
        IEnumerable<IEnumerable<T>> Batch<T>(IEnumerable<T> paths, int batchSize = 1000)
        {
            while (paths.Any())
            {
                yield return paths.Take(batchSize);
                // Moves past the chunk just yielded; the loop ends once Skip has passed every item
                // and Any returns false.
                paths = paths.Skip(batchSize);
            }
        }
    }
}
