/*
 * Result for one user in a batch user operation: a success flag, the user, an exception message,
 * and email, enabled and administrator values.
 */
namespace Assemble.Domain.Entities
{
    public class UserServiceBatchResponse
    {
        public UserServiceBatchResponse()
        {
        }

        public bool Success { get; set; }
        public User User { get; set; }
        public string ExceptionMessage { get; set; }
        public string Email { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsAdmin { get; set; }
    }
}
