// Stand-in for the game's PHP server (game-server.example), which can't be had here: the game's calls and the
// players' web page's calls, with each game's players, inputs and outputs kept in memory. Answers any host name,
// so the game reaches it through http_proxy. `dotnet run -- 8080` serves on port 8080.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;

public class GameServer
{
    public class Game
    {
        public string Name;
        public Dictionary<int, string> Players = new Dictionary<int, string>();
        public List<object> Inputs = new List<object>();
        public Dictionary<int, List<string>> Outputs = new Dictionary<int, List<string>>();
    }

    public readonly Dictionary<int, Game> Games = new Dictionary<int, Game>();
    readonly HttpListener m_listener = new HttpListener();
    int m_lastGameId, m_lastPlayerId;

    public static void Main(string[] args)
    {
        new GameServer(int.Parse(args.Length > 0 ? args[0] : "8080"));
        Thread.Sleep(Timeout.Infinite);
    }

    public GameServer(int port)
    {
        m_listener.Prefixes.Add($"http://*:{port}/");
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() => m_listener.Close();

    void Serve()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = m_listener.GetContext(); }
            catch (Exception) { return; }
            string call = Path.GetFileName(context.Request.Url.AbsolutePath);
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string answer;
            lock (Games) answer = JsonSerializer.Serialize(Answer(call, form));
            Console.WriteLine($"{call} {form} -> {answer}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
        }
    }

    object Answer(string call, NameValueCollection form)
    {
        if (call == "creategame.php")
        {
            if (string.IsNullOrEmpty(form["GameName"])) return new { Error = "No game name" };
            Games[++m_lastGameId] = new Game { Name = form["GameName"] };
            return new { GameId = m_lastGameId, GameName = form["GameName"] };
        }
        int.TryParse(form["GameId"], out int gameId);
        if (!Games.TryGetValue(gameId, out Game game)) return new { Error = "No such game" };
        switch (call)
        {
            case "deletegame.php":
                Games.Remove(gameId);
                return new { GameId = gameId };
            case "getinput.php":
                var inputs = game.Inputs.ToList();
                game.Inputs.Clear();
                return new { Players = game.Players.SelectMany(p => new object[] { p.Key, p.Value }), Inputs = inputs };
            case "join.php":
                if (string.IsNullOrEmpty(form["PlayerName"])) return new { Error = "No player name" };
                game.Players[++m_lastPlayerId] = WebUtility.HtmlEncode(form["PlayerName"]);
                game.Outputs[m_lastPlayerId] = new List<string>();
                return new { PlayerId = m_lastPlayerId };
        }
        int.TryParse(form["PlayerId"], out int playerId);
        if (!game.Players.ContainsKey(playerId)) return new { Error = "No such player" };
        switch (call)
        {
            case "leave.php":
                game.Players.Remove(playerId);
                game.Outputs.Remove(playerId);
                break;
            case "addinput.php":
                game.Inputs.AddRange(new object[] { playerId, WebUtility.HtmlEncode(form["Input"] ?? "") });
                break;
            case "addoutput.php":
                game.Outputs[playerId].Add(form["output"]);
                break;
            case "getoutput.php":
                var outputs = game.Outputs[playerId].ToList();
                game.Outputs[playerId].Clear();
                return new { Outputs = outputs };
            default:
                return new { Error = "No such call" };
        }
        return new { PlayerId = playerId };
    }
}
