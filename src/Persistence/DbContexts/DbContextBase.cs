/*
 * Abstract DbContext base that only forwards its options to DbContext's constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Domain.Repository.EntityFramework
{
    public abstract class DbContextBase : DbContext
    {
        protected DbContextBase(DbContextOptions options) : base(options)
        {
        }
    }
}
