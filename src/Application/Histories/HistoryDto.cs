/*
 * Data-transfer records for one history record: the user, a date, and entries, each holding an
 * action and its per-property old and new values.
 */
namespace dalrimex.History.Application.Histories;

public record HistoryDto
{
    public UserDto User { get; set; }
    public DateTime Date { get; set; }
    /// <summary>
    /// Starts empty rather than null, so entries can be added directly.
    /// </summary>
    public List<EntryDto> Entries { get; set; } = new();
}

public record UserDto(string Email, string Firstname, string Lastname);

public record EntryDto
{
    public string Action { get; set; } = string.Empty;
    public List<EntryChangeDto> Changes { get; set; } = new();
}

public record EntryChangeDto
{
    public string?          Property             { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object so values of any property type fit; either value may be null.
    /// </summary>
    public object?          OriginalValue        { get; set; }
    public object?          NewValue             { get; set; }
    public bool             IsNavigationProperty { get; set; }
}
