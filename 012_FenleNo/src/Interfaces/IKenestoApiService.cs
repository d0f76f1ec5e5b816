using Assemble.Public.Data.Projects;
using Assemble.Public.Data.Users;
using System.Collections.Generic;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Client for the Kenesto service. Its state (tokens, OrgId, credentials) sits in settable
    /// properties, so one instance carries one org and user context.
    /// </summary>
    public interface IKenestoApiService
    {
        /// <summary>
        /// Configuration access is injected through this settable property.
        /// </summary>
        IConfigWrapper ConfigWrapper { get; set; }

        long OrgId { get; set; }

        string UserToken { get; set; }

        /// <summary>
        /// Org-admin and app-admin tokens are separate from the user token; each call passes its
        /// token explicitly.
        /// </summary>
        string OrgAdminToken { get; set; }

        string AppAdminToken { get; set; }

        string DefaultOrgAdminUsername { get; set; }

        string DefaultOrgAdminPassword { get; set; }

        /// <summary>
        /// Loads the linked user for an Assemble user and org pair; returns whether that succeeded.
        /// </summary>
        bool LoadUser(int assembleUserId, int assembleOrgId);

        /// <summary>
        /// Returns the session token as a string.
        /// </summary>
        string LoginUser(string username, string password, long kenstoOrgId);

        /// <summary>
        /// Returns the Kenesto org id as a long, whereas Assemble ids are int.
        /// </summary>
        long CreateOrg(int assembleOrgId, string orgName, string orgDomainName);

        /// <summary>
        /// Credentials come from DefaultOrgAdminUsername and DefaultOrgAdminPassword.
        /// </summary>
        bool CreateDefaultOrgAdminUser(int assembleOrgId, long kenestoOrgId);

        bool CreateUser(int assembleOrgId, long kenestoOrgId, string name, string username, string password);

        bool ChangeUserPassword(string orgAdminToken, string emailAddress, string password);

        string CreateProject(string projectName, int projectId, string description, string username);

        /// <summary>
        /// isReadOnly defaults to false; a group is identified per workspace name and project.
        /// </summary>
        string GetWorkspaceGroup(string workspaceName, int projectId, bool isReadOnly = false);

        string AddUserToGroup(string groupId, string userEmail);

        string CreateFolder(string parentId, string folderName);

        string CreateModel(string workspaceId, string modelName);

        /// <summary>
        /// A null folderId is permitted. Entries come back as string arrays, so field positions
        /// matter.
        /// </summary>
        List<string[]> EnumFolder(string folderId = null);

        List<string[]> EnumRootFolder(string workspaceId = null);

        string OpenFileLocally(string fileId);

        /// <summary>
        /// Results are untyped objects that callers must cast.
        /// </summary>
        object GetApiCall(string api, Dictionary<string, string> query);

        /// <summary>
        /// A Kenesto Connect application REST API to create an issue
        /// </summary>
        KIssueInstance CreateIssue(string token, string workspaceId, int projectId, int viewId, int modelId, Issue issue);

        /// <summary>
        /// A Kenesto Connect application REST API to delete a Kenesto Custom Object
        /// </summary>
        bool DeleteCustomObject(string token, string customObjectId);

        /// <summary>
        /// A Kenesto Connect application REST API to retrieve Kenesto Custom Object List
        /// </summary>
        List<KIssueInstance> RetrieveCustomObjects(string token, int projectId, int viewId, int modelId, string templateId);

        /// <summary>
        /// A Kenesto Connect application REST API to retrieve Kenesto Custom Object Content
        /// </summary>
        KIssueInstance RetrieveCustomObject(string token, string customObjectId);

        /// <summary>
        /// Retrieve Custom Object Conversation
        /// </summary>
        KIssueInstance RetrieveIssueConversation(string token, string customObjectId);

        /// <summary>
        /// A Kenesto REST API to start a new conversation topic
        /// </summary>
        bool AddConversationTopic(string token, Issue issue);

        /// <summary>
        /// Retrieve issue template Content
        /// </summary>
        KIssueInstance RetrieveIssueTemplateContent(string token, string templateId);

        /// <summary>
        /// Create Issue Go To Kenesto Task
        /// </summary>
        bool CreateIssueTask(string token, Issue issue);

        /// <summary>
        /// A Kenesto REST API to update the issue status inside a Custom Object
        /// </summary>
        bool UpdateIssueStatus(string token, int projectId, int viewId, Issue issue);

        /// <summary>
        /// A Kenesto REST API to update the Assigee inside a Custom Object
        /// </summary>
        bool UpdateIssueAssigee(string token, int projectId, int viewId, Issue issue);

        /// <summary>
        /// Retrieve Users and User Groups Lists
        /// </summary>
        List<KUser> RetrieveUsersList(string token, bool includeGroups = true);

        /// <summary>
        /// The template id is needed by RetrieveCustomObjects and RetrieveIssueTemplateContent.
        /// </summary>
        string GetCustomObjectTemplateId(string token, string workspaceId);

        /// <summary>
        /// Retrieve Users and User Groups Lists
        /// </summary>
        List<User> RetrieveUsersByProjectId(string token, int projectId);
        /// <summary>
        /// The isAssemble flag distinguishes these overloads from the two-argument forms.
        /// </summary>
        object GetApiCall(string api, Dictionary<string, string> query, bool isAssemble);
        /// <summary>
        /// POST counterpart of GetApiCall with the same query-dictionary shape.
        /// </summary>
        object PostApiCall(string api, Dictionary<string, string> query);
        object PostApiCall(string api, Dictionary<string, string> query, bool isAssemble);
    }
}
