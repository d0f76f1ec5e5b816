/*
 * Enumerations classifying a model file's document kind, platform, product and worksharing state,
 * each with an Unknown member.
 */
using Assemble.Revit.StructuredStorage;
using NLog;

namespace Assemble.Revit.StructuredStorage
{
    public enum DocumentType
    {
        /// <summary>
        /// Unknown comes first here, so default(DocumentType) is Unknown; the other enums default
        /// to their first member, such as x86.
        /// </summary>
        Unknown,
        Project,
        Family,
        ProjectTemplate,
        FamilyTemplate
    }

    public enum PlatformType
    {
        x86,
        x64,
        Unknown
    }

    public enum ProductType
    {
        Architecture,
        Structure,
        MEP,
        Unknown
    }

    public enum WorkSharingMode
    {
        NotEnabled,
        Local,
        Central,
        Unknown
    }
}
