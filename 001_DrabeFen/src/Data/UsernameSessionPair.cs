/*
 * Pairs a username with its session ID. Both are set once in the constructor and cannot change.
 */
namespace DrabeFen.Data
{
    public class UsernameSessionPair
    {
        public string Username { get; }
        public string SessionId { get; }

        public UsernameSessionPair(string Username, string SessionId)
        {
            this.Username = Username;
            this.SessionId = SessionId;
        }
    }
}
