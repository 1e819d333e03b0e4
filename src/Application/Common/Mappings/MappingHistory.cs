/*
 * Maps stored history records and audit event entries to DTOs. Entries and Changes are ignored
 * here because HistoryQueryHelpers fills them after filtering.
 */
using System.Text.Json;
using AutoMapper;
using dalrimex.History.Application.Histories;
using System.Collections.Generic;
using Audit.EntityFramework;

namespace dalrimex.History.Application.Common.Mappings;

public class MappingHistory : Profile
{
    public MappingHistory()
    {
        CreateMap<Domain.Histories.History, HistoryDto>()
            .ForMember(dest => dest.User,
                opt => opt.MapFrom(src => JsonSerializer.Deserialize<UserDto>((JsonElement)src.Data.CustomFields["User"], (JsonSerializerOptions?)null)))
            .ForMember(dest => dest.Date,
                opt => opt.MapFrom(src => src.InsertedDate))
            .ForMember(dest => dest.Entries,
                opt => opt.Ignore());

        CreateMap<Domain.Histories.User, UserDto>();

        CreateMap<EventEntry, EntryDto>()
            .ForMember(dest => dest.Changes, opt => opt.Ignore());
        
        CreateMap<EventEntryChange, EntryChangeDto>()
            .ForMember(dest => dest.Property, opt => opt.MapFrom(src => src.ColumnName))
            .ForMember(dest => dest.IsNavigationProperty, opt => opt.MapFrom(_ => false));
        
        // Turns column-value pairs from added or deleted entries into changes that carry only a
        // new value.
        CreateMap<KeyValuePair<string, object>, EntryChangeDto>()
            .ForMember(dest => dest.Property, opt => opt.MapFrom(src => src.Key)) 
            .ForMember(dest => dest.NewValue, opt => opt.MapFrom(src => src.Value))
            .ForMember(dest => dest.OriginalValue, opt => opt.Ignore())
            .ForMember(dest => dest.IsNavigationProperty, opt => opt.MapFrom(_ => false));
    }
}
