/*
 * Drives one on-screen avatar for a remote web player. Commands arrive through StartAction, which
 * sets a target and switches State. Update (timers) and FixedUpdate (movement) then advance the
 * current state until it returns to Idle. Every state change goes through SetState, which runs
 * OnExitState on the old state before OnEnterState on the new one. Level sets size and scale, and
 * size plus a visual-state name picks the sprites and animation. Pickups fill a capped inventory
 * whose non-secret items are drawn in slot sprites and scored by GetInventoryScore, and ritual
 * results are reported through SystemWebGameController.
 */
using UnityEngine;
using System.Collections.Generic;

public class ScenePlayer : MonoBehaviour
{
    [SerializeField] private float m_wanderSpeed;
    [SerializeField] private float m_chaseSpeed;

    /// <summary>
    /// Range from which a fresh idle duration is drawn each time the Idle state is entered.
    /// </summary>
    [SerializeField] private MinMaxRange m_idleTime;
    /// <summary>
    /// Talk duration is the larger of this minimum and the text length times
    /// m_talkTimePerCharacter; see Say.
    /// </summary>
    [SerializeField] private float m_talkTimeMin = 2.0f;
    [SerializeField] private float m_talkTimePerCharacter = 0.2f;
    [SerializeField] private TextMesh m_nameTextMesh;
    [SerializeField] private TextMesh m_talkTextMesh;

    /// <summary>
    /// Capacity of m_inventory; once it is reached, AddInventory overwrites existing items instead
    /// of growing the list.
    /// </summary>
    [SerializeField] private int m_maxInventorySize;
    /// <summary>
    /// Slots are filled left to right with non-secret items only, so this list needs at least as
    /// many entries as there can be visible items.
    /// </summary>
    [SerializeField] private List<SpriteRenderer> m_inventoryVisualSlots;
    [SerializeField] private List<InventoryVisualSlotData> m_inventoryVisualSlotData;

    [SerializeField] private GameObject m_scaleVisuals;
    [SerializeField] private SpriteRenderer m_frontSprite;
    [SerializeField] private SpriteRenderer m_backSprite;
    /// <summary>
    /// Indexed by level minus one; levels beyond the end of the list reuse its last entry.
    /// </summary>
    [SerializeField] private List<LevelData> m_levelDatas;
    /// <summary>
    /// Looked up by the pair of name and PlayerSize, so each name needs one entry per size it is
    /// used with.
    /// </summary>
    [SerializeField] private List<VisualState> m_visualStates;

    private uint m_webPlayerId;
    private string m_webPlayerName;
    private State m_state;
    private float m_idleTimer;
    private float m_talkTimer;

    private Vector3 m_targetPosition;
    /// <summary>
    /// Last type requested through SetTargetPickupType, stored even when no pickup of that type was
    /// found.
    /// </summary>
    private Pickup.PickupType m_targetPickupType;
    /// <summary>
    /// Followed directly in ChasePickup; Unity's overloaded null check treats a destroyed pickup as
    /// null, which sends the player back to Idle.
    /// </summary>
    private Pickup m_targetPickup;

    private string m_visualStateName;
    private PlayerSize m_size;
    private Color m_color;

    private int m_level;

    private Animator m_animator;

    private List<InventoryItem> m_inventory = new List<InventoryItem>();
    /// <summary>
    /// Round-robin cursor into m_inventory, used only when the inventory is full; ClearInventory
    /// resets it to 0.
    /// </summary>
    private int m_nextReplaceInventoryIndex;

    /// <summary>
    /// Starting at 2 makes the sprites flash for the first two seconds after spawning, as well as
    /// after a lost ritual.
    /// </summary>
    private float m_flashTimer = 2f;

    public enum State
    {
        Intro,
        Wander,
        Idle,
        ChasePickup,
        ChaseRitual,
        PerformRitual,
        Talking,
    }

    public enum PlayerSize
    {
        Small,
        Big,
    }

    [System.Serializable]
    private struct InventoryVisualSlotData
    {
        [SerializeField] public Pickup.PickupType m_pickupType;
        [SerializeField] public Sprite m_sprite;
    }

    [System.Serializable]
    private struct VisualState
    {
        [SerializeField] public string m_name;
        [SerializeField] public PlayerSize m_playerSize;
        [SerializeField] public Sprite m_spriteFront;
        [SerializeField] public Sprite m_spriteBack;
        [SerializeField] public string m_animation;
    }

    [System.Serializable]
    private struct LevelData
    {
        [SerializeField] public PlayerSize m_playerSize;
    }

    private class InventoryItem
    {
        public Pickup.PickupType m_type;
        /// <summary>
        /// Secret items are hidden from the slot display and, where possible, skipped when a full
        /// inventory needs an item to overwrite.
        /// </summary>
        public bool m_secret;
    }

    public uint GetWebPlayerId()
    {
        return m_webPlayerId;
    }

    public void SetWebPlayerId(uint id)
    {
        m_webPlayerId = id;
    }

    public string GetName()
    {
        return m_webPlayerName;
    }

	public void SetName(string name)
    {
        m_webPlayerName = name;
        m_nameTextMesh.GetComponent<QuestText>().SetText(name);
    }

    public Color GetColor()
    {
        return m_color;
    }

    public void SetColor(Color color)
    {
        // Only the back sprite and the talk text are tinted; the front sprite keeps its own
        // colours.
        m_backSprite.color = color;
        m_talkTextMesh.color = color;

        m_color = color;
    }

    public void SetSize(PlayerSize size)
    {
        // Keeps the current visual-state name, so only the size-specific sprites and animation
        // change.
        SetVisualState(size, m_visualStateName);
    }

    public void SetVisualStateName(string name)
    {
        // Sets visual state using current player size and new visual state name.
        SetVisualState(m_size, name);
    }

    public void SetVisualState(PlayerSize playerSize, string name)
    {
        // Find correct visual state data.
        VisualState visualState = m_visualStates.Find(x=>x.m_name == name && x.m_playerSize == playerSize);
        
        // Set visuals.
        m_frontSprite.sprite = visualState.m_spriteFront;
        m_backSprite.sprite = visualState.m_spriteBack;
        // When no entry matches, List.Find returns a default VisualState with null sprites and a
        // null animation name. Layer -1 lets the Animator search all layers, and time 0 restarts
        // the state from its beginning.
        m_animator.Play(visualState.m_animation, -1, 0f);
        
        // Store new state.
        m_size = playerSize;
        // Both halves of the pair are stored so SetSize and SetVisualStateName can later reapply
        // the half they don't change.
        m_visualStateName = name;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
        
        // Size is determined by current level.
        int index = Mathf.Min(level - 1, m_levelDatas.Count - 1);
        // Example: with three LevelData entries, level 1 reads index 0 and level 7 reads index 2,
        // the smaller of 6 and 2.
        LevelData levelData = m_levelDatas[index];
        // SetSize only swaps sprites and animation; the growth below is separate and adds 0.1 per
        // level, so level 1 gives scale 1.1 and level 5 gives 1.5.
        SetSize(levelData.m_playerSize);

        // Scale is incremented by each level gained.
        transform.localScale = new Vector2(1f + m_level * 0.1f, 1f + m_level * 0.1f);
    }

    public void SetTargetPosition(Vector3 targetPosition)
    {
        m_targetPosition = targetPosition;
    }

    public void SetTargetPickup(Pickup pickup)
    {
        m_targetPickup = pickup;
    }

    public void SetTargetPickupType(Pickup.PickupType pickupType)
    {
        // Find closest pickup.
        Pickup pickup = FindClosestPickup(pickupType);
        // If no pickup of the type exists, the previous target pickup and target position stay as
        // they were.
        if(pickup != null)
        {
            SetTargetPickup(pickup);
            SetTargetPosition(pickup.transform.position);
        }

        // Store last request, regardless of pickup found or not.
        m_targetPickupType = pickupType;
    }

    public State GetState()
    {
        return m_state;
    }

	public void SetState(State state)
    {
		// Exit runs before the field changes and enter runs after it. Both run even when the new
		// state equals the old one, so re-entering Idle draws a new idle time.
		State oldState = m_state;
		OnExitState( oldState, state );
        m_state = state;
		OnEnterState( oldState, m_state );
    }

    public int GetInventoryScore()
    {
        // Count items of each type (big = 3, medium = 2, small = 1 points, each extra item multiplies by 10).
        Dictionary<Pickup.PickupType, int> dict = new Dictionary<Pickup.PickupType, int>();
        foreach(InventoryItem item in m_inventory)
        {   
            if(dict.ContainsKey(item.m_type))
            {
                dict[item.m_type]++;
            }
            else
            {
                dict[item.m_type] = 1;
            }
        }
        int score = 0;
        // Worked example: two Big and one Small give 3 * 10^1 + 1 * 10^0 = 31; types other than
        // Big, Medium and Small score 0 points.
        foreach(Pickup.PickupType type in System.Enum.GetValues(typeof(Pickup.PickupType)))
        {
            int points = 0;
            if(type == Pickup.PickupType.Big)
            {
                points = 3;
            }
            else if(type == Pickup.PickupType.Medium)
            {
                points = 2;
            }
            else if(type == Pickup.PickupType.Small)
            {
                points = 1;
            }

            if(dict.ContainsKey(type))
            {
                // Mathf.Pow works in floats, so the result is converted back to int; each extra
                // item of a type raises the exponent by one.
                score += points * System.Convert.ToInt32(Mathf.Pow(10, dict[type] - 1));
            }
        }

        return score;
    }

    public void OnRitualEnd(bool won)
    {
        // Idle is entered first and the visuals are reset afterwards, replacing the Meditate
        // visual set when PerformRitual began.
        SetState(State.Idle);
        SetVisualStateName("Idle");

        if(won)
        {
            SystemWebGameController.Get.SendOutput(m_webPlayerId, "WIN");
        }
        else
        {
            // A loss drops the player back to level 1, which also resets size and scale; a win
            // keeps the current level.
            SetLevel(1);
            SystemWebGameController.Get.SendOutput(m_webPlayerId, "LOSE");

            // Flash for a couple of seconds on loss.
            m_flashTimer = 2f;
        }

        // Both outcomes empty the inventory, secret items included, and reset the replacement
        // cursor.
        ClearInventory();
    }

    private void OnEnterState(State oldState, State newState)
    {
        switch (newState)
		{
            case State.Idle:
                m_idleTimer = m_idleTime.GetRandom();
			break;
            case State.ChaseRitual:
                // The ritual target is the point of the spawn area's box collider closest to the
                // player's current position.
                Vector3 targetPosition = TalvebexUtil.GetClosestPositionToBoxCollider(Singleton<Game>.Get.GetEnvironment().GetSpawnArea(), transform.position);
                SetTargetPosition(targetPosition);
			break;
            case State.PerformRitual:
                SetVisualStateName("Meditate");
			break;
		}
    }

    private void OnExitState(State oldState, State newState)
    {
        switch (oldState)
		{
            case State.Talking:
                // Leaving Talking for any state hides the speech text that Say showed.
                m_talkTextMesh.gameObject.SetActive(false);
            break;
        }
    }

    public void StartAction(Game.eAction action, string data)
    {
        switch (action)
        {
            case Game.eAction.Say:
                Say(data);
            break;
            case Game.eAction.Get:
                // The data string must be a PickupType name; Enum.Parse throws for any other value
                // before the state is changed.
                SetTargetPickupType((Pickup.PickupType)System.Enum.Parse(typeof(Pickup.PickupType), data));
                SetState(State.ChasePickup);
            break;
            case Game.eAction.Action:
                // While the game's ritual end sequence is active, the Action command is ignored.
                if (!Singleton<Game>.Get.GetRitualEndSequenceActive() )
                {
                    Singleton<Game>.Get.OnPlayerBeginRitual( gameObject );
                    SetState( State.ChaseRitual );
                }
            break;
            case Game.eAction.Item:
                // Items granted this way are secret, so they count toward the score but never
                // appear in the slot sprites.
                AddInventory((Pickup.PickupType)System.Enum.Parse(typeof(Pickup.PickupType), data), true);
            break;
        }
    }

    private void Say(string text)
    {
        if(string.IsNullOrEmpty(text))
        {
            return;
        }

        SetState(State.Talking);
		SetState(State.Talking);

		m_talkTextMesh.gameObject.SetActive(true);
		m_talkTextMesh.GetComponent<QuestText>().SetText(text);
		// With the defaults 2.0 and 0.2, a 5-character line shows for max(2, 1) = 2 seconds and a
		// 20-character line for 4 seconds.
		m_talkTimer = Mathf.Max(m_talkTimeMin, text.Length * m_talkTimePerCharacter);

    }

    private Pickup FindClosestPickup(Pickup.PickupType pickupType)
    {
        // Find closest pickup.
        List<Pickup> pickups = Singleton<Game>.Get.GetEnvironment().GetSpawnedPickups();
        Pickup closestPickup = null;
        float closestPickupDistance = float.MaxValue;
        // Linear scan of the spawned pickups. On equal distances the first one found is kept
        // because the comparison is strict, and null is returned when no pickup has the type.
        foreach (Pickup pickup in pickups)
        {
            if(pickup.GetPickupType() == pickupType)
            {
                float distance = Vector3.Distance(pickup.transform.position, transform.position);
                if(distance < closestPickupDistance)
                {
                    closestPickup = pickup; 
                    closestPickupDistance = distance;
                }
            } 
        }

        // If target pickup found...
        return closestPickup;
    }

    private void Awake()
    {
        // The animator must be fetched first, because SetLevel reaches SetVisualState, which plays
        // an animation on it.
        m_animator = GetComponent<Animator>();
		SetLevel(1);
        // SetLevel ran before any visual-state name was set, so the Idle state is applied
        // explicitly here.
        SetVisualState(PlayerSize.Small, "Idle");

        // Base colour parsed from a fixed hex string by ColorX.
        Color basicColor = ColorX.HexToRGB("ccd1b8");
        float randomColorMin = 0.1f;
        float randomColorMax = 0.9f;
        Color randomColor = new Color(Random.Range(randomColorMin, randomColorMax), Random.Range(randomColorMin, randomColorMax), Random.Range(randomColorMin, randomColorMax));
        
        // Averaging pulls each random channel halfway toward the base, so a channel drawn from 0.1
        // to 0.9 lands between (base + 0.1) / 2 and (base + 0.9) / 2.
        Color mergedColor = new Color( (randomColor.r + basicColor.r) / 2f, (randomColor.g + basicColor.g) / 2f, (randomColor.b + basicColor.b) / 2f);

        SetColor(mergedColor);
		m_talkTextMesh.gameObject.SetActive(false);
		SetState(State.Idle);  
        UpdateInventoryVisuals();
    }
    
    private void Update()
    {
        // Flash if... flashing.
        if(m_flashTimer > 0.0f)
        {
            m_flashTimer -= Time.deltaTime;

            // Loop on/off.
            float pulse = 0.15f;
            // Sprites are on for the first 0.15 seconds of every 0.3-second period. Keying this to
            // global time makes every flashing player blink in step.
            bool enabled = (Time.time % (pulse * 2f)) < pulse;
            
            // If done flashing, make sure it's on.
            if(m_flashTimer <= 0f)
            {
                // Forcing the sprites visible on the last tick keeps them from being left hidden
                // once flashing stops.
                enabled = true;
            }

            m_backSprite.gameObject.SetActive(enabled);
            m_frontSprite.gameObject.SetActive(enabled);
        }   

        // Run logic.
    	switch (m_state)
		{
            case State.Idle:
                m_idleTimer -= Time.deltaTime;
                if(m_idleTimer <= 0f)
                {
                    // When the idle time runs out, a random point in the playable area becomes the
                    // wander target.
                    Vector3 targetPosition = TalvebexUtil.GetRandomPositionWithinBoxCollider(Singleton<Game>.Get.GetEnvironment().GetPlayableArea());
                    SetTargetPosition(targetPosition);
                    SetState(State.Wander);
                }
			break;
            case State.Talking:
                m_talkTimer -= Time.deltaTime;
                if (m_talkTimer <= 0.0f)
                {
                    SetState(State.Idle);
                }
			break;
            case State.Wander:
			break;
            case State.ChasePickup:
			break;
            
		}
    }

    void FixedUpdate()
    {	
    	switch (m_state)
		{
            case State.Wander:
                Vector3 direction = m_targetPosition - transform.position;
                direction.Normalize();
                // Moves a fixed distance per physics step along the normalized direction, so speed
                // is in units per second whatever distance is left.
                this.transform.position += (direction * m_wanderSpeed * Time.fixedDeltaTime);

                // Arrival uses a 5-unit radius, the same radius the gizmo sphere draws around the
                // target.
                if(Vector3.Distance(transform.position, m_targetPosition) < 5f)
                {
                    SetState(State.Idle);
                }
            break;
            case State.ChaseRitual:
                direction = m_targetPosition - transform.position;
                direction.Normalize();
                this.transform.position += (direction * m_chaseSpeed * Time.fixedDeltaTime);

                if(Vector3.Distance(transform.position, m_targetPosition) < 5f)
                {
                    SetState(State.PerformRitual);
                }
            break;
            case State.ChasePickup:
                if(m_targetPickup == null)
                {
                    SetState(State.Idle);
                    break;
                }

                // Steers toward the pickup's current position rather than m_targetPosition, so a
                // pickup that moves is followed.
                direction = m_targetPickup.transform.position - transform.position;
                direction.Normalize();
                this.transform.position += (direction * m_chaseSpeed * Time.fixedDeltaTime);

                if(Vector3.Distance(transform.position, m_targetPickup.transform.position) < 5f)
                {
                    // Collected items are not secret, and the pickup object is destroyed so it
                    // can't be collected twice.
                    AddInventory(m_targetPickup.GetPickupType(), false);
                    Destroy(m_targetPickup.gameObject);
                    
                    m_targetPickup = null;
                    SetState(State.Idle);
                }
            break;
            default:
            break;

		}
    }

    private void AddInventory(Pickup.PickupType pickupType, bool secret)
    {
        InventoryItem item = null;

        // Inventory full, replace an existing item.
        if(m_inventory.Count == m_maxInventorySize)
        {
            item = m_inventory[m_nextReplaceInventoryIndex];
            ++m_nextReplaceInventoryIndex;
            m_nextReplaceInventoryIndex %= m_maxInventorySize;
            
            // Check secret, try replace next item if secret.
            int tries = 1;
            // Example with size 3, cursor 0 and items [secret, normal, normal]: item 0 is secret,
            // so item 1 is taken and the cursor ends at 2. If every item is secret, the loop stops
            // after size tries and the last item checked is overwritten.
            while(item.m_secret && tries < m_maxInventorySize)
            {
                item = m_inventory[m_nextReplaceInventoryIndex];
                ++m_nextReplaceInventoryIndex;
                m_nextReplaceInventoryIndex %= m_maxInventorySize;
                ++tries;
            }
 
        }
        else
        {
            // Create new item.
            item = new InventoryItem();
            m_inventory.Add(item);
        }

        item.m_type = pickupType;
        item.m_secret = secret;

        UpdateInventoryVisuals();
    }

    private void ClearInventory()
    {
        m_inventory.Clear();
        m_nextReplaceInventoryIndex = 0;

        UpdateInventoryVisuals();
    }

    private void UpdateInventoryVisuals()
    {
        // Hide all slot sprites.
        foreach (SpriteRenderer slot in m_inventoryVisualSlots)
        {
            // All slots are hidden first so that slots beyond the current visible count don't keep
            // old sprites.
            slot.enabled = false;
        }

        // Show correct sprite in each slot.
        int visibleSlotIndex = 0;
        foreach(InventoryItem item in m_inventory)
        {
            // Don't show secret items.
            if (item.m_secret)
            {   
                continue;
            }

            // Show slot.
            SpriteRenderer slot = m_inventoryVisualSlots[visibleSlotIndex];
            slot.enabled = true;

            // Find correct sprite and display it.
            InventoryVisualSlotData visualSlotData = m_inventoryVisualSlotData.Find(x=>x.m_pickupType == item.m_type);
            slot.sprite = visualSlotData.m_sprite;

            // Increment displayed items.
            ++visibleSlotIndex;
        }
    }

    private void GiveRandomSecretInventory()
    {
        // Adds one random PickupType as a hidden item, under the same capacity rules as
        // AddInventory.
        Pickup.PickupType randomType = TalvebexUtil.GetRandomEnumValue<Pickup.PickupType>();
        AddInventory(randomType, true);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawSphere(m_targetPosition, 5f);
    }
}
