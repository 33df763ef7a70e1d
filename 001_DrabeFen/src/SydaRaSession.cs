/*
 * Holds one shared signed-in user and an optional current party for the whole app. GetInstance
 * creates the shared object on first use; SetSession and EnterParty fill it, and CloseSession
 * tells the server, then clears the user, the session id and the party. Save writes the shared
 * state to Preferences, or nulls if no instance exists yet. Load reads that state back into the
 * shared instance, restoring a party only under a valid session.
 */
using System;
using Xamarin.Essentials;

namespace DrabeFen
{
	class SydaRaPartySession
    {
		public string PartyName { get; private set; }
		public string PartyCode { get; private set; }
		/// <summary>
		/// Unlike the name and code, the team code can still be changed after the party is entered.
		/// </summary>
		public string PartyTeamCode { get; set; }

		internal SydaRaPartySession(string partyName, string partyCode, string partyTeamCode)
        {
			PartyName = partyName;
			PartyCode = partyCode;
			PartyTeamCode = partyTeamCode;
        }
    }

	class SydaRaSession
	{
		private static SydaRaSession singleton;

		public string Username { get; set; }
		public string SessionId { get; private set; }
		public SydaRaPartySession PartySession { get; private set; }

		private SydaRaSession()
		{
			Username = null;
			SessionId = null;
		}

		public static SydaRaSession GetInstance()
		{
			if (singleton == null)
				singleton = new SydaRaSession();
			return singleton;
		}

		public void SetSession(string username, string sessionId)
		{
			Username = username;
			SessionId = sessionId;
		}

		public async System.Threading.Tasks.Task CloseSession()
		{
			// The server is contacted only when an id exists; if the request throws, the fields
			// below are left unchanged.
			if (SessionId != null)
			{
				using System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
				await client.GetAsync("https://www.app-backend.example/mobile/close_session.php?sessionid=" + SessionId);
			}

			Username = null;
			SessionId = null;
			PartySession = null;
		}

		/// <summary>
		/// Static, so callers can check without creating the instance; returns false before
		/// GetInstance or Load has run.
		/// </summary>
		public static bool IsSessionOpen()
		{
			return singleton != null && singleton.SessionId != null;
		}

		public void EnterParty(string partyName, string partyCode, string partyTeamCode)
		{
			PartySession = new SydaRaPartySession(partyName, partyCode, partyTeamCode);
		}

		public void LeaveParty()
        {
			PartySession = null;
        }

        #region Load/Save

		public static void Save()
        {
			// With no instance yet, null is written for every key.
			Preferences.Set("SydaRaSession.Username", singleton == null ? null : singleton.Username);
			Preferences.Set("SydaRaSession.SessionId", singleton == null ? null : singleton.SessionId);

			SydaRaPartySession session = singleton == null ? null : singleton.PartySession;
			Preferences.Set("SydaRaPartySession.PartyName", session == null ? null : session.PartyName);
			Preferences.Set("SydaRaPartySession.PartyCode", session == null ? null : session.PartyCode);
			Preferences.Set("SydaRaPartySession.PartyTeamCode", session == null ? null : session.PartyTeamCode);
		}

		public static void Load()
        {
			SydaRaSession session = GetInstance();

			session.Username = Preferences.Get("SydaRaSession.Username", null);
			session.SessionId = Preferences.Get("SydaRaSession.SessionId", null);

			// Keeps only a complete login: if exactly one value was stored, for example a user
			// name with no session id, both are dropped.
			if ((session.Username != null) != (session.SessionId != null))
            {
				session.Username = null;
				session.SessionId = null;
			}

			// A party is restored only with a session and all three stored values; otherwise
			// PartySession keeps whatever it already held.
			if (session.SessionId != null)
            {
				string partyName = Preferences.Get("SydaRaPartySession.PartyName", null);
				string partyCode = Preferences.Get("SydaRaPartySession.PartyCode", null);
				string partyTeamCode = Preferences.Get("SydaRaPartySession.PartyTeamCode", null);

				if (partyName != null && partyCode != null && partyTeamCode != null)
					session.PartySession = new SydaRaPartySession(partyName, partyCode, partyTeamCode);
            }
		}

        #endregion
	}
}
