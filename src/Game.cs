/*
 * Runs the web game. On Start it asks the web controller to create a game, then polls for input at
 * intervals drawn from m_inputFrequency. Each successful poll copies a ScenePlayer for each new
 * web player id, feeds that player's queued input lines as actions and destroys players no longer
 * listed. Players who begin a ritual are gathered; after m_ritualTime the end sequence counts as
 * active, and after m_ritualEndSequenceTime more the top scorers level up.
 */
using UnityEngine;
using System.Collections.Generic;

public class Game : Singleton<Game>
{
    /// <summary>
    /// Names are matched case-insensitively against the first input word, so "SAY hi" picks Say.
    /// </summary>
    public enum eAction
    {
        Say,
        Get,
        Action,
        Item,
    }

    [SerializeField] private string m_gameName = "Game";
    [SerializeField] private ScenePlayer m_playerPrefab;
    [SerializeField] private Environment m_environment;
    [SerializeField] private MinMaxRange m_inputFrequency = new MinMaxRange(1.0f, 1.0f);
    [SerializeField] private float m_ritualTime = 10.0f;
    [SerializeField] private float m_ritualEndSequenceTime = 3.0f;

    private Dictionary<uint, ScenePlayer> m_players = new Dictionary<uint, ScenePlayer>();
    private List<ScenePlayer> m_ritualPlayers = new List<ScenePlayer>();
    /// <summary>
    /// The time the first participant joined; it has meaning only while m_ritualPlayers is not
    /// empty.
    /// </summary>
    private float m_ritualStartTime;

    public Environment GetEnvironment()
    {
        return m_environment;
    }

    public bool GetRitualEndSequenceActive()
    {
        // With the defaults of 10 and 3 s, a ritual begun at t=5 reports its end sequence from
        // t=15, and Update ends it at t=18.
        return m_ritualPlayers.Count > 0 && Time.time >= m_ritualStartTime + m_ritualTime;
    }

    public void OnPlayerBeginRitual(GameObject player)
    {
        // The first player starts the ritual, each player joins once.
        if (m_ritualPlayers.Count == 0)
        {
            m_ritualStartTime = Time.time;
        }
        ScenePlayer scenePlayer = player.GetComponent<ScenePlayer>();
        if (!m_ritualPlayers.Contains(scenePlayer))
        {
            m_ritualPlayers.Add(scenePlayer);
        }
    }

    private void Start()
    {
        SystemWebGameController.Get.CreateGame(m_gameName, error => Debug.Log(string.IsNullOrEmpty(error) ? "Web game created: " + m_gameName : "No web game: " + error));
    }

    private void Update()
    {
        if (SystemTime.TimePassed(m_inputFrequency))
        {
            SystemWebGameController.Get.GetInput(OnGetInput);
            // The default range of 1 to 1 polls once a second.
            m_inputFrequency.Randomise();
        }

        if (m_ritualPlayers.Count > 0 && Time.time >= m_ritualStartTime + m_ritualTime + m_ritualEndSequenceTime)
        {
            EndRitual();
        }
    }

    private void OnGetInput(string error)
    {
        if (!string.IsNullOrEmpty(error))
        {
            return;
        }

        List<SystemWebGameController.WebPlayer> webPlayers = SystemWebGameController.Get.GetPlayers();
        foreach (SystemWebGameController.WebPlayer webPlayer in webPlayers)
        {
            ScenePlayer player;
            // Only an id not seen before gets a new player, placed at a random point in the spawn
            // area.
            if (!m_players.TryGetValue(webPlayer.m_id, out player))
            {
                Vector3 position = TalvebexUtil.GetRandomPositionWithinBoxCollider(m_environment.GetSpawnArea());
                player = Instantiate(m_playerPrefab, position, Quaternion.identity);
                player.SetWebPlayerId(webPlayer.m_id);
                player.SetName(webPlayer.m_name);
                m_players.Add(webPlayer.m_id, player);
            }

            string input = SystemWebGameController.Get.GetNextInput((int)webPlayer.m_id);
            // Each poll drains every queued line for this player; the loop stops at the first
            // null.
            while (input != null)
            {
                StartAction(player, input);
                input = SystemWebGameController.Get.GetNextInput((int)webPlayer.m_id);
            }
        }

        // Remove players that left.
        foreach (uint id in new List<uint>(m_players.Keys))
        {
            if (!webPlayers.Exists(x => x.m_id == id))
            {
                Destroy(m_players[id].gameObject);
                m_players.Remove(id);
            }
        }
    }

    private void StartAction(ScenePlayer player, string input)
    {
        // Input is "<action> [data]", e.g. "say hello all" or "get Big".
        string[] words = input.Trim().Split(new char[] { ' ' }, 2);
        foreach (eAction action in System.Enum.GetValues(typeof(eAction)))
        {
            if (string.Equals(action.ToString(), words[0], System.StringComparison.OrdinalIgnoreCase))
            {
                player.StartAction(action, words.Length > 1 ? words[1] : string.Empty);
                return;
            }
        }
        Debug.Log("Unknown action from " + player.GetName() + ": " + input);
    }

    private void EndRitual()
    {
        // Participants still there with the highest inventory score win.
        m_ritualPlayers.RemoveAll(x => x == null);
        // Ties all win: scores 5, 5 and 3 level up both 5s. If every score is 0, all participants
        // win.
        int bestScore = 0;
        foreach (ScenePlayer player in m_ritualPlayers)
        {
            if (player.GetInventoryScore() > bestScore)
            {
                bestScore = player.GetInventoryScore();
            }
        }
        foreach (ScenePlayer player in m_ritualPlayers)
        {
            bool won = player.GetInventoryScore() == bestScore;
            if (won)
            {
                player.SetLevel(player.GetLevel() + 1);
            }
            player.OnRitualEnd(won);
        }
        // Clearing restarts the cycle, so the next OnPlayerBeginRitual sets a new start time.
        m_ritualPlayers.Clear();
    }
}
