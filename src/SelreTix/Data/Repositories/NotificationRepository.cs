/*
 * Declares a repository class that adds nothing beyond what RepositoryBase provides.
 */
namespace SelreTix.Data.Repositories
{
    public class NotificationRepository : RepositoryBase
    {
        public NotificationRepository()
        {
        }
    }
}
