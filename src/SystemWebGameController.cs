/*
 * Talks to the game server through form POSTs run as coroutines. CoroutineCreateGame registers a
 * game name and stores the returned id, which marks the game active. Input polls post nothing
 * until that has happened. Each poll replaces the known player set with the server's list and
 * appends every reported input to its player's queue, which GetNextInput drains oldest first.
 * SendOutput posts per-player messages back, and OnDestroy asks the server to delete an active
 * game.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SystemWebGameController : Singleton<SystemWebGameController>
{
    // JSON responses
    // {"GameId" : 123123, "GameName" : "My game"}
    // {"Players" : [1, "Joe"], "Inputs" : [1, "woop"]}

    public class WebPlayer
    {
        /// <summary>
        /// Server-assigned id, also used as the key in m_players.
        /// </summary>
        public uint m_id;
        public string m_name;
        /// <summary>
        /// First-in, first-out queue of input strings not yet read by GetNextInput.
        /// </summary>
        public List<string> m_input = new List<string>();
    }

    private static readonly string URL_CREATEGAME = "http://game-server.example/creategame.php";
    private static readonly string URL_GETINPUT = "http://game-server.example/getinput.php";
    private static readonly string URL_DESTROYGAME = "http://game-server.example/deletegame.php";
    private static readonly string URL_ADDOUTPUT = "http://game-server.example/addoutput.php";

    public delegate void CallbackGameCreate(string error);

    private bool m_gameActive = false;
    /// <summary>
    /// uint.MaxValue until a create request succeeds; sent with every later request.
    /// </summary>
    private uint m_gameId = uint.MaxValue;
    private string m_gameName = string.Empty;
    private Dictionary<uint, WebPlayer> m_players = new Dictionary<uint, WebPlayer>();

    public string GetGameName()
    {
        return m_gameName;
    }

    public void CreateGame(string name, CallbackGameCreate callback)
    {
        //  start coroutine
        StartCoroutine(CoroutineCreateGame(name, callback));
    }

    public List<WebPlayer> GetPlayers()
    {
        // Returns a copy, so callers can iterate it while polls modify m_players.
        return new List<WebPlayer>(m_players.Values);
    }

    public void DestroyGame()
    {
        // Nothing is posted unless a game was created; the request is started without waiting for
        // or checking its result.
        if (m_gameActive)
        {
            WWWForm form = new WWWForm();
            form.AddField("GameId", m_gameId.ToString());
            WWW download = new WWW(URL_DESTROYGAME, form);
        }
    }

    private IEnumerator CoroutineDestroyGame(WWW download)
    {
        yield return download;
    }

    public delegate void CallbackGetInput(string error);

    public void GetInput(CallbackGetInput callbackGetInput)
    {
        StartCoroutine(CoroutineGetInput(callbackGetInput));
    }

    public string GetNextInput(int playerId)
    {
        // Oldest input first.
        WebPlayer webPlayer;
        // The int id is cast to uint to match the dictionary key; an unknown player or an empty
        // queue gives null.
        if (m_players.TryGetValue((uint)playerId, out webPlayer) && webPlayer.m_input.Count > 0)
        {
            string input = webPlayer.m_input[0];
            webPlayer.m_input.RemoveAt(0);
            return input;
        }
        return null;
    }

    public void SendOutput(uint playerId, string data)
    {
        StartCoroutine(CoroutineSendOutput(playerId, data));
    }

    private IEnumerator CoroutineSendOutput(uint playerId, string data)
    {
        WWWForm form = new WWWForm();
        // Posts the game id, player id and output text; the response body is only logged.
        form.AddField("gameId", m_gameId.ToString());
        form.AddField("playerId", playerId.ToString());
        form.AddField("output", data);
        WWW download = new WWW(URL_ADDOUTPUT, form);
        yield return download;

        // DEBUG
        Debug.Log(download.text);
    }

    private void Awake()
    {
        SetSingleton();
        DontDestroyOnLoad(this);
    }

    private void Start()
    {
    }

    private void Update()
    {

    }

    private IEnumerator CoroutineCreateGame(string gameName, CallbackGameCreate callback)
    {
        string error = null;
        // The name is stored before the request, so it is kept even when creation fails.
        m_gameName = gameName;

        WWWForm form = new WWWForm();
        form.AddField("GameName", gameName);
        WWW download = new WWW(URL_CREATEGAME, form);
        yield return download;
        // A transport error, an Error field in the JSON or a parse exception each sets error, and
        // any of them leaves the game inactive.
        if (!string.IsNullOrEmpty(download.error))
        {
            error = "Error creating game: " + download.error;
            Debug.Log(error);
        }
        else
        {
            // Parse json
            // Example {"GameId": 5, "GameName": "Bla"}
            try
            {
                var json = SimpleJSON.JSON.Parse(download.text);
                var jsonError = json["Error"];
                if (jsonError != null)
                {
                    error = "Error creating game: " + jsonError.Value;
                    Debug.Log(error);
                }
                else
                {
                    m_gameId = (uint)json["GameId"].AsInt;
                }
            }
            catch (System.Exception exception)
            {
                // Parse failures report a fixed message; the exception text goes only to the log.
                error = "Error creating game: Ask Sam...";
                Debug.Log("Exception: " + exception.Message);
            }
        }
        if (string.IsNullOrEmpty(error))
        {
            m_gameActive = true;
        }

        if(callback != null)
        {
            // The callback gets null on success and the error text otherwise.
            callback(error);
        }
    }

    private IEnumerator CoroutineGetInput(CallbackGetInput callback)
    {
        // When no game is active, nothing is sent and the callback is never invoked.
        if (m_gameActive)
        {
            string error = null;

            WWWForm form = new WWWForm();
            form.AddField("GameId", m_gameId.ToString());
            WWW download = new WWW(URL_GETINPUT, form);
            yield return download;
            if (!string.IsNullOrEmpty(download.error))
            {
                error = "Error getting input: " + download.error;
                Debug.Log(error);
            }
            var json = default(SimpleJSON.JSONNode);

            if(string.IsNullOrEmpty(error))
            {
                try
                {
                    json = SimpleJSON.JSON.Parse(download.text);
                }
                catch (System.Exception exception)
                {
                    error = "Error getting input: Ask Sam...";
                    Debug.Log("Exception: " + exception.Message);
                }
            }

            if(string.IsNullOrEmpty(error))
            {
                var jsonError = json["Error"];
                if (jsonError != null)
                {
                    error = "Error getting input: " + jsonError.Value;
                    Debug.Log(error);
                }
            }

            if(string.IsNullOrEmpty(error))
            {
                var webIdsFound = new Dictionary<uint, bool>();

                var playersJsonArray = json["Players"].AsArray;
                // Players is a flat array of alternating ids and names, read two at a time through
                // the extra ++i. For [1, "A", 2, "B"], i starts at 0 and then 2. A trailing
                // unpaired element is skipped by the Count - 1 bound.
                for(int i = 0; i < playersJsonArray.Count - 1; i++)
                {
                    uint webPlayerId = (uint)playersJsonArray[i].AsInt;
                    string webName = playersJsonArray[++i].Value.DecodeHtmlChars();

                    // Names of players who are already known are not updated.
                    if(!m_players.ContainsKey(webPlayerId))
                    {
                        m_players.Add(webPlayerId, 
                            new WebPlayer(){m_id = webPlayerId, m_name = webName});
                    }
                    webIdsFound[webPlayerId] = true;
                }

                var removeWebIds = new List<uint>();
                // Players missing from this response are removed, and their unread inputs are lost
                // with them.
                foreach(KeyValuePair<uint, WebPlayer> kvPair in m_players)
                {
                    if(!webIdsFound.ContainsKey(kvPair.Key))
                    {
                        removeWebIds.Add(kvPair.Key);
                    }
                }
                foreach(uint removeWebId in removeWebIds)
                {
                    m_players.Remove(removeWebId);
                }

                var inputJsonArray = json["Inputs"].AsArray;
                // Inputs uses the same id and text pairing; inputs for ids not in m_players are
                // dropped.
                for(int i = 0; i < inputJsonArray.Count - 1; i++)
                {
                    uint webPlayerId = (uint)inputJsonArray[i].AsInt;
                    string webInput = inputJsonArray[++i].Value.DecodeHtmlChars();

                    WebPlayer webPlayer = null;
                    if(m_players.TryGetValue(webPlayerId, out webPlayer))
                    {
                        m_players[webPlayerId].m_input.Add(webInput);
                    }
                }
            }
            if(callback != null)
            {
                callback(error);
            }
        }
    }

    public void Test()
    {
        // Runs one input poll with no callback.
        StartCoroutine(CoroutineGetInput(null));
    }

    private void OnApplicationQuit()
    {
    }

    private void OnDestroy()
    {
        // Destroying this object deletes the server game if one is active.
        DestroyGame();
    }

}
