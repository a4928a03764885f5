// Stand-in for the sign-in and licence server's client: no such server can be reached here,
// so it refuses every sign-in and never fills user_data. It holds only what Login and Main call.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KeyAuth
{
    public class api
    {
        public UserData user_data { get; set; } = new UserData();

        public string message { get; private set; }

        public Task<bool> login(string username, string pass)
        {
            message = "Sign-in refused: this stand-in for the sign-in and licence server accepts no one.";
            return Task.FromResult(false);
        }

        public Task<List<OnlineUser>> fetchOnline()
        {
            var online = new List<OnlineUser>();
            if (!string.IsNullOrEmpty(user_data.username))
                online.Add(new OnlineUser { credential = user_data.username });
            return Task.FromResult(online);
        }
    }

    public class UserData
    {
        public string username, ip, hwid, createdate, lastlogin;
        public List<SubscriptionData> subscriptions;
    }

    public class SubscriptionData
    {
        public string subscription, expiry;
    }

    public class OnlineUser
    {
        public string credential;
    }
}
