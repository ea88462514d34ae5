/*
 * Declares a user emailer interface and an empty transient implementation.
 */
namespace Bpm.Authorization.Users
{
    public interface IUserEmailer
    {
    }

    public class UserEmailer : IUserEmailer, Abp.Dependency.ITransientDependency
    {
    }
}
