// Stand-in for the EntityFramework.Exceptions.PostgreSQL package, which no registry here serves:
// UseExceptionProcessor turns a save that failed on a PostgreSQL unique or not-null violation into a
// typed DbUpdateException.
using EntityFramework.Exceptions.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Npgsql;

namespace EntityFramework.Exceptions.Common
{
    public class UniqueConstraintException(string message, Exception innerException) : DbUpdateException(message, innerException);

    public class CannotInsertNullException(string message, Exception innerException) : DbUpdateException(message, innerException);
}

namespace EntityFramework.Exceptions.PostgreSQL
{
    public static class ExceptionProcessorExtensions
    {
        private static readonly ExceptionProcessorInterceptor Interceptor = new();

        public static DbContextOptionsBuilder UseExceptionProcessor(this DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.AddInterceptors(Interceptor);
    }

    internal class ExceptionProcessorInterceptor : SaveChangesInterceptor
    {
        public override void SaveChangesFailed(DbContextErrorEventData eventData) => ThrowTyped(eventData.Exception);

        public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
        {
            ThrowTyped(eventData.Exception);
            return Task.CompletedTask;
        }

        private static void ThrowTyped(Exception exception)
        {
            // Only unique and not-null violations are mapped in this stub, and any other failure
            // keeps its original exception. The real library also maps length, numeric overflow
            // and reference constraint violations.
            switch ((exception.InnerException as PostgresException)?.SqlState)
            {
                case PostgresErrorCodes.UniqueViolation:
                    throw new UniqueConstraintException(exception.Message, exception);
                case PostgresErrorCodes.NotNullViolation:
                    throw new CannotInsertNullException(exception.Message, exception);
            }
        }
    }
}
