/*
 * Maps takeoff and federated view entities to DTOs and public project models, and maps public
 * models back to takeoff entities. A ModelViewDto can be filled from a TakeoffView, which sets the
 * view, model and project fields, and from a ModelVersion, which sets the version, model and
 * project fields. Filter rule values are reformatted in SetValue after member mapping. Grouping
 * field lists and additional columns go through entity helper methods rather than plain property
 * copies.
 */
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Common.Enums;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Utility;
using AutoMapper;
using System;
using System.Linq;

namespace Assemble.Domain.AutoMapper.Profiles;
using Public = Assemble.Public.Data.Projects;

public class ViewProfile : Profile
{
    public ViewProfile()
    {
        // Project and model fields come through the view's Model and its Project navigation. The
        // version fields are ignored because the ModelVersion map below supplies them.
        CreateMap<TakeoffView, ModelViewDto>()
            .ForMember(view => view.ViewId, options => options.MapFrom(x => x.Id))
            .ForMember(view => view.ViewName, options => options.MapFrom(x => x.Name))
            .ForMember(view => view.ProjectId, options => options.MapFrom(x => x.Model.Project.Id))
            .ForMember(view => view.ProjectName, options => options.MapFrom(x => x.Model.Project.Name))
            .ForMember(view => view.ModelId, options => options.MapFrom(x => x.Model.Id))
            .ForMember(view => view.ModelName, options => options.MapFrom(x => x.Model.Name))
            .ForMember(view => view.ModelVersionId, options => options.Ignore())
            .ForMember(view => view.ModelVersionName, options => options.Ignore());

        // The view fields are ignored, so this map sets only the version, model and project fields
        // that the TakeoffView map leaves out.
        CreateMap<ModelVersion, ModelViewDto>()
            .ForMember(view => view.Id, options => options.Ignore())
            .ForMember(view => view.ViewId, options => options.Ignore())
            .ForMember(view => view.ViewName, options => options.Ignore())
            .ForMember(view => view.ProjectId, options => options.MapFrom(x => x.ProjectId))
            .ForMember(view => view.ProjectName, options => options.MapFrom(x => x.ProjectName))
            .ForMember(view => view.ModelId, options => options.MapFrom(x => x.ModelId))
            .ForMember(view => view.ModelName, options => options.MapFrom(x => x.ModelName))
            .ForMember(view => view.ModelVersionId, options => options.MapFrom(x => x.Id))
            .ForMember(view => view.ModelVersionName, options => options.MapFrom(x => x.Name));

        // Only the view id and name are carried over; every other destination field is left as it
        // is.
        CreateMap<TakeoffView, SyncModelVersionDto>()
            .ForMember(view => view.Id, options => options.Ignore())
            .ForMember(view => view.ViewId, options => options.MapFrom(x => x.Id))
            .ForMember(view => view.ViewName, options => options.MapFrom(x => x.Name))
            .ForMember(view => view.ProjectId, options => options.Ignore())
            .ForMember(view => view.ProjectName, options => options.Ignore())
            .ForMember(view => view.ModelId, options => options.Ignore())
            .ForMember(view => view.ModelName, options => options.Ignore())
            .ForMember(view => view.ModelVersionId, options => options.Ignore())
            .ForMember(view => view.ModelVersionName, options => options.Ignore());
        CreateMap<FederatedView, ViewDto>()
          .ForMember(view => view.ViewId, options => options.MapFrom(x => x.Id))
          .ForMember(view => view.ViewName, options => options.MapFrom(x => x.Name));

        // No member options are given, so members are matched by name only.
        CreateMap<FederatedViewSelectedModel, SelectedModelDto>();

        // AdditionalColumns is built by the entity's GetAdditionalColumns, and the reverse map
        // below writes it back with SerializeAdditionalColumns.
        CreateMap<TakeoffView, Public.ModelView>()
            .ForMember(dest => dest.ViewId, opt => opt.MapFrom(p => p.Id))
            .ForMember(dest => dest.ViewName, opt => opt.MapFrom(p => p.Name))
            .ForMember(dest => dest.ModelId, opt => opt.MapFrom(p => p.Model.Id))
            .ForMember(dest => dest.ModelName, opt => opt.MapFrom(p => p.Model.Name))
            .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(p => p.Model.Project.Id))
            .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(p => p.Model.Project.Name))
            .ForMember(dest => dest.AdditionalColumns, opt => opt.MapFrom(p => p.GetAdditionalColumns()))
            .ForMember(dest => dest.Grouping, opt => opt.MapFrom(p => p.Grouping))
            ;

        // SerializeAdditionalColumns runs in AfterMap, so it acts on the entity after the member
        // mapping has finished.
        CreateMap<Public.ModelView, TakeoffView>()
            .ForMember(dest => dest.Name, opt => opt.MapFrom(p => p.ViewName))
            .ForMember(dest => dest.Grouping, opt => opt.MapFrom(p => p.Grouping))
            .AfterMap((s, d) => { d.SerializeAdditionalColumns(s.AdditionalColumns); });

        // A numeric rule whose value is "(blank)" gets OperatorType "twoPart". Any other rule uses
        // its Type, so a numeric rule with value "5" gets "numeric". The destination Value is
        // written by SetValue after mapping.
        CreateMap<FilterRule, Public.FilterRule>()
            .ForMember(dest => dest.PropertyType, opts => opts.MapFrom(src => src.Type))
            .ForMember(d => d.OperatorType, opt => opt.MapFrom(s => s.Type == "numeric" && s.Value == "(blank)" ? "twoPart" : s.Type))
            .AfterMap((src, dest) => SetValue(dest, src.Type, src.Value, src.Precision));

        CreateMap<TakeoffGrouping, Public.Grouping>()
            .ForMember(dest => dest.Properties, opt => opt.MapFrom(src => src.GetFieldList()));

        CreateMap<FederatedGrouping, Public.Grouping>();

        // Properties is ignored during member mapping and filled by SetFieldList afterwards, so
        // src.Properties must not be null when ToArray runs.
        CreateMap<Public.Grouping, TakeoffGrouping>()
            .ForMember(dest => dest.Properties, opt => opt.Ignore())
            .AfterMap((src, dest) => dest.SetFieldList(src.Properties.ToArray()));

        // After mapping, SetPrecision is called with the incoming value text.
        CreateMap<Public.FilterRule, FilterRule>()
            .ForMember(dest => dest.Type, opts =>  opts.MapFrom(src => src.PropertyType))
            .AfterMap((src, dest) => dest.SetPrecision(src.Value));
    }

    private static void SetValue(Public.FilterRule rule, string type, string value, int? precision = null)
    {
        // A null value is assigned as null without any formatting.
        if (value is not null)
        {
            value = value.ReplaceQuotes();
            // Text that is not for a numeric type, or that does not parse as a double, keeps its
            // quote-replaced form.
            if (type == "numeric" && double.TryParse(value, out double numericValue))
            {
                // With precision 2, 3.14159 becomes "3.14".
                if (precision.HasValue)
                    value = numericValue.ToString($"F{precision}");
                else
                {
                    // Element [3] of decimal.GetBits holds the scale in bits 16–23, which is byte
                    // [2] on little-endian machines. For example, 2.5 converts to a decimal with
                    // scale 1, so the format is "F1" and the result is "2.5". The digit count is
                    // capped at 10.
                    int bits = BitConverter.GetBytes(decimal.GetBits((decimal)numericValue)[3])[2];
                    value = numericValue.ToString($"F{Math.Min(10, bits)}");
                }
            }
        }
        rule.Value = value;
    }
}
