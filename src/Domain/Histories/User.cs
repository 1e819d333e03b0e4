/*
 * Identity that may be attached to an audit event; the names are optional and the email defaults
 * to empty.
 */
namespace dalrimex.History.Domain.Histories
{
    public class User
    {
        public Guid Id { get; set; }
        public string? Firstname { get; set; } = null;
        public string? Lastname { get; set; } = null;
        public string Email { get; set; } = string.Empty;
    }
}
