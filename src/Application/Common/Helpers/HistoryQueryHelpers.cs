/*
 * Builds JSON filter strings and EF Core expression trees for finding stored audit histories, then
 * maps matching audit entries into history DTOs. GetByTableAndPrimaryKeySpecs writes a JSON array
 * naming a table and its primary key values. GetEntitiesHistoriesByAssociationExpression makes one
 * such array per distinct id found in association-table entries, wraps each in a JsonContains call
 * on the entries path built by GetHistoryEntriesPropertyExpression, and ORs the calls together.
 * MapEntityEntries then takes one history's entries for a table and id, and fills the DTO's entry
 * and change lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using dalrimex.History.Application.Histories;
using dalrimex.History.Domain.Histories;
using AutoMapper;
using Audit.EntityFramework;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace dalrimex.History.Application.Common.Helpers;


public static class HistoryQueryHelpers
{
    /// <summary>
    /// Entry actions are compared against these names, computed once from the EF entity states.
    /// </summary>
    public readonly static string ActionAdded = DbContextHelper.GetStateName(EntityState.Added);
    public readonly static string ActionModified = DbContextHelper.GetStateName(EntityState.Modified);
    public readonly static string ActionDeleted = DbContextHelper.GetStateName(EntityState.Deleted);

    /// <summary>
    /// Walked one segment at a time, so each segment must be a property or field of the type before
    /// it.
    /// </summary>
    private const string EntriesPropertyPath = "Data.EntityFrameworkEvent.Entries";
    
    /// <summary>
    /// Looked up by reflection on every read, and used to build EF.Functions.JsonContains calls,
    /// which Npgsql translates to jsonb containment.
    /// </summary>
    public static MethodInfo EFFunctionsJsonContainsMethod { get { return typeof(NpgsqlJsonDbFunctionsExtensions).GetMethod("JsonContains")!; } }
    /// <summary>
    /// Example: table "Orders" with key Id = g gives [{"Table":"Orders","PrimaryKey":{"Id":"g"}}];
    /// as an array of one object, it is contained in an entries array when any element has that
    /// table and key.
    /// </summary>
    public static string GetByTableAndPrimaryKeySpecs(Type type, object entity, IModel model, IEnumerable<string>? foreignKeysToIgnore = null)
    {
        // The type must be mapped in the model and have a table name, or the null-forgiving
        // operators let a null surface later.
        var entityType = model.FindEntityType(type)!;
        var storeObjectIdentifier = StoreObjectIdentifier.Table(entityType.GetTableName()!, entityType.GetSchema());
        var tableFilter = GetTableFilter(storeObjectIdentifier);
        var primaryKeyFilters = GetPrimaryKeyFilters(entity, entityType, storeObjectIdentifier, foreignKeysToIgnore);
        
        return $"[{{{tableFilter},{primaryKeyFilters}}}]";
    }
    
    private static string GetTableFilter(StoreObjectIdentifier storeObjectIdentifier)
        => $"\"Table\":\"{storeObjectIdentifier.Name}\"";

    private static string GetPrimaryKeyFilters(object entity, IEntityType? entityType, StoreObjectIdentifier? storeObjectIdentifier, IEnumerable<string>? foreignKeysToIgnore = null)
    {
        // Keys are removed by property name, so a composite key can be matched on a subset of its
        // columns.
        IReadOnlyList<IProperty>? primaryKeys = entityType!.FindPrimaryKey()!.Properties;
        if (foreignKeysToIgnore?.Any() == true)
            primaryKeys = primaryKeys.Where(pk => !foreignKeysToIgnore.Contains(pk.Name)).ToList();
        
        // Properties are matched by name on the object's runtime type, so an anonymous object such
        // as new { Id = id } works.
        var properties = entity.GetType().GetProperties().Where(prop => primaryKeys.Any(pk => pk.Name == prop.Name));
        var filters = new List<string>();
        foreach (var primaryKey in primaryKeys)
        {
            // A key with no matching property gives null, which interpolates as an empty string.
            var value = properties.FirstOrDefault(p => p.Name == primaryKey.Name)?.GetValue(entity);
            // The store column name is used because the audit entries record column names, not CLR
            // property names.
            filters.Add($"\"{primaryKey.GetColumnName(storeObjectIdentifier!.Value)}\":\"{value}\"");
        }
        
        return $"\"PrimaryKey\":{{{String.Join(',', filters)}}}";
    }

    public static Expression GetHistoryEntriesPropertyExpression(ParameterExpression parameterExpression)
    { 
        Expression propertyExpression = parameterExpression;
        var propertyPathName = EntriesPropertyPath.Split('.');
        foreach (var propName in propertyPathName)
        {
            // Example: parameter p becomes p.Data.EntityFrameworkEvent.Entries.
            propertyExpression = Expression.PropertyOrField(propertyExpression, propName);
        }
        
        return propertyExpression;
    }
    
    public static Expression GetEntitiesHistoriesByAssociationExpression(Type entityType, IModel model, IEnumerable<Domain.Histories.History> histories, StoreObjectIdentifier associationTableStore, string idColumnName, Expression entriesPropertyExpression)
    {
        // Seeding with false means that with no ids the whole expression is constant false and
        // matches nothing.
        Expression resultExpression = Expression.Constant(false);
        
        // Each entry must hold a non-null value in idColumnName that parses as a Guid, or this
        // throws; Distinct avoids duplicate OR branches.
        var ids = histories
            .SelectMany(h => h.GetEntriesByTableName(associationTableStore.Name))
            .Select(x => new Guid(x.ColumnValues![idColumnName].ToString()!))
            .Distinct();
        
        foreach (var id in ids)
        {
            // Only the property named Id is read from this object, so the entity's key properties
            // must be named Id to get a value.
            var jsonBFilter = Expression.Constant(GetByTableAndPrimaryKeySpecs(entityType, new { Id = id }, model, null));
            // Calls the static extension method with EF.Functions as its first argument, just as
            // the extension call syntax does.
            var efFunctionExpression = Expression.Call(EFFunctionsJsonContainsMethod, Expression.Property(null, typeof(EF), "Functions"), entriesPropertyExpression, jsonBFilter);
            resultExpression = Expression.OrElse(resultExpression, efFunctionExpression);
        }
        
        return resultExpression;
    }

    
    public static void MapEntityEntries<T>(Domain.Histories.History history, HistoryDto historyDto, string tableName, string idColumnName, T id, IMapper mapper)
    {
        // Changes is ignored by the mapping, so each DTO's change list is filled here and must
        // already be initialised.
        var entries = history.GetEntriesByTableNameAndId(tableName, idColumnName, id)
            .Select(entry => (entry, entryDto: mapper.Map<EntryDto>(entry)));

        foreach (var (entry, entryDto) in entries)
        {
            // Modified entries are kept only if something really changed; added and deleted
            // entries take every column value as a change; other actions are skipped.
            if (entry.Action == ActionModified)
            {
                MapEntityEntryModified(historyDto, entry, entryDto, mapper);
            }
            else if (entry.Action == ActionAdded || entry.Action == ActionDeleted)
            {
                entryDto.Changes!.AddRange(
                    mapper.Map<List<EntryChangeDto>>(entry.ColumnValues));
                
                historyDto.Entries!.Add(entryDto);
            } 
        }
    }
    
    public static void MapAssociationEntryDto(EntryDto entryDto, string propertyName, string associationEntryAction, object associationValue)
    {
        object? originalValue = null;
        object? newValue = null;
        
        // Only Added or Deleted produces a change; any other action adds nothing.
        if (associationEntryAction == ActionAdded)
        {
            newValue = associationValue; 
        }
        else if (associationEntryAction == ActionDeleted)
        {
            originalValue = associationValue;
        }
        
        if(originalValue != null || newValue != null)
        {
            entryDto.Changes!.Add(new EntryChangeDto()
            {
                Property = propertyName,
                OriginalValue = originalValue,
                NewValue = newValue,
                IsNavigationProperty = true
            });
        }
    }

    private static void MapEntityEntryModified(HistoryDto historyDto, EventEntry entry, EntryDto entryDto, IMapper mapper)
    {
        // Values are compared as text, so an int 5 and a string "5" count as unchanged, while null
        // and "" count as different.
        var changes = entry.Changes!
            .Where(x => x.OriginalValue?.ToString() != x.NewValue?.ToString());
        
        if (changes.Any())
        {
            entryDto.Changes!.AddRange(mapper.Map<List<EntryChangeDto>>(changes));
            historyDto.Entries!.Add(entryDto);
        }
    }
}
