// The host's part: the Unity scene file and prefabs, set up as Unity's loader does (private serialized fields
// set by reflection, scene objects woken once all are set up). Art is blank Sprites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Builds every object while its root is still inactive and sets its fields by reflection, so no
/// Awake runs before the fields are filled. Only the roots activated at the end join the loop.
/// </summary>
public static class Scene
{
    public static void Build(int maxPickups = 8)
    {
        // The ScenePlayer prefab.
        GameObject player = Make("ScenePlayer");
        player.AddComponent<Animator>();
        Func<string, TextMesh> text = name =>
        {
            TextMesh textMesh = Make(name, player.transform).AddComponent<TextMesh>();
            textMesh.gameObject.AddComponent<QuestText>();
            return textMesh;
        };
        Func<string, SpriteRenderer> renderer = name => Make(name, player.transform).AddComponent<SpriteRenderer>();
        // m_maxInventorySize is set from this list's count, so the five slots and the size stay
        // equal.
        List<SpriteRenderer> slots = Enumerable.Range(0, 5).Select(i => renderer("Slot" + i)).ToList();
        // Both enums are enumerated, so adding an enum value adds one slot data entry or one level
        // data entry with no change here.
        var types = (Pickup.PickupType[])Enum.GetValues(typeof(Pickup.PickupType));
        var sizes = (ScenePlayer.PlayerSize[])Enum.GetValues(typeof(ScenePlayer.PlayerSize));
        // Add takes alternating field name and value pairs. Each size gets two visual states, Idle
        // and Meditate, each with its own front and back sprite.
        ScenePlayer playerPrefab = Add<ScenePlayer>(player, "m_wanderSpeed", 60f, "m_chaseSpeed", 120f, "m_idleTime", new MinMaxRange(1f, 4f),
            "m_nameTextMesh", text("Name"), "m_talkTextMesh", text("Talk"), "m_maxInventorySize", slots.Count, "m_inventoryVisualSlots", slots,
            "m_inventoryVisualSlotData", List<ScenePlayer>("InventoryVisualSlotData", types.Select(t => new object[] { "m_pickupType", t, "m_sprite", Blank(t + " item") })),
            "m_frontSprite", renderer("Front"), "m_backSprite", renderer("Back"),
            "m_levelDatas", List<ScenePlayer>("LevelData", sizes.Select(s => new object[] { "m_playerSize", s })),
            "m_visualStates", List<ScenePlayer>("VisualState", sizes.SelectMany(s => new[] { "Idle", "Meditate" }.Select(v => new object[]
                { "m_name", v, "m_playerSize", s, "m_spriteFront", Blank(s + " " + v + " front"), "m_spriteBack", Blank(s + " " + v + " back"), "m_animation", v }))));

        // The environment, with a pickup prefab per type.
        GameObject environment = Make("Environment");
        // A box sits at its object's origin with zero depth. For example, the 120 by 80 spawn area
        // spans x from -60 to 60 and y from -40 to 40, and always z 0.
        Func<string, float, float, BoxCollider> area = (name, width, height) => Add<BoxCollider>(Make(name, environment.transform), "size", new Vector3(width, height, 0));
        // Each pickup prefab is a root from Make, so it stays inactive and is only copied, never
        // run.
        List<Pickup> pickups = types.Select(t => Add<Pickup>(Make("Pickup" + t), "m_pickupType", t)).ToList();
        Environment env = Add<Environment>(environment, "m_spawnArea", area("SpawnArea", 120, 80), "m_playableArea", area("PlayableArea", 600, 400),
            "m_pickupPrefabs", pickups, "m_maxPickups", maxPickups);

        GameObject game = Make("Game");
        Add<Game>(game, "m_gameName", "Phone Game", "m_playerPrefab", playerPrefab, "m_environment", env);

        // SystemMain and its system prefabs.
        GameObject systemGame = Make("SystemGame");
        // A half height of 250 makes the view 500 high, enough for the 400-high playable area.
        Camera camera = Add<Camera>(Make("GameCamera", systemGame.transform), "orthographicSize", 250f);
        List<Component> systems = new List<Component> { Add<SystemGame>(systemGame, "m_gameCamera", camera, "m_particles", List<SystemGame>("OceanParticle", new[] { new object[] { "m_prefab", Make("OceanParticle") } })),
            Make("SystemWebGameController").AddComponent<SystemWebGameController>(), Make("Constants").AddComponent<Constants>() };
        GameObject main = Make("SystemMain");
        Add<SystemMain>(main, "m_systems", systems);

        // SystemMain wakes first, then Environment, then Game. The ScenePlayer, pickup,
        // OceanParticle, SystemGame, SystemWebGameController and Constants roots stay inactive and
        // are reached only through the fields that hold them.
        foreach (GameObject root in new[] { main, environment, game })
        {
            root.SetActive(true);
        }
    }

    public static T Get<T>(object target, string field)
    {
        return (T)Field(target.GetType(), field).GetValue(target);
    }

    // A root starts inactive: a prefab stays so, a scene object is woken when the scene is set up.
    private static GameObject Make(string name, Transform parent = null)
    {
        GameObject go = new GameObject(name);
        // A child is made active, so once it is parented its activeInHierarchy follows its root.
        go.SetActive(parent != null);
        go.transform.parent = parent;
        return go;
    }

    private static T Add<T>(GameObject go, params object[] fields) where T : Component, new()
    {
        return With(go.AddComponent<T>(), fields);
    }

    private static T With<T>(T target, object[] fields)
    {
        // The target is held as object so that, for a struct, every SetValue writes to one boxed
        // copy, which is then unboxed and returned.
        object boxed = target;
        // Arguments alternate name and value; an odd count throws at fields[i + 1].
        for (int i = 0; i < fields.Length; i += 2)
        {
            Field(boxed.GetType(), (string)fields[i]).SetValue(boxed, fields[i + 1]);
        }
        return (T)boxed;
    }

    private static IList List<TOwner>(string type, IEnumerable<object[]> items)
    {
        // The item type is a non-public type nested in TOwner. For example,
        // List<ScenePlayer>("LevelData", …) gives a List<ScenePlayer.LevelData>, typed so that it
        // can be assigned to that field.
        Type itemType = typeof(TOwner).GetNestedType(type, BindingFlags.NonPublic);
        IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
        foreach (object[] fields in items)
        {
            list.Add(With(Activator.CreateInstance(itemType), fields));
        }
        return list;
    }

    private static FieldInfo Field(Type type, string name)
    {
        // The name is searched up the base types, so private fields declared in a base class are
        // found too. A name found nowhere reaches a null BaseType and throws.
        return type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? Field(type.BaseType, name);
    }

    private static Sprite Blank(string name)
    {
        return new Sprite { name = name };
    }
}
