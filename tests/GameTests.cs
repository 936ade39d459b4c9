/*
 * Xunit tests that run the game's scene frame by frame and check what avatars, pickups, the wind
 * and the ritual do. The constructor builds a fresh scene in which no pickups appear on their own,
 * and Dispose quits it, so each test starts clean. Test parallelization is turned off for the
 * whole assembly because the scene is reached through static members such as Game.Get and
 * SystemMain.Get. Until pumps frames toward a condition. The helpers make avatars and pickups and
 * read members by name through Scene.Get.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using static Pickup.PickupType;
using static ScenePlayer.State;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests : IDisposable
{
    /// <summary>
    /// Zero pickups means each test sees only the pickups it spawns itself. The pickup-spawning
    /// test quits this scene and builds its own with three.
    /// </summary>
    public GameTests()
    {
        Scene.Build(maxPickups: 0);
    }

    public void Dispose()
    {
        Engine.Quit();
    }

    // Runs frames until done, giving the game server's answers time to come in.
    internal static void Until(Func<bool> done)
    {
        // Gives up after 10 seconds of wall-clock time and sleeps 1 ms between frames. The final
        // Assert calls done once more, so a timeout fails the test instead of returning quietly.
        for (Stopwatch clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 10000; Thread.Sleep(1))
        {
            Engine.Frame();
        }
        Assert.True(done());
    }

    static ScenePlayer Avatar(float x)
    {
        // Places a copy of the prefab held in Game.Get's m_playerPrefab at (x, 0, 0) and names it
        // from x, so Avatar(0) is "P0" and Avatar(110) is "P110".
        ScenePlayer player = Object.Instantiate(Scene.Get<ScenePlayer>(Game.Get, "m_playerPrefab"), new Vector3(x, 0, 0), Quaternion.identity);
        player.SetName("P" + x);
        return player;
    }

    internal static Pickup Spawn(Pickup.PickupType type, float x)
    {
        // Takes the first prefab of the wanted type from the environment's m_pickupPrefabs and
        // registers the copy in GetSpawnedPickups, which is the list the tests check afterwards.
        Pickup prefab = Scene.Get<List<Pickup>>(Game.Get.GetEnvironment(), "m_pickupPrefabs").Find(p => p.GetPickupType() == type);
        Pickup pickup = Object.Instantiate(prefab, new Vector3(x, 0, 0), Quaternion.identity);
        Game.Get.GetEnvironment().GetSpawnedPickups().Add(pickup);
        return pickup;
    }

    static void Collect(ScenePlayer player, Pickup.PickupType type)
    {
        // Drops the pickup right at the player's x and runs one frame. The tests that use this
        // expect the Get to finish within that frame.
        Spawn(type, player.transform.position.x);
        player.StartAction(Game.eAction.Get, type.ToString());
        Engine.Frame();
    }

    static IEnumerable<string> Slots(ScenePlayer player)
    {
        // Only enabled slot renderers count, so an item that is not shown adds nothing to the
        // returned sprite names.
        return Scene.Get<List<SpriteRenderer>>(player, "m_inventoryVisualSlots").Where(s => s.enabled).Select(s => s.sprite.name);
    }

    [Fact]
    public void StartUpMakesTheSystemsAsChildrenOfSystemMain()
    {
        // Expects exactly three children, SystemGame, SystemWebGameController and Constants, each
        // named after its type.
        Assert.Equal(3, SystemMain.Get.transform.childCount);
        foreach (Component system in new Component[] { SystemGame.Get, SystemWebGameController.Get, Constants.Get })
        {
            Assert.Equal(SystemMain.Get.transform, system.transform.parent);
            Assert.Equal(system.GetType().Name, system.name);
        }
    }

    [Fact]
    public void TheWindBlowsAtItsAngleAndOceanParticlesAppear()
    {
        // More than three children on SystemGame is taken as the particles being there. At -35
        // degrees and speed 100 the wind is about (81.915, -57.358), compared to three decimals.
        Until(() => SystemGame.Get.transform.childCount > 3);
        Vector2 wind = SystemGame.GetWindVelocity();
        Assert.Equal(100 * Math.Cos(-35 * Math.PI / 180), wind.x, 3);
        Assert.Equal(100 * Math.Sin(-35 * Math.PI / 180), wind.y, 3);
    }

    [Fact]
    public void PickupsSpawnInsideThePlayableAreaUpToTheirMax()
    {
        Engine.Quit();
        // Replaces the constructor's scene with one allowing three pickups, then lets 20 seconds
        // of game time pass. The count must be exactly three, not more.
        Scene.Build(maxPickups: 3);
        float start = Time.time;
        Until(() => Time.time > start + 20);
        Bounds area = Game.Get.GetEnvironment().GetPlayableArea().bounds;
        Assert.Equal(3, Game.Get.GetEnvironment().GetSpawnedPickups().Count);
        foreach (Pickup pickup in Game.Get.GetEnvironment().GetSpawnedPickups())
        {
            Assert.InRange(pickup.transform.position.x, area.min.x, area.max.x);
            Assert.InRange(pickup.transform.position.y, area.min.y, area.max.y);
        }
    }

    [Fact]
    public void AnAvatarShowsItsNameAndColourAndGrowsWithItsLevel()
    {
        ScenePlayer player = Avatar(0);
        Assert.Equal("P0", Scene.Get<TextMesh>(player, "m_nameTextMesh").text);
        Assert.NotEqual(default(Color), player.GetColor());
        Assert.Equal(player.GetColor(), Scene.Get<SpriteRenderer>(player, "m_backSprite").color);
        Assert.Equal(1, player.GetLevel());
        // Level 1 uses the "Small" sprite set, and level 2 switches to "Big" and scales the avatar
        // to 1.2.
        Assert.Equal("Small Idle front", Scene.Get<SpriteRenderer>(player, "m_frontSprite").sprite.name);
        player.SetLevel(2);
        Assert.Equal("Big Idle front", Scene.Get<SpriteRenderer>(player, "m_frontSprite").sprite.name);
        Assert.Equal(1.2f, player.transform.localScale.x, 3);
    }

    [Fact]
    public void SayShowsTheTextWhileTalking()
    {
        ScenePlayer player = Avatar(0);
        TextMesh talk = Scene.Get<TextMesh>(player, "m_talkTextMesh");
        // An empty Say leaves the avatar Idle and the bubble hidden.
        player.StartAction(Game.eAction.Say, "");
        Assert.Equal(Idle, player.GetState());
        Assert.False(talk.gameObject.activeSelf);

        player.StartAction(Game.eAction.Say, "hello");
        Assert.Equal(Talking, player.GetState());
        Assert.True(talk.gameObject.activeSelf);
        Assert.Equal("hello", talk.text);
        float start = Time.time;
        // Talking must still be going 1.9 s after it started and must end before 2.1 s.
        Until(() => Time.time > start + 1.9f);
        Assert.Equal(Talking, player.GetState());
        Until(() => player.GetState() == Idle);
        Assert.True(Time.time < start + 2.1f);
        Assert.False(talk.gameObject.activeSelf);
    }

    [Fact]
    public void GetChasesTheClosestPickupOfItsTypeAndTakesIt()
    {
        // near is 50 from first (at 0) and 60 from second (at 110), so both chase it and first
        // reaches it. The Small at 10 is closer but of the wrong type, and far at -200 is left
        // alone. Taking a Big adds 3 to the score.
        Pickup near = Spawn(Big, 50), far = Spawn(Big, -200), small = Spawn(Small, 10);
        ScenePlayer first = Avatar(0), second = Avatar(110);
        first.StartAction(Game.eAction.Get, "Big");
        second.StartAction(Game.eAction.Get, "Big");
        Assert.Equal(ChasePickup, second.GetState());
        Until(() => near == null);
        Assert.Equal(new[] { far, small }, Game.Get.GetEnvironment().GetSpawnedPickups());
        Assert.Equal(3, first.GetInventoryScore());
        Assert.Equal(new[] { "Big item" }, Slots(first));
        // One more frame lets second go back to Idle with nothing once its target is gone.
        Engine.Frame();
        Assert.Equal(Idle, first.GetState());
        Assert.Equal(Idle, second.GetState());
        Assert.Equal(0, second.GetInventoryScore());
    }

    [Fact]
    public void ASecretItemCountsUnseenAndAFullInventoryReplacesItsOldestItemThatIsNotSecret()
    {
        ScenePlayer player = Avatar(0);
        // An Item action adds the Small's 1 to the score without showing it in any slot.
        player.StartAction(Game.eAction.Item, "Small");
        Assert.Equal(1, player.GetInventoryScore());
        Assert.Empty(Slots(player));
        for (int i = 0; i < 4; i++)
        {
            Collect(player, Medium);
        }
        // After four Mediums the test expects 1 + 2 * 1000, which still includes the hidden
        // Small's 1.
        Assert.Equal(1 + 2 * 1000, player.GetInventoryScore());
        Collect(player, Big);
        // With the four visible slots full, the Big replaces the oldest Medium and takes the first
        // slot, and the expected score becomes 1 + 3 + 2 * 100.
        Assert.Equal(1 + 3 + 2 * 100, player.GetInventoryScore());
        Assert.Equal(new[] { "Big item", "Medium item", "Medium item", "Medium item" }, Slots(player));
    }

    [Fact]
    public void AnIdleAvatarWandersToAPointInsideThePlayableAreaAndIdlesAgain()
    {
        ScenePlayer player = Avatar(0);
        // The avatar picks a wander target on its own. The target must lie in the playable area,
        // and the avatar must stop within 5 units of it.
        Until(() => player.GetState() == Wander);
        Vector3 target = Scene.Get<Vector3>(player, "m_targetPosition");
        Bounds area = Game.Get.GetEnvironment().GetPlayableArea().bounds;
        Assert.InRange(target.x, area.min.x, area.max.x);
        Assert.InRange(target.y, area.min.y, area.max.y);
        Until(() => player.GetState() == Idle);
        Assert.True(Vector3.Distance(player.transform.position, target) < 5);
    }

    [Fact]
    public void TheRitualsHighestScoreGoesUpALevelAndTheOthersStartAgain()
    {
        // winner holds a Big at level 1 and loser a Small at level 2, while late only acts after
        // the end sequence has begun.
        ScenePlayer winner = Avatar(0), loser = Avatar(20), late = Avatar(-20);
        winner.StartAction(Game.eAction.Item, "Big");
        loser.StartAction(Game.eAction.Item, "Small");
        loser.SetLevel(2);
        winner.StartAction(Game.eAction.Action, "");
        loser.StartAction(Game.eAction.Action, "");
        Until(() => winner.GetState() == PerformRitual && loser.GetState() == PerformRitual);
        // winner is still level 1, so it meditates with the Small sprites.
        Assert.Equal("Small Meditate front", Scene.Get<SpriteRenderer>(winner, "m_frontSprite").sprite.name);

        Until(() => Game.Get.GetRitualEndSequenceActive());
        // An Action taken once the end sequence is active must not send late toward the ritual.
        late.StartAction(Game.eAction.Action, "");
        Assert.NotEqual(ChaseRitual, late.GetState());

        // Only the winner rises: loser falls back from 2 to 1, late stays at 1, and both ritual
        // players end Idle with no score.
        Until(() => winner.GetLevel() == 2);
        Assert.Equal(1, loser.GetLevel());
        Assert.Equal(1, late.GetLevel());
        foreach (ScenePlayer player in new[] { winner, loser })
        {
            Assert.Equal(0, player.GetInventoryScore());
            Assert.Equal(Idle, player.GetState());
        }
    }
}
