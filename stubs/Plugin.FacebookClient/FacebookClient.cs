// Stand-in for Plugin.FacebookClient (not served here; Facebook sign-in is not rebuilt): the signed-in
// Facebook user is the id in DRABEFEN_FACEBOOK_USER, and login is canceled when none is set.
using System;
using System.Threading.Tasks;

namespace Plugin.FacebookClient
{
    public enum FacebookActionStatus { Canceled, Unauthorized, Completed, Error }

    public class FacebookResponse<T>
    {
        public FacebookActionStatus Status { get; set; }
        public T Data { get; set; }
    }

    public class FacebookClientManager
    {
        public string ActiveUserId { get; private set; }

        /// <summary>The stub game server accepts "fb-" followed by the user's id as that user's token.</summary>
        public string ActiveToken => ActiveUserId == null ? null : "fb-" + ActiveUserId;

        public Task<FacebookResponse<bool>> LoginAsync(string[] permissions)
        {
            ActiveUserId = Environment.GetEnvironmentVariable("DRABEFEN_FACEBOOK_USER");
            bool completed = !string.IsNullOrEmpty(ActiveUserId);
            return Task.FromResult(new FacebookResponse<bool>
            {
                Status = completed ? FacebookActionStatus.Completed : FacebookActionStatus.Canceled,
                Data = completed
            });
        }

        public void Logout()
        {
            ActiveUserId = null;
        }
    }

    public static class CrossFacebookClient
    {
        public static FacebookClientManager Current { get; } = new FacebookClientManager();
    }
}
