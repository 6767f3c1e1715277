// Stand-in for the game's (Valheim's) characters: Character, Humanoid, Player, status effects and hits.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A living thing: health, status effects, movement state and messages.</summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    public Transform m_eye;
    public Transform m_head;
    public float m_health = 100f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected float m_currentHealth;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_walk, m_run, m_crouch;
    protected float m_lastJumpTime = -1f;

    /// <summary>The game's Character/Humanoid Awake part, run from Player's Awake.</summary>
    protected virtual void InitCharacter()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        m_currentHealth = m_health;
        m_lookDir = transform.forward;
    }

    protected bool IsOwnerOrLocal() => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_currentHealth;
    /// <summary>
    /// Player does not override this here; in the game a player's maximum health comes from base
    /// health plus eaten foods, so food never raises the cap in this stub.
    /// </summary>
    public virtual float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    public bool IsDead() => m_currentHealth <= 0f;

    /// <summary>
    /// showText is ignored here; the game's Heal can show the healed amount as floating text when
    /// it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(m_currentHealth + hp);
    }

    /// <summary>Applies the hit's damage (every type, poison included) to health at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        ApplyDamage(hit);
    }

    /// <summary>
    /// The game sends a hit through the character's network view and lowers it by resistances,
    /// blocking and armor first; this stub subtracts the raw total straight from health.
    /// </summary>
    protected virtual void ApplyDamage(HitData hit)
    {
        SetHealth(m_currentHealth - hit.GetTotalDamage());
        if (IsDead()) Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!force && (IsDead() || !IsOnGround())) return;
        m_lastJumpTime = Time.time;
    }

    /// <summary>
    /// The game tracks ground contact from collisions; this stub counts a character as on the
    /// ground whenever no jump began in the last 0.6 seconds, and Jump only stamps the time without
    /// moving the character or using stamina.
    /// </summary>
    public bool IsOnGround() => Time.time - m_lastJumpTime > 0.6f || m_lastJumpTime < 0f;
    public virtual bool IsEncumbered() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    /// <summary>
    /// Always false here; the game checks the character against the water level.
    /// </summary>
    public bool IsSwimming() => false;
    public bool GetWalk() => m_walk;
    public void SetWalk(bool walk) => m_walk = walk;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : transform.position + Vector3.up * 1.8f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>Walks the character along its move direction on the flat ground.</summary>
    protected void UpdateMovement(float dt)
    {
        if (m_moveDir.sqrMagnitude < 0.0001f || IsDead()) return;
        float speed = m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
            if (se is SE_Stats stats) speed *= 1f + stats.m_speedModifier;
        Vector3 position = transform.position + Vector3.ClampMagnitude(m_moveDir, 1f) * speed * dt;
        if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
        transform.position = position;
    }
}

/// <summary>A character with an inventory and equipment.</summary>
public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem;
    protected readonly Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_wornItems = new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();
    protected VisEquipment m_visEquipment;
    protected bool m_blocking;
    protected float m_attackTimer, m_dodgeTimer;
    protected bool m_secondaryAttack;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void InitCharacter()
    {
        base.InitCharacter();
        m_visEquipment = GetComponentInChildren<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Uses an item: equipment is equipped or unequipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item) || IsDead()) return false;
        if (item.IsEquipable()) return ToggleEquipped(item);
        Message(MessageHud.MessageType.Center, "$msg_cantuse");
        return false;
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || m_wornItems.ContainsValue(item));

    /// <summary>
    /// triggerEquipEffects is ignored here (and in UnequipItem), so no equip effects ever play as
    /// they can in the game.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        bool right = item.IsWeapon() && type != ItemDrop.ItemData.ItemType.Bow && type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Tool;
        if (right || type is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
        {
            // A hand item replaces the one in its hand; a two-handed item (or one beside it) frees both hands.
            ItemDrop.ItemData other = right ? m_leftItem : m_rightItem;
            UnequipItem(right ? m_rightItem : m_leftItem, false);
            if (other != null && (item.IsTwoHanded() || other.IsTwoHanded())) UnequipItem(other, false);
            if (right) m_rightItem = item;
            else m_leftItem = item;
        }
        else
        {
            if (m_wornItems.TryGetValue(type, out ItemDrop.ItemData worn)) UnequipItem(worn, false);
            m_wornItems[type] = item;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (m_wornItems.TryGetValue(item.m_shared.m_itemType, out ItemDrop.ItemData worn) && worn == item) m_wornItems.Remove(item.m_shared.m_itemType);
        item.m_equipped = false;
        SetupVisEquipment();
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        // Only the hand items reach VisEquipment here; the game also passes worn items such as
        // helmet, chest and legs so they are shown on the body.
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
    }

    /// <summary>Drops amount of an inventory item in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + item.m_shared.m_name, amount, item.GetIcon());
        return true;
    }

    /// <summary>Begins an attack with the equipped weapon or tool (or bare hands).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || IsDead()) return false;
        m_attackTimer = 0.5f;
        m_secondaryAttack = secondaryAttack;
        return true;
    }

    public override bool InAttack() => m_attackTimer > 0f;
    public override bool InDodge() => m_dodgeTimer > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsBlocking() => m_blocking && !InAttack() && !InDodge() && !IsDead();

    protected void UpdateTimers(float dt)
    {
        m_attackTimer = Mathf.Max(0f, m_attackTimer - dt);
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
    }
}

/// <summary>The player character. m_localPlayer is the one this game controls.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxCarryWeight = 300f;
    private float m_foodRegenTimer;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_lookYaw, m_lookPitch;

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        InitCharacter();
        m_name = "Player";
        m_lookYaw = transform.eulerAngles.y;
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    private void FixedUpdate()
    {
        if (!IsOwnerOrLocal()) return;
        float dt = Time.deltaTime;
        UpdateTimers(dt);
        UpdateMovement(dt);
        UpdateStats(dt);
        UpdateFood(dt, false);
        m_seman.Update(dt);
    }

    /// <summary>The controller's input for this frame (a primary-attack press starts an attack).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) { m_moveDir = Vector3.zero; return; }
        m_moveDir = movedir;
        m_run = run;
        m_crouch = crouch;
        m_blocking = block || blockHold;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (jump) Jump();
        if (dodge && !InDodge() && !InAttack()) m_dodgeTimer = 0.7f;
    }

    /// <summary>Mouse look: turns the body (yaw) and the look direction (pitch).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        if (mouseLook == Vector2.zero) return;
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_lookDir = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f) * Vector3.forward;
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStats(float dt)
    {
        if (IsEncumbered()) m_seman.AddStatusEffect(SEMan.s_statusEffectEncumbered);
        else if (m_seman.HaveStatusEffect(SEMan.s_statusEffectEncumbered)) m_seman.RemoveStatusEffect(SEMan.s_statusEffectEncumbered, true);
    }

    /// <summary>Foods wear off; every ten seconds the foods' regeneration is healed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foods.RemoveAll(food => (food.m_time -= dt) <= 0f);
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f && !forceUpdate) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        float multiplier = 1f;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
            if (se is SE_Stats stats) multiplier *= stats.m_healthRegenMultiplier;
        if (regen > 0f) Heal(regen * multiplier);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// Places a piece of the equipped tool's piece table at position (on the ground), as building
    /// does: the piece's rules are checked and its requirements paid from the inventory.
    /// </summary>
    public bool TryPlacePiece(Piece piece, Vector3 position)
    {
        PieceTable table = m_rightItem?.m_shared.m_buildPieces;
        if (piece == null || table == null || !table.m_pieces.Contains(piece.gameObject))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantbuild");
            return false;
        }
        if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
        if (piece.m_cultivatedGroundOnly)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(position);
            if (heightmap == null || !heightmap.IsCultivated(position)) { Message(MessageHud.MessageType.Center, "$msg_needcultivated"); return false; }
        }
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(position) & piece.m_onlyInBiome) == 0)
        {
            Message(MessageHud.MessageType.Center, "$msg_wrongbiome");
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        Instantiate(piece.gameObject, position, Quaternion.Euler(0f, m_lookYaw, 0f));
        return true;
    }
}

/// <summary>One hit: its damage by type.</summary>
public class HitData
{
    public DamageTypes m_damage;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting,
        Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, All = 999
    }
}

/// <summary>A character's status effects: adds copies, ticks them, removes them when their time is up.</summary>
public class SEMan
{
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds a copy of the ObjectDB status effect with this name hash (or returns the active one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short charges = 0)
    {
        StatusEffect effect = GetStatusEffect(nameHash) ?? ObjectDB.instance?.GetStatusEffect(nameHash);
        return effect == null ? null : AddStatusEffect(effect, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active != null)
        {
            if (resetTime) active.ResetTime();
            return active;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop(quiet);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se != null && se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        foreach (StatusEffect se in m_statusEffects.ToArray())
            if (se.IsDone()) RemoveStatusEffect(se);
    }
}

/// <summary>A timed effect on a character (an asset; characters get copies).</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    /// <summary>A copy for one character, keeping the asset's name.</summary>
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual bool CanAdd(Character character) => true;
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void Stop(bool quiet = false)
    {
        if (!quiet && m_character != null && !string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
    }
}

/// <summary>A status effect that changes stats (regeneration multipliers, speed).</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
}

/// <summary>The items shown in the character's hands.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    private string m_rightItem = "", m_leftItem = "";
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;

    public void SetRightItem(string name)
    {
        if (name == m_rightItem) return;
        m_rightItem = name;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = AttachItem(name, m_rightHand);
    }

    public void SetLeftItem(string name)
    {
        if (name == m_leftItem) return;
        m_leftItem = name;
        if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
        m_leftItemInstance = AttachItem(name, m_leftHand);
    }

    /// <summary>A copy of the item prefab's "attach" child, held at the joint.</summary>
    private static GameObject AttachItem(string name, Transform joint)
    {
        GameObject prefab = name.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null || joint == null) return null;
        GameObject item = Instantiate(attach.gameObject, joint);
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
        item.SetActive(true);
        return item;
    }
}

/// <summary>Animation events of a character's visual, including where the head looks.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private Vector3 m_headLookDir;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void LateUpdate()
    {
        if (m_character != null) m_headLookDir = m_character.GetLookDir();
    }
}
