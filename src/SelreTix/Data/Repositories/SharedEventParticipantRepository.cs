/*
 * Declares a repository class deriving from RepositoryBase that has only an empty constructor and
 * no queries.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SelreTix.Data.Models;
using StraightShot.Services;
using static SelreTix.Data.Models.Participant;

namespace SelreTix.Data.Repositories
{
    public class SharedEventParticipantRepository : RepositoryBase
    {
        public SharedEventParticipantRepository()
        {

        }
    }
}
