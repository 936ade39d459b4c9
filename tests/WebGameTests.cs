/*
 * Xunit tests of the game's web controller against an in-process GameServer on a free local port.
 * A module initializer makes s_proxy the default proxy, and each test's constructor points it at
 * that test's server, so the test's own posts and the game's calls both reach that server. Dispose
 * quits the scene before stopping the server. Helpers join players and type inputs the way the
 * players' page would, and GameId also serves as a wait for the game to create its web game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;
using Xunit;
using static GameTests;

// The game server stand-in runs in-process; the game reaches it through a proxy, as with http_proxy.
public class WebGameTests : IDisposable
{
    static readonly WebProxy s_proxy = new WebProxy();
    static readonly HttpClient s_client = new HttpClient();
    readonly GameServer m_server;

    /// <summary>
    /// Runs when the module loads, ahead of any test, so every HttpClient that relies on the
    /// default proxy goes through s_proxy.
    /// </summary>
    [ModuleInitializer]
    internal static void SetProxy()
    {
        HttpClient.DefaultProxy = s_proxy;
    }

    public WebGameTests()
    {
        int port = FreePort();
        m_server = new GameServer(port);
        // Changing the shared proxy's address sends later requests to this test's fresh server.
        s_proxy.Address = new Uri("http://127.0.0.1:" + port);
        Scene.Build(maxPickups: 0);
    }

    public void Dispose()
    {
        Engine.Quit();
        // Quitting first lets any calls the game makes on quit still reach the running server.
        m_server.Stop();
    }

    static int FreePort()
    {
        // Port 0 asks the system for any free port, which is read back and then released for
        // GameServer to take.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    string GameId()
    {
        // Returns only once the server holds exactly one game and the controller's m_gameActive is
        // set.
        Until(() => m_server.Games.Count == 1 && Scene.Get<bool>(SystemWebGameController.Get, "m_gameActive"));
        return m_server.Games.Keys.Single().ToString();
    }

    static JsonElement Post(string call, params string[] fields)
    {
        // Fields alternate name and value and are paired by Chunk(2), so ("GameId", "1",
        // "PlayerName", "Ann") gives GameId=1&PlayerName=Ann.
        var form = new FormUrlEncodedContent(fields.Chunk(2).Select(f => KeyValuePair.Create(f[0], f[1])));
        HttpResponseMessage response = s_client.PostAsync("http://game-server.example/" + call, form).Result;
        return JsonSerializer.Deserialize<JsonElement>(response.Content.ReadAsStringAsync().Result);
    }

    string Join(string name)
    {
        return Post("join.php", "GameId", GameId(), "PlayerName", name).GetProperty("PlayerId").ToString();
    }

    void Type(string player, params string[] inputs)
    {
        foreach (string input in inputs)
        {
            // Makes one addinput call per input, in order, so the inputs queue oldest first.
            Post("addinput.php", "GameId", GameId(), "PlayerId", player, "Input", input);
        }
    }

    static string Poll()
    {
        // "no answer" marks that the callback has not run yet, because a null error means the poll
        // succeeded.
        string error = "no answer";
        SystemWebGameController.Get.GetInput(e => error = e);
        Until(() => error != "no answer");
        return error;
    }

    [Fact]
    public void TheGameCreatesItsWebGameAndHearsOfErrors()
    {
        GameId();
        // The game creates a web game named "Phone Game" at start. An empty name comes back as the
        // server's error behind the controller's prefix.
        Assert.Equal("Phone Game", m_server.Games.Values.Single().Name);
        string error = null;
        SystemWebGameController.Get.CreateGame("", e => error = e);
        Until(() => error != null);
        Assert.Equal("Error creating game: No game name", error);

        error = null;
        // With the server stopped the request itself fails, so the test checks only the prefix.
        m_server.Stop();
        SystemWebGameController.Get.CreateGame("Phone Game", e => error = e);
        Until(() => error != null);
        Assert.StartsWith("Error creating game: ", error);
    }

    [Fact]
    public void APollBringsThePlayersAndTheirInputsOldestFirst()
    {
        // Game.Get's object is deactivated, and the test reads the polled inputs itself through
        // GetNextInput.
        Game.Get.gameObject.SetActive(false);
        SystemWebGameController web = SystemWebGameController.Get;
        web.CreateGame("Poll", null);
        // The server stores "Tom & Jerry" HTML-encoded as "Tom &amp; Jerry", yet the test expects
        // the plain name from GetPlayers.
        string game = GameId(), tom = Join("Tom & Jerry"), ann = Join("Ann");
        Type(tom, "say hi", "get Big");
        Assert.Null(Poll());
        Assert.Equal(new[] { "Tom & Jerry", "Ann" }, web.GetPlayers().Select(p => p.m_name));
        // Each player's inputs come back oldest first and then null once used up. Ann typed
        // nothing.
        Assert.Equal("say hi", web.GetNextInput(int.Parse(tom)));
        Assert.Equal("get Big", web.GetNextInput(int.Parse(tom)));
        Assert.Null(web.GetNextInput(int.Parse(tom)));
        Assert.Null(web.GetNextInput(int.Parse(ann)));

        Post("leave.php", "GameId", game, "PlayerId", ann);
        Assert.Null(Poll());
        Assert.Equal(new[] { "Tom & Jerry" }, web.GetPlayers().Select(p => p.m_name));
        Post("deletegame.php", "GameId", game);
        Assert.Equal("Error getting input: No such game", Poll());
    }

    [Fact]
    public void WebPlayersGetAvatarsThatDoWhatTheyType()
    {
        string ann = Join("Ann");
        ScenePlayer avatar = null;
        // Joining one player must give exactly one avatar, named after that player.
        Until(() => (avatar = UnityEngine.Object.FindObjectsOfType<ScenePlayer>().SingleOrDefault()) != null);
        Assert.Equal("Ann", avatar.GetName());
        Pickup big = Spawn(Pickup.PickupType.Big, 300);
        // Once the avatar is Talking, the earlier inputs must have taken effect: it targets the
        // Big at 300, holds the Small's score of 1 and is listed among the ritual players.
        Type(ann, "get Big", "item Small", "action", "say hello", "dance floor");
        Until(() => avatar.GetState() == ScenePlayer.State.Talking);
        Assert.Equal(big, Scene.Get<Pickup>(avatar, "m_targetPickup"));
        Assert.Equal(1, avatar.GetInventoryScore());
        Assert.Contains(avatar, Scene.Get<List<ScenePlayer>>(Game.Get, "m_ritualPlayers"));
        Assert.Equal("hello", Scene.Get<TextMesh>(avatar, "m_talkTextMesh").text);

        Post("leave.php", "GameId", GameId(), "PlayerId", ann);
        // Leaving destroys the avatar, which Unity's equality check then reports as null.
        Until(() => avatar == null);
    }

    [Fact]
    public void AtTheRitualsEndTheWinnerHearsWinAndTheLoserLose()
    {
        string winner = Join("Winner"), loser = Join("Loser");
        Type(winner, "item Big", "action");
        Type(loser, "item Small", "action");
        // Waits until each player has at least one output; the winner, who holds the Big, gets WIN
        // and the loser gets LOSE.
        Until(() => m_server.Games.Values.Single().Outputs.Values.All(outputs => outputs.Count > 0));
        Assert.Equal("[\"WIN\"]", Post("getoutput.php", "GameId", GameId(), "PlayerId", winner).GetProperty("Outputs").ToString());
        Assert.Equal("[\"LOSE\"]", Post("getoutput.php", "GameId", GameId(), "PlayerId", loser).GetProperty("Outputs").ToString());
    }

    [Fact]
    public void QuittingDeletesTheWebGame()
    {
        GameId();
        // Quitting alone is expected to delete the game on the server.
        Engine.Quit();
        Assert.Empty(m_server.Games);
    }
}
