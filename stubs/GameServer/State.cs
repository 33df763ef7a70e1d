// Part of the stand-in game server: its state, kept in memory, and the seed file that opens parties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameServer
{
    public class Account
    {
        public int Id;
        public string Username, Email = "", PasswordHash, FacebookId, AppleId, ActivationCode;
        public bool Newsletter, Active;
        public byte[] Avatar;
        public string AvatarType;
        public long? SubscriptionStart, SubscriptionEnd;
        public int Credits, ActivationMails;
    }

    public class Question
    {
        public string Answer, Open;
        public int Points;
        public string ReservedBy;
        public HashSet<string> AnsweredBy = new HashSet<string>();
    }

    public class Team
    {
        public string Code;
        public Account Account;
        public string Name;
        public int Score;
        public bool Left;
    }

    public class Party
    {
        public int Id;
        public string Name, Code;
        public DateTime DateTime;
        public bool Closed;
        public int MaxTeams = 20, Current;
        public List<Question> Questions = new List<Question>();
        public List<Team> Teams = new List<Team>();

        public int PositionOf(Team team) => 1 + Teams.Count(t => t.Score > team.Score);
    }

    public class Recovery
    {
        public Account Account;
        public DateTime Expires;
    }

    public class State
    {
        public readonly List<Account> Accounts = new List<Account>();
        public readonly Dictionary<string, Account> Sessions = new Dictionary<string, Account>();
        public readonly List<Party> Parties = new List<Party>();
        public readonly Dictionary<string, Recovery> RecoveryCodes = new Dictionary<string, Recovery>();
        /// <summary>The mails the server sent, as "address: text"; the stub prints them instead of sending them.</summary>
        public readonly List<string> Outbox = new List<string>();

        public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
        public static string NewCode(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLower();

        public Account Find(string username) => Accounts.FirstOrDefault(a => a.Username.Equals(username ?? "", StringComparison.OrdinalIgnoreCase));

        public Account Add(string username)
        {
            var account = new Account { Id = Accounts.Count == 0 ? 1 : Accounts.Max(a => a.Id) + 1, Username = username };
            Accounts.Add(account);
            return account;
        }

        public string OpenSession(Account account)
        {
            string sid = NewCode(16);
            Sessions[sid] = account;
            return sid;
        }

        /// <summary>The account of that session, and only if it is that user's when a user is named.</summary>
        public Account Session(string sid, string username = null)
        {
            if (sid == null || !Sessions.TryGetValue(sid, out Account account) || !Accounts.Contains(account))
                return null;
            return username == null || account.Username == username ? account : null;
        }

        public void Mail(Account account, string text)
        {
            Outbox.Add(account.Email + ": " + text);
            Console.WriteLine("Mail to " + account.Email + ": " + text);
        }

        /// <summary>
        /// Opens the accounts and parties of a seed file:
        /// {"accounts":[{"username","password","email","credits","active","subscriptionStart","subscriptionEnd"}],
        ///  "parties":[{"name","code","date","closed","maxTeams","current","questions":[{"answer"|"open","points"}],"teams":[{"name","score"}]}]}
        /// </summary>
        public void Seed(string json)
        {
            using var seed = JsonDocument.Parse(json);
            JsonElement root = seed.RootElement;
            string Text(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) ? v.GetString() : null;
            int Number(JsonElement e, string name, int otherwise) => e.TryGetProperty(name, out JsonElement v) ? v.GetInt32() : otherwise;
            if (root.TryGetProperty("accounts", out JsonElement accounts))
                foreach (JsonElement a in accounts.EnumerateArray())
                {
                    Account account = Add(Text(a, "username"));
                    account.PasswordHash = Text(a, "password") == null ? null : Hash(Text(a, "password"));
                    account.Email = Text(a, "email") ?? "";
                    account.Credits = Number(a, "credits", 0);
                    account.Active = !a.TryGetProperty("active", out JsonElement active) || active.GetBoolean();
                    // The subscription's start and end, in Unix seconds.
                    account.SubscriptionStart = a.TryGetProperty("subscriptionStart", out JsonElement start) ? start.GetInt64() : null;
                    account.SubscriptionEnd = a.TryGetProperty("subscriptionEnd", out JsonElement end) ? end.GetInt64() : null;
                }
            if (root.TryGetProperty("parties", out JsonElement parties))
                foreach (JsonElement p in parties.EnumerateArray())
                {
                    var party = new Party
                    {
                        Id = Parties.Count + 1,
                        Name = Text(p, "name"),
                        Code = Text(p, "code"),
                        DateTime = Text(p, "date") == null ? DateTime.Now : DateTime.Parse(Text(p, "date")),
                        Closed = p.TryGetProperty("closed", out JsonElement closed) && closed.GetBoolean(),
                        MaxTeams = Number(p, "maxTeams", 20),
                        Current = Number(p, "current", 0),
                    };
                    if (p.TryGetProperty("questions", out JsonElement questions))
                        foreach (JsonElement q in questions.EnumerateArray())
                            party.Questions.Add(new Question { Answer = Text(q, "answer"), Open = Text(q, "open"), Points = Number(q, "points", 10) });
                    if (p.TryGetProperty("teams", out JsonElement teams))
                        foreach (JsonElement t in teams.EnumerateArray())
                            party.Teams.Add(new Team { Code = NewCode(4), Name = Text(t, "name"), Account = Find(Text(t, "name")), Score = Number(t, "score", 0), Left = party.Closed });
                    Parties.Add(party);
                }
        }
    }
}
