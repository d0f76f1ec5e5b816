/*
 * Numbers the kinds of event by range: 1xx estimates, 2xx users and sign-in, 3xx projects and
 * properties, 4xx models, 5xx views, 6xx model versions, 7xx export and import, 8xx codes, data
 * trees, settings and import starts, 9xx API and internal, and from 1000 up viewer, link,
 * colorization, document, issue and import-completion actions. Members with
 * System.ComponentModel's Description attribute have display text, and for the others a lookup of
 * that attribute finds none. Every number is written out, so moving lines keeps values, while
 * renumbering changes the integer a member casts to and from.
 */
using System;
using System.ComponentModel;

namespace Assemble.Public.Data
{
    public enum EventType
    {
        /// <summary>
        /// This is the only member in the 100 range, and its display text differs from its name.
        /// </summary>
        [Description("Run Estimate")]
        CreateEstimate = 101,

        /// <summary>
        /// User lifecycle runs from 201 to 207. No member takes 208 or 209, and invitation,
        /// password and sign-in events follow from 210.
        /// </summary>
        [Description("Create User")]
        CreateUser = 201,
        [Description("Update User")]
        UpdateUser = 202,
        [Description("View User")]
        OpenUser = 203,
        [Description("Deactivate User")]
        DeactivateUser = 204,
        [Description("Activate User")]
        ActivateUser = 205,
        [Description("Delete User")]
        DeleteUser = 206,
        [Description("Restore User")]
        RestoreUser = 207,
        [Description("Accept Invitation")]
        AcceptInvitation = 210,
        [Description("Invite User")]
        InviteUser = 211,
        [Description("Request Password Reset")]
        ResetPasswordRequest = 213,
        [Description("Reset Password")]
        ResetPassword = 214,
        [Description("Login Failed")]
        FailedLogin = 215,
        [Description("Login")]
        Login = 216,
        [Description("Token Refresh")]
        RefreshToken = 217,
        [Description("Site Access Denied")]
        SiteAccessDenied = 218,
        [Description("Grant User Api Access")]
        GrantUserApiAccess = 219,
        [Description("Revoke User Api Access")]
        RevokeUserApiAccess = 220,
        [Description("Access Site")]
        SiteAccessGranted = 221,
        [Description("Logout")]
        Logout = 222,
        [Description("Login with Oxygen")]
        LoginOxygen = 223,
        [Description("Access Site with Oxygen Login")]
        SiteAccessGrantedOxygen = 224,
        /// <summary>
        /// This 24x pair has no Description attribute, so it has no display text; casting 241 to
        /// EventType gives GrantThirdPartyApiAccess.
        /// </summary>
        GrantThirdPartyApiAccess = 241,
        RevokeThirdPartyApiAccess = 242,

        /// <summary>
        /// Project lifecycle and membership use 301 to 314, and 307 to 309 have no member.
        /// </summary>
        [Description("Create Project")]
        CreateProject = 301,
        [Description("Update Project")]
        UpdateProject = 302,
        [Description("Open Project")]
        OpenProject = 303,
        [Description("Archive Project")]
        ArchiveProject = 304,
        [Description("Unarchive Project")]
        UnarchiveProject = 305,
        [Description("Delete Project")]
        DeleteProject = 306,
        [Description("Add Project User")]
        AddProjectUser = 310,
        [Description("Remove Project User")]
        RemoveProjectUser = 311,
        [Description("Update Project User")]
        UpdateProjectUser = 312,
        [Description("Approve Project")]
        ApproveProject = 313,
        [Description("Unapprove Project")]
        UnapproveProject = 314,
        /// <summary>
        /// From 315 on, the 3xx range also covers colorization maps, property reads and edits, and
        /// property groups; none of the Get members has display text.
        /// </summary>
        SaveColorizationColorMap = 315,
        DeleteColorizationColorMap = 316,
        GetActiveProjectProperties = 317,
        GetActiveGlobalProperties = 318,
        GetAvailableProjectProperties = 319,
        GetAvailableGlobalProperties = 320,
        [Description("Edit Project Property")]
        EditProjectProperty = 321,
        EditGlobalProperty = 322,
        GetProjectList = 323,
        GetProjectViews = 324,
        GetProjectPropertyGroups = 325,
        GetGlobalPropertyGroups = 326,
        /// <summary>
        /// From 327 to 336, members come in pairs, with odd numbers for Project and even numbers
        /// for Global, and each Global display text says Default instead.
        /// </summary>
        [Description("Create Property Group")]
        CreateProjectPropertyGroup = 327,
        [Description("Create Default Property Group")]
        CreateGlobalPropertyGroup = 328,
        [Description("Update Property Group")]
        EditProjectPropertyGroup = 329,
        [Description("Update Default Property Group")]
        EditGlobalPropertyGroup = 330,
        [Description("Delete Property Group")]
        DeleteProjectPropertyGroup = 331,
        [Description("Delete Default Property Group")]
        DeleteGlobalPropertyGroup = 332,
        [Description("Create Assemble Property")]
        CreateProjectProperty = 333,
        [Description("Create Default Assemble Property")]
        CreateGlobalProperty = 334,
        [Description("Delete Assemble Property")]
        DeleteProjectProperty = 335,
        [Description("Delete Default Assemble Property")]
        DeleteGlobalProperty = 336,

        /// <summary>
        /// Across the user, project, model, view and model version ranges the last two digits
        /// follow one pattern: 01 create, 02 update, 03 open, 06 delete, as in 401, 402, 403 and
        /// 406 here.
        /// </summary>
        [Description("Create Model")]
        CreateModel = 401,
        [Description("Update Model")]
        UpdateModel = 402,
        [Description("Retrieve Model")]
        OpenModel = 403,
        [Description("Delete Model")]
        DeleteModel = 406,
        GetProjectModels = 407, 

        [Description("Change Model Alignment")]
        ChangeModelAlignment = 410, 

        /// <summary>
        /// View events run from 501 to 515, and 509 to 515 mix members with and without display
        /// text.
        /// </summary>
        [Description("Create View")]
        CreateModelView = 501,
        [Description("Update View")]
        UpdateModelView = 502,
        OpenModelView = 503,
        [Description("Delete View")]
        DeleteModelView = 506,
        [Description("Import View")]
        ImportModelView = 507,
        DropdownSelectModelView = 508,
        [Description("Share View")]
        ShareView = 509,
        UnauthorizedSharedViewAccess = 510,
        OpenSharedView = 511,
        [Description("Unshare View")]
        UnshareView = 512,
        [Description("Create View From Another View")]
        SaveViewAsNew = 513,
        [Description("Add Shared View To App")]
        AddSharedViewToApp = 514,
        AuthenticateSharedViewHandoff = 515,
        /// <summary>
        /// The visibility rules panel members sit apart at 520 to 522, leaving 516 to 519 without a
        /// member.
        /// </summary>
        OpenVisibilityRulesPanel = 520,
        UpdateVisibilityFromRulesPanel = 521,
        UpdateVisibilityFromSelectionBar = 522,

        /// <summary>
        /// Model version events start at 601. Of 608 to 614 and 621 to 636, only 609, 622 and 630
        /// to 632 carry display text.
        /// </summary>
        [Description("Publish Model Version")]
        CreateModelVersion = 601,
        [Description("Update Model Version")]
        UpdateModelVersion = 602,
        OpenModelVersion = 603,
        [Description("Delete Model Version")]
        DeleteModelVersion = 606,
        DepotModelVersion = 608,
        [Description("Import To Model Version")]
        BulkUpdateFromDepotModelVersion = 609,
        ShowSaveAsModal = 610,
        CompareModelVersions = 611,
        SaveAsUpdateModelVersion = 612,
        ChangeModelVersion = 613,
        GetProjectModelVersions = 614,

        GetProjectDetails = 621,
        [Description("Update Model Properties")]
        UpdateModelVersionProperties = 622,

        [Description("Synchronize Full Model")]
        SynchronizeAll = 630,
        [Description("Synchronize Properties In View")]
        SynchronizeView = 631,
        [Description("Synchronize Instances In View")]
        SynchronizeProperties = 632,

        RequestGridData = 633,
        StreamModelVersionGeometry = 634,
        RequestModelDataPage = 635,
        GetModelProperties = 636,

        /// <summary>
        /// Exports use 701 and 702 and imports start at 711, with no member in between.
        /// </summary>
        [Description("Export To Excel")]
        ExportExcel = 701,
        [Description("Export To Navisworks")]
        ExportNavisworks = 702,

        [Description("Import From Excel")]
        ImportExcel = 711,

        /// <summary>
        /// Assembly code import, export and revert take 801 to 803, and data tree members continue
        /// the same 800 range from 804.
        /// </summary>
        [Description("Import Assembly Codes")]
        ImportAssemblyCodes = 801,
        [Description("Export Assembly Codes")]
        ExportAssemblyCodes = 802,
        [Description("Revert Assembly Codes")]
        RevertAssemblyCodes = 803,

        GetProjectDataTrees = 804,
        GetPropertyDataTrees = 805,
        [Description("Create DataTree")]
        CreateProjectDataTree = 806,
        [Description("Update DataTree")]
        UpdateProjectDataTree = 807,
        [Description("Delete DataTree")]
        DeleteProjectDataTree = 808,
        CopyProjectDataTree = 809,
        GetProjectDataTreeCodes = 810,
        /// <summary>
        /// This reuses the display text of CreateProjectDataTree, so that Description string alone
        /// cannot tell the two members apart.
        /// </summary>
        [Description("Create DataTree")]
        ImportProjectDataTreeCodes = 811,
        ExportProjectDataTreeCodes = 812,

        /// <summary>
        /// Project config settings take 820 to 825, then the import start and completion members
        /// take 850, 860 and 861, and none of these has display text.
        /// </summary>
        GetProjectConfigSettings = 820,
        CreateProjectConfigSetting = 821,
        UpdateProjectConfigSetting = 822,
        CreateProjectConfigSettingSimple = 823,
        UpdateProjectConfigSettingSimple = 824,
        DeleteProjectConfigSetting = 825,
        StartBim360Import = 850,
        StartDesktopPublishImport = 860,
        CompletedDesktopPublishImport = 861,

        /// <summary>
        /// 901 and 999 are the only members of the 9xx range, and neither has a Description.
        /// </summary>
        ApiGetEvents = 901,
        InternalEvents = 999,

        /// <summary>
        /// Viewer interface actions number 1000 to 1023 with no gaps and no display text.
        /// </summary>
        ChangeViewerLayout = 1000,
        SortProjects = 1001,
        ViewerDownloadStats = 1002,
        GettingStarted = 1003,
        OpenPopoutViewer = 1004,
        ChangeShowSharedViewsFilter = 1005,
        OpenPopoutViewer2d = 1006,
        ChangeRenderStyle = 1007,
        ChangeMeasureMode = 1008,
        ToggleExplodeMode = 1009,
        ToggleGhostMode = 1010,
        ToggleSectioningMode = 1011,
        ToggleMeasureTool = 1012,
        AddMeasurement = 1013,
        ClearAllMeasurements = 1014,
        ToggleSectioningPlane = 1015,
        AddBlankRule = 1016,
        CloseVisibilityRulesPanel = 1017,
        CloseModelTreePanel = 1018,
        OpenModelTreePanel = 1019,
        Utilized3dViewer = 1020,
        Utilized2dViewer = 1021,
        SelectedInstances = 1022,
        AddRedline = 1023,

        /// <summary>
        /// 1100, 2100 and 2101 stand alone for link redirects and colorization, without display
        /// text.
        /// </summary>
        LinkRedirect = 1100,

        ColorizationToggle = 2100,
        ColorizationChangeProperty = 2101,

        /// <summary>
        /// Document panel actions use 3100 to 3107, and only 3101, 3102 and 3106 carry display
        /// text.
        /// </summary>
        ToggleDrivePanel = 3100,
        [Description("Link BIM 360 Documents")]
        LinkDriveDocuments = 3101,
        [Description("Upload Files To BIM 360")]
        UploadDriveFiles = 3102,
        ToggleDocumentIconsViewer3D = 3103,
        ToggleDocumentIconsViewer2D = 3104,
        ToggleDocumentInfoPanel = 3105,
        [Description("Unlink BIM 360 Documents")]
        UnlinkInstancesFromDocument = 3106,
        DownloadDriveFile = 3107,

        /// <summary>
        /// Issue actions use 3200 to 3211; the Fetch members have no display text and every other
        /// member does.
        /// </summary>
        FetchIssue = 3200,
        FetchIssues = 3201,
        [Description("Create Issue")]
        CreateIssue = 3202,
        [Description("Update Issue")]
        UpdateIssue = 3203,
        [Description("Delete Issue")]
        DeleteIssue = 3204,
        [Description("Add Issue Comment Or Snapshot")]
        AddIssueCommentOrSnapshot = 3205,
        [Description("Change Issue Cover Image")]
        ChangeIssueCoverImage = 3206,
        [Description("Delete All Issues")]
        DeleteAllIssues = 3207,
        FetchBim360Members = 3208,
        FetchBim360Permissions = 3209,
        [Description("Restore 2D Snapshot")]
        Restore2DSnapshot = 3210,
        [Description("Restore 3D Snapshot")]
        Restore3DSnapshot = 3211,

        /// <summary>
        /// Only these last four omit explicit numbers and take 3301 to 3304 counting on from 3300;
        /// a member inserted among them would shift each later value.
        /// </summary>
        Bim360ImportCompleted = 3300,
        ApprovedProject,
        ModelVersionImported,
        ModelVersionsExcelImported,
        ModelVersionsExcelImportRequested
    }
}
