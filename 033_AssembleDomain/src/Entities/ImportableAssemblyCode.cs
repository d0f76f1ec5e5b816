/*
 * Wraps an AssemblyCode for import. Each property except ParentCode reads and writes straight
 * through to the wrapped code, so changes land on it directly. ParentCode is held only by the
 * wrapper.
 */
namespace Assemble.Domain.Entities;

public class ImportableAssemblyCode
{
    private readonly AssemblyCode _code;

    /// <summary>
    /// A null code is accepted here but makes the first property access throw
    /// NullReferenceException.
    /// </summary>
    public ImportableAssemblyCode(AssemblyCode code)
    {
        _code = code;
    }

    public string Code
    {
        get => _code.Code;
        set => _code.Code = value;
    }

    public int? CategoryId
    {
        get => _code.CategoryId;
        set => _code.CategoryId = value;
    }

    public string Description
    {
        get => _code.Description;
        set => _code.Description = value;
    }

    public string ExtendedPropertiesJson
    {
        get => _code.ExtendedPropertiesJson;
        set => _code.ExtendedPropertiesJson = value;
    }

    public int Level
    {
        get => _code.Level;
        set => _code.Level = value;
    }

    public int? ProjectId
    {
        get => _code.ProjectId;
        set => _code.ProjectId = value;
    }

    public virtual string ParentCode { get; set; }
}
