/*
 * Forwards each call to a documents repository without changing the arguments, in sync and async
 * forms. It works with three kinds of project data. The first is attachment rows, kept as string
 * arrays, which can be added and looked up for a list of instances. The second is a single
 * project-mapping metadata string, which can be saved and loaded. The third is document
 * detachment, which takes lists of source ids and document ids. Every method keeps the state of
 * neither the repository nor the project in the service. Any validation, ordering or empty-list
 * handling therefore comes from the repository.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    public class DocumentsService : IDocumentsService
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly IDocumentsRepository _documentsRepository;
        
        public DocumentsService(IDocumentsRepository documentsRepository)
        {
            _documentsRepository = documentsRepository;
        }

        public void AddBimDocumentAttachments(
            int projectid,
            List<string[]> attachments
        )
        {
            _documentsRepository.AddBimDocumentAttachments(
                projectid,
                attachments
            );
        }

        /// <summary>
        /// Awaits the repository call, so any exception it throws is raised from this task.
        /// </summary>
        public async Task AddBimDocumentAttachmentsAsync(
            int projectid,
            List<string[]> attachments
        )
        {
            await _documentsRepository.AddBimDocumentAttachmentsAsync(
                projectid,
                attachments
            );
        }

        public List<string[]> LoadBimDocumentAttachments(
            int projectid,
            List<string> instances
        )
        {
            return _documentsRepository.LoadBimDocumentAttachments(
                projectid,
                instances
            );
        }

        public async Task<List<string[]>> LoadBimDocumentAttachmentsAsync(
            int projectid,
            List<string> instances
        )
        {
            return await _documentsRepository.LoadBimDocumentAttachmentsAsync(
                projectid,
                instances
            );
        }

        /// <summary>
        /// Stores the mapping metadata string as given. LoadProjectMapping and
        /// LoadProjectMappingAsync return it for the same projectId.
        /// </summary>
        public void SaveProjectMapping(
            int projectId,
            string mapMetadata
        )
        {
            _documentsRepository.SaveProjectMapping(
                projectId,
                mapMetadata
            );
        }

        public string LoadProjectMapping(
            int projectId
        )
        {
            return _documentsRepository.LoadProjectMapping(
                projectId
            );
        }

        public async Task<string> LoadProjectMappingAsync(
            int projectId
        )
        {
            return await _documentsRepository.LoadProjectMappingAsync(
                projectId
            );
        }

        /// <summary>
        /// Passes both id lists together in a single repository call. How the two lists pair up is
        /// left to the repository.
        /// </summary>
        public void DetachBimDocument(
            int projectId,
            List<int> sourceids,
            List<string> docids
        )
        {
            _documentsRepository.DetachBimDocument(
                projectId,
                sourceids,
                docids
            );
        }

        public async Task DetachBimDocumentAsync(
            int projectId,
            List<int> sourceids,
            List<string> docids
        )
        {
            await _documentsRepository.DetachBimDocumentAsync(
                projectId,
                sourceids,
                docids
            );
        }
    }
}
