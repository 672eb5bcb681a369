using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdaterProvider
    {
        /// <summary>
        /// Creates the database when it is missing, then brings its schema up to date.
        /// </summary>
        Task UpdateDatabaseAsync(CancellationToken cancellationToken);
    }
}
