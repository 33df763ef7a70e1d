// Stand-in for the app's game server (not in the repo; a game's server is not rebuilt): it serves
// every /mobile/ endpoint that the app calls, on all of the server's host names, computing each
// reply from the request and its state (accounts, sessions, parties), and the Apple sign-in pages,
// which stand in for Apple's sign-in too: the Apple id that signs in is the setting AppleId
// (DRABEFEN_APPLE_ID). The app reaches it through the HTTPS proxy of Proxy.cs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    public class StubServer
    {
        public readonly State State = new State();
        public string AppVersion = "1.0.0";
        public string AppleId = Environment.GetEnvironmentVariable("DRABEFEN_APPLE_ID");
        public string TimeApiKey = Environment.GetEnvironmentVariable("DRABEFEN_TIME_API_KEY") ?? "";
        /// <summary>While true, the network is down: each request is cut off unanswered.</summary>
        public bool Offline;
        public int ProxyPort => proxy.Port;
        public string CertificatePath { get; private set; }

        private WebApplication app;
        private Proxy proxy;

        /// <summary>Starts the server and its proxy; writes the certificate to trust to --cert.</summary>
        public static StubServer Start(string[] args)
        {
            string Option(string name, string otherwise)
            {
                int i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : otherwise;
            }
            var server = new StubServer { AppVersion = Option("--app-version", "1.0.0"), CertificatePath = Path.GetFullPath(Option("--cert", "gameserver.crt")) };
            if (Option("--seed", null) is string seed)
                server.State.Seed(File.ReadAllText(seed));
            var certificate = Proxy.MakeCertificate();
            File.WriteAllText(server.CertificatePath, certificate.ExportCertificatePem());
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
            server.app = builder.Build();
            server.app.Map("/mobile/{**name}", server.Handle);
            server.app.StartAsync().Wait();
            server.proxy = new Proxy(int.Parse(Option("--proxy-port", "8888")), new Uri(server.app.Urls.First()).Port);
            return server;
        }

        /// <summary>Waits until the process is told to end (SIGTERM, as start.sh sends at its exit, or Ctrl+C).</summary>
        public void WaitForShutdown() => app.WaitForShutdown();

        public void Stop()
        {
            proxy.Stop();
            app.StopAsync().Wait();
        }

        private IResult Handle(HttpContext context, string name)
        {
            if (Offline)
            {
                context.Abort();
                return Results.Empty;
            }
            HttpRequest request = context.Request;
            IFormCollection form = request.HasFormContentType ? request.ReadFormAsync().Result : null;
            string P(string key) => request.Query.ContainsKey(key) ? request.Query[key].ToString() : form != null && form.ContainsKey(key) ? form[key].ToString() : null;
            lock (State)
            {
                if (name.StartsWith("avatars/"))
                {
                    Account owner = State.Accounts.FirstOrDefault(a => a.Avatar != null && name == "avatars/" + a.Id + ".img");
                    return owner == null ? Results.NotFound() : Results.Bytes(owner.Avatar, owner.AvatarType);
                }
                if (name.StartsWith("apple/"))
                    return Results.Redirect("thesydara:" + Apple(name.Substring(6), P));
                if (name == "get_party_standings.php" || name == "get_team_party_results.php")
                    return Results.Text(Json(name, P), "application/json");
                return Results.Text(Reply(name, P, form));
            }
        }

        private string Apple(string page, Func<string, string> P)
        {
            if (string.IsNullOrEmpty(P("nonce")) || string.IsNullOrEmpty(AppleId))
                return "ERROR:submissing";
            Account owner = State.Accounts.FirstOrDefault(a => a.AppleId == AppleId);
            switch (page)
            {
                case "apple_signup_auth.php":
                    string username = P("user")?.Trim() ?? "";
                    if (owner != null)
                        return "ERROR:subused";
                    if (username.Length < 4 || username.Length > 20 || State.Find(username) != null)
                        return "ERROR:usernameused";
                    Account account = State.Add(username);
                    account.AppleId = AppleId;
                    account.Newsletter = P("newsletter") == "1";
                    account.Active = true;
                    return "REGISTER:" + State.OpenSession(account);
                case "apple_login_auth.php":
                    return owner == null ? "ERROR:serverid" : "LOGIN:" + State.OpenSession(owner) + ";" + Hex(owner.Username);
                case "apple_add_auth.php":
                    Account user = State.Session(P("sid"), P("user"));
                    if (user == null)
                        return "ERROR:session";
                    if (owner != null && owner != user)
                        return "ERROR:subused";
                    user.AppleId = AppleId;
                    return "ADD:" + P("sid");
            }
            return "ERROR:exception1";
        }

        private static string Hex(string text) => Convert.ToHexString(Encoding.UTF8.GetBytes(text)).ToLower();

        private static string FromHex(string hex)
        {
            try { return Encoding.UTF8.GetString(Convert.FromHexString(hex ?? "")); }
            catch (FormatException) { return null; }
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>The password check of the time-salted hash: hash(time + hash(password)), with a time near the server's.</summary>
        private static bool SaltedHashMatches(Account account, string time, string hash) =>
            account.PasswordHash != null && long.TryParse(time, out long t) && Math.Abs(Now - t) <= 300
            && State.Hash(time + account.PasswordHash) == hash;

        private static bool IsEmail(string email) => email != null && System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>Joins the session's account to the party of that code, as party_login and a login with a code do.</summary>
        private string JoinParty(Account account, string code)
        {
            Party party = State.Parties.FirstOrDefault(p => p.Code.Equals(code ?? "", StringComparison.OrdinalIgnoreCase));
            if (party == null)
                return "ERR=code";
            if (party.Closed)
                return "ERR=closed";
            Team team = party.Teams.FirstOrDefault(t => t.Account == account);
            if (team == null)
            {
                if (party.Teams.Count(t => !t.Left) >= party.MaxTeams)
                    return "ERR=maxteams";
                team = new Team { Code = State.NewCode(4), Account = account, Name = account.Username };
                party.Teams.Add(team);
            }
            team.Left = false;
            return "sessionteamcode=" + team.Code + ";partyname=" + Hex(party.Name);
        }

        private Team FindTeam(string code, Account account) =>
            State.Parties.SelectMany(p => p.Teams).FirstOrDefault(t => t.Code == code && t.Account == account && account != null);

        private string AvatarUrl(Account account) => "https://www.gameserver.example/mobile/avatars/" + account.Id + ".img";

        /// <summary>Checks and stores an uploaded avatar; null when it is taken, else the error code.</summary>
        private static string SetAvatar(Account account, IFormFile file)
        {
            if (file == null)
                return "filemissing";
            if (file.ContentType != "image/png" && file.ContentType != "image/jpeg")
                return "avatarformat";
            if (file.Length == 0 || file.Length > 1024 * 1024)
                return "avatarsize";
            using var bytes = new MemoryStream();
            file.CopyTo(bytes);
            account.Avatar = bytes.ToArray();
            account.AvatarType = file.ContentType;
            return null;
        }

        /// <summary>With the answer yes, sets the avatar to the Facebook user's picture, a blank placeholder (stubs/facebook-picture.png).</summary>
        private static bool UseFacebookPicture(Account account, string answer)
        {
            if (answer == "yes")
                (account.Avatar, account.AvatarType) = (File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "facebook-picture.png")), "image/png");
            return answer == "yes";
        }

        /// <summary>Reasons why the account may not be deleted now, or null.</summary>
        private string DeletionBlock(Account account)
        {
            if (State.Parties.Any(p => !p.Closed && p.Teams.Any(t => t.Account == account && !t.Left)))
                return "ERR=activeuser";
            return account.Credits > 0 ? "ERR=unusedpackages" : null;
        }

        private string Reply(string name, Func<string, string> P, IFormCollection form)
        {
            Account session = State.Session(P("sid") ?? P("sessionid") ?? P("teamsessionid"), P("user") ?? P("username"));
            Account account;
            switch (name)
            {
                case "time.php":
                    return P("key") == TimeApiKey ? Now.ToString() : "ERR=key";
                case "get_app_version.php":
                    return AppVersion;
                case "check_session.php":
                    if (session == null)
                        return "session=no;party=no";
                    Team team = FindTeam(P("partyteamcode"), session);
                    Party teamParty = State.Parties.FirstOrDefault(p => team != null && p.Teams.Contains(team));
                    bool inParty = teamParty != null && !team.Left && !teamParty.Closed && teamParty.Code.Equals(P("partycode") ?? "", StringComparison.OrdinalIgnoreCase);
                    return "session=ok;party=" + (inParty ? "ok" : "no");
                case "close_session.php":
                    State.Sessions.Remove(P("sessionid") ?? "");
                    return "ok";
                case "check_username.php":
                    return State.Find(P("username")) == null ? "ok" : "no";
                case "login_email_2.php":
                    account = State.Find(P("user"));
                    if (account == null)
                        return "ERR=username";
                    if (!SaltedHashMatches(account, P("time"), P("pass")))
                        return "ERR=password";
                    string sid = State.OpenSession(account);
                    return "sid=" + sid + (P("code") == null ? "" : ";" + JoinParty(account, P("code")));
                case "party_login.php":
                    return session == null ? "ERR=session" : "sid=" + P("sessionid") + ";" + JoinParty(session, P("logincode"));
                case "party_logout.php":
                    if (session == null)
                        return "ERR=session";
                    team = FindTeam(P("sessionteamcode"), session);
                    if (team == null)
                        return "ERR=notfound";
                    team.Left = true;
                    return "ok";
                case "answer.php":
                    return Answer(session, P("partyteamcode"), P("answer"));
                case "openAnswerFromRemote.php":
                    team = FindTeam(P("partyteamcode"), session);
                    Party party = State.Parties.FirstOrDefault(p => team != null && p.Teams.Contains(team));
                    Question question = party?.Questions.ElementAtOrDefault(party.Current);
                    if (question?.Open == null || question.ReservedBy != team.Code || !question.AnsweredBy.Add(team.Code + "/open"))
                        return "ERR=notreserved";
                    bool right = string.Equals(P("answer")?.Trim(), question.Open, StringComparison.OrdinalIgnoreCase);
                    if (right)
                        team.Score += question.Points;
                    return "ok=" + (right ? question.Points : 0);
                case "login_facebook.php":
                    account = State.Accounts.FirstOrDefault(a => a.FacebookId != null && a.FacebookId == P("facebookid"));
                    return account == null ? "ERR=facebookUnregistered" : "sid=" + State.OpenSession(account) + ";username=" + account.Username;
                case "signup_facebook.php":
                    if (P("token") != "fb-" + P("facebookid") || string.IsNullOrEmpty(P("facebookid")))
                        return "ERR=facebookIdMismatch";
                    if (State.Find(P("username")) != null || P("username").Trim().Length < 4)
                        return "ERR=username";
                    if (State.Accounts.Any(a => a.FacebookId == P("facebookid")))
                        return "ERR=facebookIdAlreadyUsed";
                    account = State.Add(P("username").Trim());
                    account.FacebookId = P("facebookid");
                    account.Newsletter = P("subscribenewsletter") == "yes";
                    UseFacebookPicture(account, P("useprofilepicture"));
                    account.Active = true;
                    return "sid=" + State.OpenSession(account);
                case "signup_email.php":
                    string username = HttpUtility.UrlDecode(P("user") ?? "").Trim();
                    string email = FromHex(P("email"));
                    if (!IsEmail(email))
                        return "ERR=invalidemail";
                    if (username.Length < 4 || username.Length > 20 || State.Find(username) != null)
                        return "ERR=username";
                    account = State.Add(username);
                    account.Email = email;
                    account.PasswordHash = P("hash");
                    account.Newsletter = P("newsletter") == "1";
                    account.ActivationCode = State.NewCode(3);
                    State.Mail(account, "activation code " + account.ActivationCode);
                    string avatarError = form.Files["avatar"] == null ? null : SetAvatar(account, form.Files["avatar"]);
                    return "sid=" + State.OpenSession(account) + (avatarError == null ? "" : ";ERR=" + avatarError);
                case "send_password_recovery_request.php":
                    var owners = P("username") != null ? State.Accounts.Where(a => a == State.Find(P("username"))).ToList()
                        : State.Accounts.Where(a => a.Email.Equals(P("email") ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (owners.Count == 0)
                        return P("username") != null ? "ERR=username" : "ERR=email";
                    if (owners.Count > 1)
                        return "multiple";
                    string code = RandomCode();
                    State.RecoveryCodes[code] = new Recovery { Account = owners[0], Expires = DateTime.Now.AddMinutes(30) };
                    State.Mail(owners[0], "password recovery code " + code);
                    return "ok";
                case "send_password_recovery_code.php":
                    if (P("code") == null || P("code").Length != 6 || !P("code").All(char.IsDigit))
                        return "ERR=codeinvalid";
                    if (!State.RecoveryCodes.TryGetValue(P("code"), out Recovery recovery))
                        return "ERR=codenotfound";
                    State.RecoveryCodes.Remove(P("code"));
                    if (recovery.Expires < DateTime.Now)
                        return "ERR=codeexpired";
                    recovery.Account.PasswordHash = P("hash");
                    return "ok=" + recovery.Account.Username;
                case "resend_activation_code.php":
                    if (session == null)
                        return "session";
                    if (session.Active)
                        return "notfound";
                    if (++session.ActivationMails > 3)
                        return "toomany";
                    State.Mail(session, "activation code " + session.ActivationCode);
                    return "ok";
            }
            if (session == null)
                return "ERR=session";
            return Profile(name, session, P, form);
        }

        private static string RandomCode() => System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000000).ToString("D6");

        private string Answer(Account account, string teamCode, string letter)
        {
            Team team = FindTeam(teamCode, account);
            Party party = State.Parties.FirstOrDefault(p => team != null && p.Teams.Contains(team));
            Question question = party?.Questions.ElementAtOrDefault(party.Current);
            if (question == null || party.Closed || team.Left)
                return "ERR=notfound";
            int status = 0, points = 0;
            if (question.Open != null)
            {
                question.ReservedBy ??= team.Code;
                status = question.ReservedBy == team.Code ? 1 : 2;
                points = question.Points;
            }
            else if (question.AnsweredBy.Add(team.Code) && letter == question.Answer)
            {
                points = question.Points;
                team.Score += points;
            }
            return team.Code + ";1000;" + status + ";" + points;
        }

        private string Profile(string name, Account account, Func<string, string> P, IFormCollection form)
        {
            switch (name)
            {
                case "get_user_data.php":
                    var data = new StringBuilder("credits=" + account.Credits + ";email=" + account.Email + ";newsletter=" + (account.Newsletter ? 1 : 0)
                        + ";haspassword=" + (account.PasswordHash != null ? 1 : 0) + ";active=" + (account.Active ? 1 : 0));
                    if (account.Avatar != null)
                        data.Append(";avatar=" + AvatarUrl(account));
                    if (account.FacebookId != null)
                        data.Append(";facebookid=" + account.FacebookId);
                    if (account.AppleId != null)
                        data.Append(";applesub=" + account.AppleId);
                    if (account.SubscriptionStart != null && account.SubscriptionEnd != null)
                        data.Append(";startdate=" + account.SubscriptionStart + ";enddate=" + account.SubscriptionEnd);
                    return data.ToString();
                case "update_avatar.php":
                    return SetAvatar(account, form?.Files["avatar"]) is string error ? "ERR=" + error : "ok";
                case "delete_avatar.php":
                    if (account.Avatar == null)
                        return "ERR=noavatar";
                    account.Avatar = null;
                    return "ok";
                case "remove_facebook_connection.php":
                    if (account.PasswordHash == null && account.AppleId == null)
                        return "ERR=noalternative";
                    account.FacebookId = null;
                    return "ok";
                case "connect_facebook.php":
                    if (P("token") != "fb-" + P("facebookid") || string.IsNullOrEmpty(P("facebookid")))
                        return "ERR=facebookIdMismatch";
                    if (State.Accounts.Any(a => a != account && a.FacebookId == P("facebookid")))
                        return "ERR=facebookIdAlreadyUsed";
                    account.FacebookId = P("facebookid");
                    return UseFacebookPicture(account, P("useprofilepicture")) ? "ok=" + AvatarUrl(account) : "ok";
                case "remove_apple_connection.php":
                    if (account.PasswordHash == null && account.FacebookId == null)
                        return "ERR=noalternative";
                    account.AppleId = null;
                    return "ok";
                case "update_username.php":
                    string newName = FromHex(P("newuser"))?.Trim();
                    if (newName == account.Username)
                        return "ERR=same";
                    if (newName == null || newName.Length < 4 || newName.Length > 20 || State.Find(newName) != null)
                        return "ERR=used";
                    account.Username = newName;
                    return "ok";
                case "update_newsletter.php":
                    if (P("newsletter") != "0" && P("newsletter") != "1")
                        return "ERR=value";
                    if (account.Newsletter == (P("newsletter") == "1"))
                        return "ERR=same";
                    account.Newsletter = P("newsletter") == "1";
                    return "ok";
                case "update_email.php":
                    string email = FromHex(P("email"));
                    if (!IsEmail(email))
                        return "ERR=invalidemail";
                    if (email.Equals(account.Email, StringComparison.OrdinalIgnoreCase))
                        return "ERR=same";
                    if (!SaltedHashMatches(account, P("time"), P("hash")))
                        return "ERR=password";
                    account.Email = email;
                    return "ok";
                case "create_password.php":
                    if (account.PasswordHash != null)
                        return "ERR=haspassword";
                    account.PasswordHash = P("hash");
                    return "ok";
                case "update_password.php":
                    if (!SaltedHashMatches(account, P("time"), P("oldhash")))
                        return "ERR=password";
                    if (P("newhash") == account.PasswordHash)
                        return "ERR=same";
                    account.PasswordHash = P("newhash");
                    return "ok";
                case "check_delete_account.php":
                    return DeletionBlock(account) ?? "ok";
                case "delete_account.php":
                    if (DeletionBlock(account) is string block)
                        return block;
                    if (account.PasswordHash != null && !SaltedHashMatches(account, P("time"), P("passHash")))
                        return "ERR=password";
                    State.Accounts.Remove(account);
                    return "ok";
                case "get_party_stats.php":
                    var teams = State.Parties.SelectMany(p => p.Teams.Where(t => t.Account == account).Select(t => (Party: p, Team: t))).ToList();
                    return "wins=" + teams.Count(t => t.Party.PositionOf(t.Team) == 1) + ";parties=" + teams.Count
                        + ";score=" + teams.Sum(t => t.Team.Score) + ";position=" + teams.Sum(t => t.Party.PositionOf(t.Team));
            }
            return "ERR=unknown";
        }

        private string Json(string name, Func<string, string> P)
        {
            Account account = State.Session(P("sid"), P("user"));
            if (account == null)
                return "{\"error\":\"session\"}";
            if (name == "get_party_standings.php")
            {
                Party party = State.Parties.FirstOrDefault(p => p.Id.ToString() == P("partyId"));
                if (party == null)
                    return "{\"error\":\"notfound\"}";
                return JsonSerializer.Serialize(new
                {
                    partyName = party.Name,
                    partyDateTime = party.DateTime,
                    scores = party.Teams.OrderBy(party.PositionOf).Select(t => new { teamName = t.Name, score = t.Score, position = party.PositionOf(t) }),
                });
            }
            var results = State.Parties.Where(p => p.Teams.Any(t => t.Account == account)).OrderByDescending(p => p.DateTime)
                .Select(p => (Party: p, Team: p.Teams.First(t => t.Account == account))).ToList();
            int start = int.TryParse(P("start"), out int s) ? s : 0, size = int.TryParse(P("size"), out int z) ? z : 20;
            return JsonSerializer.Serialize(new
            {
                isCompleted = start + size >= results.Count,
                results = results.Skip(start).Take(size).Select(r => new { id = r.Party.Id, name = r.Party.Name, dateTime = r.Party.DateTime, score = r.Team.Score, position = r.Party.PositionOf(r.Team) }),
            });
        }
    }
}
